using System;
using System.IO;
using System.Diagnostics.Eventing.Reader;
using Torritix.DordeTor.Client.Logger;
using Windows.Management.Deployment;
using Microsoft.Win32;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System.Reflection;
using Torritix.DordeTor.Client.AgentContracts;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.DomainModel;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.DordeTor.Client.AppxPackageUtilities
{
    /// <summary>
    /// Manages Appx package staging, provisioning and update
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class AppxHelper : IAppxHelper
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(AppxHelper));
        private readonly IServiceWindowLauncher _serviceWindowLauncher;
        private readonly IAppxDeploymentUtility _appxDeploymentUtility;
        private IFileUpload _fileUpload;
        private readonly ICertificateUtility _certificateUtility;

        /// <summary>
        /// Initializes a new instance of the <see cref="AppxHelper"/> class.
        /// </summary>
        /// <param name="serviceWindowLauncher">The service window launcher.</param>
        /// <param name="appxDeploymentUtility">The appx deployment utility.</param>
        /// <param name="certificateUtility">The certificate utility.</param>
        public AppxHelper(IServiceWindowLauncher serviceWindowLauncher, IAppxDeploymentUtility appxDeploymentUtility, ICertificateUtility certificateUtility)
        {
            _appxDeploymentUtility = appxDeploymentUtility;
            _serviceWindowLauncher = serviceWindowLauncher;
            _certificateUtility = certificateUtility;
        }

        /// <summary>
        /// Registers the handler to handle eventing for appx install and uninstall
        /// AppxPackage installs and uninstalls using Microsoft-Windows-AppxPackaging/Operational log channel
        /// Please see https://docs.microsoft.com/en-us/previous-versions/windows/it-pro/windows-10/deployment/troubleshoot-windows-10-deployment for appx deployment logging
        /// To Trigger event for Comma seperated channels enable DWORD EnableLog in HKLM\Software\Microsoft\Windows\CurrentVersion\WsdApi\Tracing
        /// </summary>
        public void SubscribeToAppxInstallUninstall(IFileUpload fileUpload)
        {
            _fileUpload = fileUpload;
            try
            {
                Logger.Info("Subscribing to the appx install and UnInstall");
                // The filter matches events whose first data field equals the package family name.
                string query = "*[EventData[Data[1]='TorritixInc.TorritixDordeTorforPCs_htrsf667h5kn2']]";
                EventLogWatcher watcher = new EventLogWatcher(new EventLogQuery("Microsoft-Windows-AppModel-Runtime/Admin", PathType.LogName, query));
                // The watcher is new on each call, so removing the handler first affects nothing;
                // each call adds one more live watcher.
                watcher.EventRecordWritten -= UpdateAppxAndService;
                watcher.EventRecordWritten += UpdateAppxAndService;
                // The watcher is held only in a local variable, so nothing here stops it or
                // disposes of it later.
                watcher.Enabled = true;
            }
            catch (Exception ex)
            {
                Logger.Error($"An error occurred while subscribing to the event for appx install and UnInstall:{ex}");
            }
        }

        /// <summary>
        /// Checks the version of appx package and update appx package for current user.
        /// </summary>
        /// <param name="isUpgradeServiceRequired"></param>
        /// <param name="installDir">service installation directory</param>
        public void CheckAppxVersionAndUpdateForCurrentUser(bool isUpgradeServiceRequired, string installDir)
        {
            try
            {
                //Get appx installed version
                List<Version> appxInstalledVersionsForCurrentUser = _appxDeploymentUtility.GetAppxInstalledVersionsForCurrentUser(_serviceWindowLauncher);

                if (appxInstalledVersionsForCurrentUser != null && appxInstalledVersionsForCurrentUser.Count > 0)
                {
                    Version serviceVersion = new Version("4.5.3.0");
                    Version appxUpgradeSupportedVersion = new Version("3.2.2.0");

                    var appxInstalledOlderVersions = appxInstalledVersionsForCurrentUser.Where(installedVersion => installedVersion < serviceVersion);
                    var appxInstalledNewerVersions = appxInstalledVersionsForCurrentUser.Where(installedVersion => installedVersion > serviceVersion);
                    if (appxInstalledOlderVersions != null && appxInstalledOlderVersions.Any())
                    {
                        //Update appx for user
                        InstallAppxPackage(isUpdate: true, installDir, isStagingProvRequired: false);
                    }
                    else if (isUpgradeServiceRequired && appxInstalledNewerVersions != null && appxInstalledNewerVersions.Any())
                    {
                        if (serviceVersion >= appxUpgradeSupportedVersion)
                        {
                            AutoUpgradeUtilities.InitiateAutoUpgradeSystemContext(EProcessArgument.AutoUpgradeOperation, installDir, _certificateUtility, _serviceWindowLauncher);
                        }
                    }
                    else
                    {
                        Logger.Info("Update is not required as Appx is not higher than the service");
                    }
                }
                else
                {
                    Logger.Info("Appx Package not found for current user, Installing Appx Package for current user");
                    // Both paths pass isStagingProvRequired false, but the utility switches to
                    // staging and provisioning itself when no version is found.
                    InstallAppxPackage(isUpdate: false, installDir, isStagingProvRequired: false);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error while checking Appx Version and Update " + ex.Message);
            }
        }

        /// <summary>
        /// Installs the Appx Package.
        /// </summary>
        /// <param name="isUpdate">Install Update</param>
        /// <param name="installDir">service installation directory</param>
        /// <param name="isStagingProvRequired">If reregister flag is set in registry</param>
        private void InstallAppxPackage(bool isUpdate, string installDir, bool isStagingProvRequired)
        {
            try
            {
                // An empty install directory falls back to the folder of the running assembly.
                installDir = !string.IsNullOrEmpty(installDir) ? installDir : Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var appxDir = Path.Combine(installDir, "Appx");
                _appxDeploymentUtility.InstallAppxPackage(_serviceWindowLauncher, _certificateUtility, appxDir, isUpdate, isStagingProvRequired);
            }
            catch (Exception ex)
            {
                Logger.Error("Error while installing Appx package " + ex.Message);
            }
        }
        /// <summary>
        /// Event callback which gets triggered when a new event log entry has been written
        /// </summary>
        /// <param name="sender">Reference to the object which raised the event</param>
        /// <param name="e">Event-specific data</param>
        /// Event id 41 - Logging successfully completed for package {Package full name} in {The amount of time it took to register the package in milliseconds} milliseconds.
        private void UpdateAppxAndService(object sender, EventRecordWrittenEventArgs e)
        {
            try
            {
                if (e == null || e.EventRecord == null)
                {
                    return;
                }
                // Event 41 on its own does not mean removal; the service uninstall starts only
                // when the package is not found and no uninstall is already in progress.
                if (e.EventRecord.Id == 41 && !_appxDeploymentUtility.IsAppxPackageInstalled(_serviceWindowLauncher, _certificateUtility) && !ApplicationConstants.UninstallTriggered)
                {
                    Logger.Info($"uninstallation of service started ");
                    // The fail-safe upload is waited on synchronously, so it finishes before
                    // msiexec removes the service.
                    _fileUpload.UploadCollectionsAsync(EUploadType.FailSafe).ConfigureAwait(false).GetAwaiter().GetResult();
                    string serviceProductCode = "{93D44311-C3E0-4FCD-A924-BFAD0AD80525}";
                    // The /x switch removes the product with this code quietly, without UI and
                    // without a restart.
                    string commandLine = @"/x " + serviceProductCode + " /qn /norestart";
                    _serviceWindowLauncher.StartProcess(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), commandLine, false, null, null);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"An error occurred while updating Appx and Service:{ex.Message}");
            }
        }
    }
}
