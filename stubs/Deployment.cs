// Stand-in for Windows' package deployment API (Windows.Management.Deployment), which exists only on Windows.
// It keeps one package store for the process. A package's identity is read from its .appx file name, taken as
// the package full name Name_Version_Arch_ResourceId_PublisherId, whose family name is Name_PublisherId.
// Each operation has finished when it is handed out; a failure ends it with ErrorText set.
using System.Diagnostics.Eventing.Reader;
using Windows.ApplicationModel;
using Windows.Foundation;

namespace Windows.Management.Deployment
{
    [Flags]
    public enum DeploymentOptions
    {
        None = 0,
        ForceApplicationShutdown = 1,
        ForceTargetApplicationShutdown = 2
    }

    public enum RemovalOptions
    {
        RemoveForAllUsers
    }

    public enum PackageInstallState
    {
        NotInstalled,
        Staged,
        Installed
    }

    public class PackageUserInformation
    {
        internal PackageUserInformation(PackageInstallState installState)
        {
            InstallState = installState;
        }

        public PackageInstallState InstallState { get; }
    }

    public struct DeploymentProgress
    {
    }

    public class DeploymentResult
    {
        internal DeploymentResult(Exception error)
        {
            ErrorText = error?.Message;
            ExtendedErrorCode = error;
        }

        public string ErrorText { get; }

        public Exception ExtendedErrorCode { get; }
    }

    public class PackageManager
    {
        private const string AppModelRuntimeLog = "Microsoft-Windows-AppModel-Runtime/Admin";
        private const int PackageRemovedEventId = 41;
        private static readonly Dictionary<string, Package> Packages = new Dictionary<string, Package>();
        private static readonly HashSet<string> ProvisionedFamilies = new HashSet<string>();

        /// <summary>
        /// The deployment options are ignored here. In Windows, the shutdown options force running
        /// apps of the package to close.
        /// </summary>
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> StagePackageAsync(Uri packageUri,
            IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions)
        {
            return Run(() => Register(packageUri, dependencyPackageUris, PackageInstallState.Staged));
        }

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> AddPackageAsync(Uri packageUri,
            IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions)
        {
            return Run(() => Register(packageUri, dependencyPackageUris, PackageInstallState.Installed));
        }

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> UpdatePackageAsync(Uri packageUri,
            IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions)
        {
            return Run(() => Register(packageUri, dependencyPackageUris, PackageInstallState.Installed));
        }

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> ProvisionPackageForAllUsersAsync(string mainPackageFamilyName)
        {
            return Run(() =>
            {
                if (!Packages.Values.Any(package => package.Id.FamilyName == mainPackageFamilyName))
                {
                    throw new ArgumentException($"No package of the family {mainPackageFamilyName} is staged");
                }
                ProvisionedFamilies.Add(mainPackageFamilyName);
            });
        }

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> DeprovisionPackageForAllUsersAsync(string packageFamilyName)
        {
            return Run(() =>
            {
                if (!ProvisionedFamilies.Remove(packageFamilyName))
                {
                    throw new ArgumentException($"The package family {packageFamilyName} is not provisioned");
                }
            });
        }

        /// <summary>
        /// The removal options are ignored, and the package leaves the store for every user. In
        /// Windows, RemoveForAllUsers is what widens removal beyond the current user.
        /// </summary>
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> RemovePackageAsync(string packageFullName, RemovalOptions removalOptions)
        {
            return Run(() =>
            {
                if (!Packages.Remove(packageFullName, out Package package))
                {
                    throw new ArgumentException($"The package {packageFullName} is not installed");
                }
                EventLogWatcher.WriteEvent(AppModelRuntimeLog, PackageRemovedEventId, package.Id.FamilyName);
            });
        }

        public IEnumerable<Package> FindPackages(string packageFamilyName)
        {
            return Packages.Values.Where(package => package.Id.FamilyName == packageFamilyName).ToList();
        }

        /// <summary>
        /// Users are keyed by Environment.UserName here, so a package is found only when the user
        /// name is passed. Windows expects a security identifier instead.
        /// </summary>
        public Package FindPackageForUser(string userSecurityId, string packageFullName)
        {
            return Packages.TryGetValue(packageFullName, out Package package) && package.Users.ContainsKey(userSecurityId) ? package : null;
        }

        public IEnumerable<PackageUserInformation> FindUsers(string packageFullName)
        {
            return Packages.TryGetValue(packageFullName, out Package package)
                ? package.Users.Values.Select(state => new PackageUserInformation(state)).ToList()
                : new List<PackageUserInformation>();
        }

        private static IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> Run(Action operation)
        {
            try
            {
                operation();
                return new FinishedOperation<DeploymentResult, DeploymentProgress>(new DeploymentResult(null), AsyncStatus.Completed);
            }
            catch (Exception ex)
            {
                return new FinishedOperation<DeploymentResult, DeploymentProgress>(new DeploymentResult(ex), AsyncStatus.Error);
            }
        }

        /// <summary>
        /// Records the package of the file for the user running this process, at least in the given state.
        /// </summary>
        private static void Register(Uri packageUri, IEnumerable<Uri> dependencyPackageUris, PackageInstallState state)
        {
            Uri missing = dependencyPackageUris.Append(packageUri).FirstOrDefault(uri => !File.Exists(uri.LocalPath));
            if (missing != null)
            {
                throw new FileNotFoundException($"The package file {missing.LocalPath} is not found");
            }
            string fullName = Path.GetFileNameWithoutExtension(packageUri.LocalPath);
            string[] parts = fullName.Split('_');
            if (parts.Length != 5 || !Version.TryParse(parts[1], out Version version) || version.Revision < 0)
            {
                throw new ArgumentException($"The file name {fullName} is not a package full name");
            }
            if (!Packages.TryGetValue(fullName, out Package package))
            {
                PackageVersion packageVersion = new PackageVersion { Major = version.Major, Minor = version.Minor, Build = version.Build, Revision = version.Revision };
                package = Packages[fullName] = new Package(new PackageId(fullName, parts[0] + "_" + parts[4], packageVersion));
            }
            // Only the user running this process is recorded, and a state is only ever raised,
            // never lowered.
            if (!package.Users.TryGetValue(Environment.UserName, out PackageInstallState current) || current < state)
            {
                package.Users[Environment.UserName] = state;
            }
        }
    }
}
