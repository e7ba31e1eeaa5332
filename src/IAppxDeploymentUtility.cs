using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System;
using System.Collections.Generic;

namespace Torritix.DordeTor.Client.AppxPackageUtilities
{
    /// <summary>
    /// Appx deployment utility.
    /// </summary>
    public interface IAppxDeploymentUtility
    {
        /// <summary>
        /// Installs Appx package
        /// </summary>
        /// <param name="serviceWindowLauncher">Service Window Launcher services</param>
        /// <param name="certificateUtility">Certificate utility services</param>
        /// <param name="appxPath">appx path</param>
        /// <param name="isUpdate">Update flag</param>
        /// <param name="isStagingProvRequired"></param>
        /// <returns></returns>
        DeploymentStatus InstallAppxPackage(IServiceWindowLauncher serviceWindowLauncher, ICertificateUtility certificateUtility, string appxPath,
            bool isUpdate, bool isStagingProvRequired);

        /// <summary>
        /// Uninstall appx package
        /// </summary>
        /// <returns></returns>
        DeploymentStatus UnInstallAppxPackage();

        /// <summary>
        /// Gets the appx installed versions for current user.
        /// </summary>
        /// <param name="serviceWindowLauncher">The service window launcher.</param>
        /// <returns></returns>
        List<Version> GetAppxInstalledVersionsForCurrentUser(IServiceWindowLauncher serviceWindowLauncher);

        /// <summary>
        /// Determines whether [is appx package installed] [the specified service window launcher].
        /// </summary>
        /// <param name="serviceWindowLauncher">The service window launcher.</param>
        /// <returns>
        ///   <c>true</c> if [is appx package installed] [the specified service window launcher]; otherwise, <c>false</c>.
        /// </returns>
        bool IsAppxPackageInstalled(IServiceWindowLauncher serviceWindowLauncher, ICertificateUtility certificateUtility);
    }
}
