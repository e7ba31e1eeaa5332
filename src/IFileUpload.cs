using System.Threading.Tasks;
using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.AgentContracts
{
    /// <summary>
    /// Uploads the collected files.
    /// </summary>
    public interface IFileUpload
    {
        /// <summary>
        /// Uploads the collections of the given type.
        /// </summary>
        /// <param name="uploadType">The upload type.</param>
        Task UploadCollectionsAsync(EUploadType uploadType);
    }
}
