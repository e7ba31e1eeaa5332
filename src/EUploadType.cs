namespace Torritix.DordeTor.Client.DomainModel
{
    /// <summary>
    /// Kinds of collection upload.
    /// </summary>
    public enum EUploadType
    {
        FailSafe
    }
}
