using Torritix.DordeTor.Client.AgentContracts;

namespace Torritix.DordeTor.Client.AppxPackageUtilities
{
    /// <summary>
    /// Appx helper
    /// </summary>
    public interface IAppxHelper
    {
        /// <summary>
        /// Subscribes to appx install uninstall.
        /// </summary>
        /// <param name="fileUpload"></param>
        void SubscribeToAppxInstallUninstall(IFileUpload fileUpload);

        /// <summary>
        /// Checks the version of appx package and update appx package for current user.
        /// </summary>
        /// <param name="isUpgradeServiceRequired"></param>
        /// <param name="installDir">service installation directory</param>
        void CheckAppxVersionAndUpdateForCurrentUser(bool isUpgradeServiceRequired, string installDir);
    }
}
