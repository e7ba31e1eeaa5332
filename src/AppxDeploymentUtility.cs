/*
 * Deploys, checks and removes one Appx package family through the Windows PackageManager, keyed by
 * the PackageName constant. InstallAppxPackage finds the main package and its dependencies under a
 * directory, checks their signatures and reads the versions already registered for the
 * impersonated user. GetInstallStatus then optionally deprovisions, stages and provisions the
 * package machine-wide before adding or updating it for that user under impersonation. Every
 * asynchronous PackageManager operation goes through DeploymentResultProgress, which blocks on the
 * call and turns its outcome into a DeploymentStatus stored alongside the shared DeploymentResult
 * property. Public methods catch exceptions and return a status or fallback value instead of
 * throwing.
 */
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace Torritix.DordeTor.Client.AppxPackageUtilities
{
    /// <summary>
    /// Appx deployment Utility
    /// </summary>
    /// <seealso cref="Torritix.DordeTor.Client.AppxPackageUtilities.IAppxDeploymentUtility" />
    [SupportedOSPlatform("windows")]
    public class AppxDeploymentUtility : IAppxDeploymentUtility
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(AppxDeploymentUtility));
        /// <summary>
        /// Used as the family name for FindPackages and as the argument to the provisioning and
        /// deprovisioning calls, so every lookup and machine-wide operation in this class targets
        /// this one package family.
        /// </summary>
        private const string PackageName = "TorritixInc.TorritixDordeTorforPCs_htrsf667h5kn2";

        /// <summary>
        /// Holds the raw result of the most recent operation awaited by DeploymentResultProgress;
        /// the stage, add, update, provision and deprovision methods reset it to null before
        /// starting, so it reflects only the latest call.
        /// </summary>
        private DeploymentResult DeploymentResult { get; set; }
        private DeploymentOptions _deploymentOption;
        /// <summary>
        /// StageAppxPackage is the only method here that passes this property to PackageManager;
        /// add and update pass ForceApplicationShutdown directly.
        /// </summary>
        private DeploymentOptions DeploymentOption
        {
            get { return _deploymentOption; }
            //Added Force deploymentOption to ensure system apps are installed at user context logon
            //https://learn.microsoft.com/en-us/windows/win32/api/shared/ne-shared-deploymentoptions
            set
            {
                // The incoming value is discarded and this fixed combination is stored on every
                // assignment, so the setter cannot select other options; None is the zero flag,
                // leaving just the two shutdown flags.
                value = DeploymentOptions.None | DeploymentOptions.ForceApplicationShutdown | DeploymentOptions.ForceTargetApplicationShutdown;
                _deploymentOption = value;
            }
        }

        /// <summary>
        /// Installs Appx package
        /// </summary>
        /// <param name="serviceWindowLauncher">Service Window Launcher services</param>
        /// <param name="certificateUtility">Certificate utility services</param>
        /// <param name="appxPath">appxfile path</param>
        /// <param name="isUpdate">Update flag</param>
        /// <param name="isStagingProvRequired"></param>
        /// <returns></returns>
        public DeploymentStatus InstallAppxPackage(IServiceWindowLauncher serviceWindowLauncher,
            ICertificateUtility certificateUtility, string appxPath,
            bool isUpdate, bool isStagingProvRequired)
        {
            DeploymentStatus result;
            try
            {
                Logger.Debug("Install Appx Package Started");
                //Get appx and dependency packages uri
                Tuple<Uri, IEnumerable<Uri>> appxAndDependencyPackageUris = GetAppxAndDependencyPackageUris(appxPath);
                //Validate the appx and dependency package certificate
                if (appxAndDependencyPackageUris != null && ValidateAppxCertificate(appxAndDependencyPackageUris, certificateUtility))
                {
                    //get the installed appx version for current user
                    List<Version> appxInstalledVersions = GetAppxInstalledVersionsForCurrentUser(serviceWindowLauncher);
                    // A null or empty version list means the package is not registered for the
                    // impersonated user, so a fresh install is forced: stage and provision
                    // machine-wide, then add rather than update, whatever flags the caller passed.
                    if (appxInstalledVersions == null || appxInstalledVersions.Count == 0)
                    {
                        isStagingProvRequired = true;
                        isUpdate = false;
                    }
                    if (appxInstalledVersions != null && appxInstalledVersions.FirstOrDefault() > new Version("4.5.3.0"))
                    {
                        Logger.Info($"Unistalling appx because installed appx version{appxInstalledVersions.FirstOrDefault()} is higher than the service appx version4.5.3.0");
                        // Installation continues to the fresh-install path regardless of the
                        // status this removal returns.
                        UnInstallAppxPackage();
                        isStagingProvRequired = true;
                        isUpdate = false;
                    }
                    //get the appx install status
                    result = GetInstallStatus(appxAndDependencyPackageUris, serviceWindowLauncher, isUpdate, isStagingProvRequired);
                }
                else
                {
                    // Reached when the package files could not be located (a null tuple) or any
                    // signature check failed; no PackageManager change is made in that case.
                    Logger.Error("Appx Dependency Validation or certificate validation failed");
                    result = DeploymentStatus.Failed;
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping the helpers ends the install as Failed instead of
                // propagating to the caller.
                result = DeploymentStatus.Failed;
                Logger.Error("Error while Installing  Appx package : " + ex.Message);
            }
            Logger.Info($"Install Appx Package Ended : {result}");
            return result;
        }

        /// <summary>
        /// Gets the install status.
        /// </summary>
        /// <param name="appxAndDependencyPackageUris">The appx and dependency package uris.</param>
        /// <param name="serviceWindowLauncher"></param>
        /// <param name="isUpdate">if set to <c>true</c> [is update].</param>
        /// <param name="isStagingProvRequired"></param>
        /// <returns></returns>
        private DeploymentStatus GetInstallStatus(Tuple<Uri, IEnumerable<Uri>> appxAndDependencyPackageUris, IServiceWindowLauncher serviceWindowLauncher, bool isUpdate, bool isStagingProvRequired)
        {
            // One PackageManager instance is shared by the machine-wide steps and, inside the
            // impersonation delegate, by the per-user step.
            PackageManager packageManager = new PackageManager();
            // Stays Unknown only when staging was not required and no impersonated identity was
            // obtained, because then no step runs.
            DeploymentStatus installStatus = DeploymentStatus.Unknown;
            if (isStagingProvRequired)
            {
                // For an update that also needs staging, existing machine-wide provisioning of the
                // family is removed before the new package is staged; the deprovision status is
                // not used here.
                if (isUpdate)
                {
                    DeprovisionAppxPackageForAllUsers(PackageName, packageManager);
                }
                //stage the appx package
                installStatus = StageAppxPackage(appxAndDependencyPackageUris, packageManager);

                // Provisioning runs only after a successful stage; it is given just the family
                // name, not the package files.
                if (installStatus == DeploymentStatus.Succeeded)
                {
                    //provision appx package for all users
                    installStatus = ProvisionAppxPackageForAllUsers(packageManager);
                    if (installStatus == DeploymentStatus.Succeeded)
                    {
                        Logger.Info("Appx Package provisioning success");
                    }
                    else
                    {
                        Logger.Error("Appx Package provisioning failed");
                        // Any non-success from provisioning, including Unknown, is normalised to
                        // Failed.
                        installStatus = DeploymentStatus.Failed;
                    }
                }
                else
                {
                    Logger.Error("Appx Package staging failed");
                    installStatus = DeploymentStatus.Failed;
                }
            }
            // The per-user add or update runs even after a failed stage or provision, and its
            // status replaces the earlier one, so whenever an identity is available the returned
            // value reflects only the per-user step.
            var impersonatedIdentity = serviceWindowLauncher.GetImpersonatedIdentity(true);
            if (impersonatedIdentity != null)
            {
                // RunImpersonated executes the delegate synchronously under the user's token, so
                // the add or update applies to that user and installStatus is assigned before the
                // return below.
                WindowsIdentity.RunImpersonated(impersonatedIdentity.AccessToken, () =>
                {
                    if (isUpdate)
                    {
                        //update appx package
                        installStatus = UpdateAppxPackageForCurrentUser(appxAndDependencyPackageUris, packageManager);
                    }
                    else
                    {
                        //add appx package for current user
                        installStatus = AddAppxPackageForCurrentUser(appxAndDependencyPackageUris, packageManager);
                    }
                });
            }
            return installStatus;
        }

        /// <summary>
        /// Uninstall appx package
        /// </summary>
        /// <returns></returns>
        public DeploymentStatus UnInstallAppxPackage()
        {
            Logger.Info("UnInstall Appx Package Started");
            DeploymentStatus result;
            try
            {
                PackageManager packageManager = new PackageManager();
                // FindPackages with a single string looks packages up by family name, returning
                // every installed version of the family across users.
                IEnumerable<Package> appPackages = packageManager.FindPackages(PackageName);
                if (appPackages != null && appPackages.Any())
                {
                    result = GetUninstallStatus(appPackages, packageManager);
                }
                else
                {
                    // An absent package yields Failed, the same status as a failed removal.
                    result = DeploymentStatus.Failed;
                    Logger.Error("Appx package not found, Canceling Appx UnInstall Operation");
                }
            }
            catch (Exception ex)
            {
                result = DeploymentStatus.Failed;
                Logger.Error("Error while UnInstall Appx package : " + ex.Message);
            }
            Logger.Info($"UnInstall Appx Package Ended : {result}");
            return result;
        }

        /// <summary>
        /// Gets the uninstall status.
        /// </summary>
        /// <param name="appPackages">The application packages.</param>
        /// <param name="packageManager">The package manager.</param>
        /// <returns></returns>
        private DeploymentStatus GetUninstallStatus(IEnumerable<Package> appPackages, PackageManager packageManager)
        {
            // Deprovisioning comes before removal; its status is overwritten by the first removal
            // in the loop, so it reaches the caller only through the log.
            DeploymentStatus deploymentResult = DeprovisionAppxPackageForAllUsers(PackageName, packageManager);
            // The query is lazy: each RemovePackageAsync call starts only when the foreach reaches
            // that package, and DeploymentResultProgress waits for it before the next one starts,
            // so removals run one at a time.
            var deploymentResultProgress = from appPackage in appPackages
                                           let packageFullName = appPackage.Id.FullName
                                           let removeProgress = packageManager.RemovePackageAsync(packageFullName, RemovalOptions.RemoveForAllUsers)
                                           select (appPackage, removeProgress);

            foreach (var (package, removeProgress) in deploymentResultProgress)
            {
                // The method returns the status of the last package processed; earlier failures
                // are only logged. For example, two versions where the first removal fails and the
                // second succeeds return Succeeded.
                deploymentResult = DeploymentResultProgress(removeProgress);
                Logger.Info($"UnInstall Package completed with the status : {deploymentResult} Version: {package.Id.Version.Major}.{package.Id.Version.Minor}.{package.Id.Version.Build}.{package.Id.Version.Revision}");
            }
            return deploymentResult;
        }

        /// <summary>
        /// Gets the appx installed versions for current user.
        /// </summary>
        /// <param name="serviceWindowLauncher">The service window launcher.</param>
        /// <returns></returns>
        public List<Version> GetAppxInstalledVersionsForCurrentUser(IServiceWindowLauncher serviceWindowLauncher)
        {
            // Created before the try block so the method returns an empty list, never null, when
            // nothing is found or an exception occurs.
            List<Version> versionsList = new List<Version>();
            try
            {
                PackageManager packageManager = new PackageManager();
                IEnumerable<Package> appPackages = packageManager.FindPackages(PackageName);
                if (appPackages != null && appPackages.Any())
                {
                    // Using System is causing issues in enterprise scenario, Using current user SID to find the installed version to fix the
                    // failure upgrades to Appx only Main version in enterprise
                    WindowsIdentity impersonatedIdentity = serviceWindowLauncher.GetImpersonatedIdentity(true);
                    // Null when no impersonated identity is available; then no per-user lookup is
                    // made and no versions are added.
                    string currentUserSid = impersonatedIdentity?.User.ToString();
                    Package packageForCurrentUser = null;
                    foreach (Package appPackage in appPackages)
                    {
                        if (currentUserSid != null && appPackage.Id.FullName != null)
                        {
                            // FindPackageForUser with the user's SID and the package full name
                            // returns the package only if it is registered for that user.
                            packageForCurrentUser = packageManager.FindPackageForUser(currentUserSid, appPackage.Id.FullName);
                        }
                        if (packageForCurrentUser != null)
                        {
                            Version appxPackageVersion = new Version($"{appPackage.Id.Version.Major}.{appPackage.Id.Version.Minor}.{appPackage.Id.Version.Build}.{appPackage.Id.Version.Revision}");
                            versionsList.Add(appxPackageVersion);
                            Logger.Info($"Installed Version for Current User : {appxPackageVersion}");
                        }
                    }
                    return versionsList;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error while getting Appx installed version : " + ex.Message);
            }
            return versionsList;
        }

        /// <summary>
        /// Determines whether [is appx package installed] [the specified service window launcher].
        /// </summary>
        /// <param name="serviceWindowLauncher">The service window launcher.</param>
        /// <returns>
        ///   <c>true</c> if [is appx package installed] [the specified service window launcher]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsAppxPackageInstalled(IServiceWindowLauncher serviceWindowLauncher, ICertificateUtility certificateUtility)
        {
            // Defaults to true: false is returned only for the not-found, no-users and single-user
            // NotInstalled cases, so more than one user, any other single-user state, or an
            // exception all report installed.
            bool isInstalled = true;
            try
            {
                PackageManager packageManager = new PackageManager();
                Logger.Info("Checking Support Appx Package installed in the system");
                IEnumerable<Package> appPackages = packageManager.FindPackages(PackageName);
                // No package in the family, or a first package without a full name, counts as not
                // installed.
                if (!appPackages.Any() || appPackages.FirstOrDefault()?.Id.FullName == null)
                {
                    return false;
                }
                // Only the first package found is examined; FindUsers lists the users that have it
                // together with each user's install state.
                var packageUsers = packageManager.FindUsers(appPackages.FirstOrDefault()?.Id.FullName);
                if (packageUsers == null || !packageUsers.Any())
                {
                    Logger.Info("Appx package count is 0");
                    return false;
                }
                // With exactly one user, Staged counts as installed and NotInstalled does not; any
                // other state falls through to the default true.
                if (packageUsers.Count() == 1)
                {
                    Logger.Info($"Appx package installed state is {packageUsers.FirstOrDefault()?.InstallState}");
                    if (packageUsers.FirstOrDefault()?.InstallState == PackageInstallState.NotInstalled)
                    {
                        return false;
                    }
                    if (packageUsers.FirstOrDefault()?.InstallState == PackageInstallState.Staged)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error while checking Appx installed in the system : " + ex.Message);
                Logger.Error("Error while checking Appx installed in the system : " + ex.StackTrace);
            }
            return isInstalled;
        }

        #region Private Methods

        /// <summary>
        /// Adds the Appx package for current user.
        /// </summary>
        /// <param name="appxPackageUris"></param>
        /// <param name="packageManager"></param>
        /// <returns></returns>
        private DeploymentStatus AddAppxPackageForCurrentUser(Tuple<Uri, IEnumerable<Uri>> appxPackageUris, PackageManager packageManager, bool isRetry = true)
        {
            DeploymentStatus result;
            try
            {
                Logger.Info("Adding AppxPackage Started");
                DeploymentResult = null;
                IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> deploymentResultProgress;
                // Registers the main package with its dependency URIs; called from
                // GetInstallStatus inside the impersonation delegate, so the registration applies
                // to the impersonated user.
                deploymentResultProgress = packageManager.AddPackageAsync(appxPackageUris.Item1, appxPackageUris.Item2, DeploymentOptions.ForceApplicationShutdown);
                //Fetch DeploymentResult with Signaling
                result = DeploymentResultProgress(deploymentResultProgress);
                // isRetry is true on the first call and false on the recursive one, giving at most
                // two attempts; an exception thrown in the first attempt is caught below and ends
                // with Failed without a retry.
                if (result == DeploymentStatus.Failed && isRetry)
                {
                    result = AddAppxPackageForCurrentUser(appxPackageUris, packageManager, false);
                }
            }
            catch (Exception ex)
            {
                result = DeploymentStatus.Failed;
                Logger.Error("Error while adding AppxPackage : " + ex.Message);
            }
            Logger.Info($"Adding AppxPackage Ended with the status {result}");
            return result;
        }

        /// <summary>
        /// Stages the appx package.
        /// </summary>
        /// <param name="appxPackageUris">The appx package uris.</param>
        /// <param name="packageManager">The packageManager.</param>
        /// <param name="isRetry"></param>
        /// <returns></returns>
        private DeploymentStatus StageAppxPackage(Tuple<Uri, IEnumerable<Uri>> appxPackageUris, PackageManager packageManager, bool isRetry = true)
        {
            DeploymentStatus result;
            try
            {
                Logger.Info("Stage AppxPackage Started");
                DeploymentResult = null;
                IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> deploymentResultProgress;
                // Staging places the package on the machine without registering it for a user, and
                // is the step that uses the DeploymentOption property.
                deploymentResultProgress = packageManager.StagePackageAsync(appxPackageUris.Item1, appxPackageUris.Item2, DeploymentOption);
                //Fetch DeploymentResult with Signaling
                result = DeploymentResultProgress(deploymentResultProgress);
                if (result == DeploymentStatus.Failed && isRetry)
                {
                    result = StageAppxPackage(appxPackageUris, packageManager, false);
                }
            }
            catch (Exception ex)
            {
                result = DeploymentStatus.Failed;
                Logger.Error("Error while staging AppxPackage : " + ex.Message);
            }
            Logger.Info($"Stage AppxPackage Ended with the status {result}");
            return result;
        }

        /// <summary>
        /// Deployments the result progress.
        /// </summary>
        /// <param name="deploymentResultProgress">The deployment result progress.</param>
        /// <returns></returns>
        private DeploymentStatus DeploymentResultProgress(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> deploymentResultProgress)
        {
            // Unknown is returned when the operation object is null, since nothing is awaited.
            DeploymentStatus result = DeploymentStatus.Unknown;
            try
            {
                using ManualResetEvent opCompletedEvent = new ManualResetEvent(false);
                if (deploymentResultProgress != null)
                {
                    // The handler signals the event whatever the final status of the operation;
                    // success or failure is judged afterwards from the DeploymentResult, not from
                    // the handler's status argument.
                    deploymentResultProgress.Completed = (depProgress, status) =>
                    {
                        opCompletedEvent.Set();
                    };

                    // Waits at most 120000 ms (two minutes); the return value is ignored, so after
                    // a timeout GetResults is still called, and if it throws, the catch below
                    // reports Failed.
                    opCompletedEvent.WaitOne(120000);

                    DeploymentResult = deploymentResultProgress.GetResults();
                    // Success is decided by an empty ErrorText, not by ExtendedErrorCode; the
                    // error code is logged only alongside a non-empty text.
                    if (!string.IsNullOrEmpty(DeploymentResult.ErrorText))
                    {
                        Logger.Error(string.Format("Error code: {0}", DeploymentResult.ExtendedErrorCode));
                        Logger.Error(string.Format("Error text: {0}", DeploymentResult.ErrorText));
                        result = DeploymentStatus.Failed;
                    }
                    else
                    {
                        result = DeploymentStatus.Succeeded;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occured during deployment result : {ex.Message}, and deply state is {result}");
                result = DeploymentStatus.Failed;
            }
            return result;
        }

        /// <summary>
        /// Provisions Appx package for all users.
        /// </summary>
        /// <returns></returns>
        private DeploymentStatus ProvisionAppxPackageForAllUsers(PackageManager packageManager, bool isRetry = true)
        {
            DeploymentStatus result;
            try
            {
                Logger.Info("Provision AppxPackage For AllUsers Started");
                DeploymentResult = null;
                IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> deploymentResultProgress;
                // Only the family name is passed, so provisioning acts on what StageAppxPackage
                // already placed on the machine rather than on package files.
                deploymentResultProgress = packageManager.ProvisionPackageForAllUsersAsync(PackageName);
                //Fetch DeploymentResult with Signaling
                result = DeploymentResultProgress(deploymentResultProgress);
                // Same single-retry pattern as the add and stage methods: the recursive call
                // passes false, so there are at most two attempts.
                if (result == DeploymentStatus.Failed && isRetry)
                {
                    result = ProvisionAppxPackageForAllUsers(packageManager, false);
                }
                Logger.Info($"Provisioning AppxPackage For AllUsers Ended status : {result}");
            }
            catch (Exception ex)
            {
                result = DeploymentStatus.Failed;
                Logger.Error("Error while Provision AppxPackage For AllUsers : " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Updates the appx package for current user.
        /// </summary>
        /// <param name="appxPackageUris"></param>
        /// <param name="packageManager"></param>
        /// <returns></returns>
        private DeploymentStatus UpdateAppxPackageForCurrentUser(Tuple<Uri, IEnumerable<Uri>> appxPackageUris, PackageManager packageManager, bool isRetry = true)
        {
            DeploymentStatus result; try
            {
                Logger.Info("Update AppxPackage Started");
                DeploymentResult = null;
                IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> deploymentResultProgress;

                // Uses the same dependency URIs and ForceApplicationShutdown option as the add
                // path; in GetInstallStatus it runs under the user's impersonated token.
                deploymentResultProgress = packageManager.UpdatePackageAsync(appxPackageUris.Item1, appxPackageUris.Item2, DeploymentOptions.ForceApplicationShutdown);

                //Fetch DeploymentResult with Signaling
                result = DeploymentResultProgress(deploymentResultProgress);
                if (result == DeploymentStatus.Failed && isRetry)
                {
                    result = UpdateAppxPackageForCurrentUser(appxPackageUris, packageManager, false);
                }
                Logger.Info($"Update AppxPackage Ended status {result}");
            }
            catch (Exception ex)
            {
                result = DeploymentStatus.Failed;
                Logger.Error("Error while update AppxPackage : " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Deprovisions appx package for all users.
        /// </summary>
        /// <param name="packageFamilyName">The package family name.</param>
        /// <param name="packageManager">The packageManager.</param>
        /// <returns></returns>
        private DeploymentStatus DeprovisionAppxPackageForAllUsers(string packageFamilyName, PackageManager packageManager)
        {
            DeploymentStatus result;
            try
            {
                // Unlike staging, provisioning, add and update, this operation has no retry; its
                // single result is returned as is.
                DeploymentResult = null;
                Logger.Info("DeProvision AppxPackage For AllUsers Started");
                IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> deploymentResultProgress;
                // Every provisioned version of the family is targeted.
                deploymentResultProgress = packageManager.DeprovisionPackageForAllUsersAsync(packageFamilyName);
                //Fetch DeploymentResult with Signaling
                result = DeploymentResultProgress(deploymentResultProgress);
                Logger.Info($"DeProvision AppxPackage For AllUsers Ended status {result}");
            }
            catch (Exception ex)
            {
                result = DeploymentStatus.Failed;
                Logger.Error("Error while DeProvision AppxPackage For AllUsers : " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Gets the appx and dependency package uris.
        /// </summary>
        /// <param name="appxPath">The appx path.</param>
        /// <returns></returns>
        private Tuple<Uri, IEnumerable<Uri>> GetAppxAndDependencyPackageUris(string appxPath)
        {
            try
            {
                // Dependencies are expected under a Dependencies subfolder searched recursively,
                // e.g. appxPath\Dependencies\x64\dep.appx is included.
                var dependencyPath = Path.Combine(appxPath, "Dependencies");
                Logger.Info("Appx and Dependency packages are available");
                var dependencyFiles = Directory.EnumerateFiles(dependencyPath, "*.appx", SearchOption.AllDirectories);
                // Both the file enumeration and this Select are lazy, so the directory is re-read
                // and the URIs rebuilt each time the sequence is enumerated, once during
                // validation and again for each PackageManager call.
                var dependencyPackages = dependencyFiles.Select(x => new Uri(Path.GetFullPath(x)));
                // The main package is the first .appx file directly in appxPath; when there is
                // none, indexing [0] throws and the catch below leads to a null return.
                var appxPackageUri = new Uri(Directory.GetFiles(appxPath, "*.appx", SearchOption.TopDirectoryOnly)[0]);
                // A main package with no dependency files returns null, which InstallAppxPackage
                // reports as a validation failure.
                if (dependencyFiles.Any())
                {
                    var dependencyFileList = dependencyFiles.ToList();
                    int count = 0;
                    dependencyFileList.ForEach(dependencyFile =>
                    {
                        // count is captured by the lambda and incremented after each log line, so
                        // files are numbered from 1 in list order.
                        Logger.Info($"Dependency File {count + 1} -  {Path.GetFileName(dependencyFile)}"); count++;
                    });

                    return Tuple.Create(appxPackageUri, dependencyPackages);
                }
                else
                {
                    Logger.Info("Appx or its dependency files are not found");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error while getting Appx package : " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Validates the appx certificate.
        /// </summary>
        /// <param name="appxPackageUris">The appx package uris.</param>
        /// <param name="certificateUtility">The certificate utility.</param>
        /// <returns></returns>
        private bool ValidateAppxCertificate(Tuple<Uri, IEnumerable<Uri>> appxPackageUris, ICertificateUtility
            certificateUtility)
        {
            bool isValid = false;
            try
            {
                // The main package is checked with IsExecutableFileTrusted and each dependency
                // with ValidateFileCertificate; the first failing dependency stops the loop with
                // false.
                if (certificateUtility.IsExecutableFileTrusted(appxPackageUris.Item1.LocalPath))
                {
                    // isValid starts false and is set only inside this loop, so a trusted main
                    // package with an empty dependency list still returns false.
                    foreach (Uri uri in appxPackageUris.Item2)
                    {
                        if (certificateUtility.ValidateFileCertificate(uri.LocalPath, null))
                        {
                            isValid = true;
                        }
                        else
                        {
                            isValid = false;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error while validating Appx package certificate : " + ex.Message);
            }
            return isValid;
        }
        #endregion
    }

    /// <summary>
    /// Deployment Status of appx package
    /// </summary>
    public enum DeploymentStatus
    {
        /// <summary>
        /// Unknown is the starting value in GetInstallStatus and DeploymentResultProgress and is
        /// returned when no deployment step ran.
        /// </summary>
        Succeeded = 0,
        Failed = 1,
        Unknown = 2
    }
}
