namespace Torritix.DordeTor.Client.SecurityHelper
{
    /// <summary>
    /// Certificate checks of signed files.
    /// </summary>
    public interface ICertificateUtility
    {
        /// <summary>
        /// Determines whether the file is signed by a trusted certificate.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        bool IsExecutableFileTrusted(string filePath);

        /// <summary>
        /// Validates the certificate of the file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="thumbprint">The expected certificate thumbprint, or null for any trusted one.</param>
        bool ValidateFileCertificate(string filePath, string thumbprint);
    }
}
