using System.Reflection;
using NSubstitute;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.AppxPackageUtilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;

// The package store and the event log of the stand-ins live for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.DordeTor.Client.AppxPackageUtilities.Tests
{
    public class AppxPackageUtilitiesTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _installDir = Directory.CreateTempSubdirectory().FullName;
        private readonly string _appxDir;
        private readonly IServiceWindowLauncher _launcher = Substitute.For<IServiceWindowLauncher>();
        private readonly ICertificateUtility _certificateUtility = Substitute.For<ICertificateUtility>();
        private readonly AppxDeploymentUtility _utility = new AppxDeploymentUtility();

        public AppxPackageUtilitiesTests()
        {
            _appxDir = Path.Combine(_installDir, "Appx");
            Directory.CreateDirectory(Path.Combine(_appxDir, "Dependencies"));
            File.WriteAllText(Path.Combine(_appxDir, "TorritixInc.TorritixDordeTorforPCs_4.5.3.0_x64__htrsf667h5kn2.appx"), "");
            File.WriteAllText(Path.Combine(_appxDir, "Dependencies", "Microsoft.VCLibs.x64.14.00.appx"), "");
            // By default both certificate checks pass. Tests turn one off to see a refusal.
            _certificateUtility.IsExecutableFileTrusted(Arg.Any<string>()).Returns(true);
            _certificateUtility.ValidateFileCertificate(Arg.Any<string>(), Arg.Any<string>()).Returns(true);
        }

        public void Dispose()
        {
            // The result is ignored because tests that never install get Failed here.
            _utility.UnInstallAppxPackage();
            Directory.Delete(_installDir, true);
        }

        [Fact]
        public void InstallStagesAndProvisionsThePackage()
        {
            Assert.Equal(DeploymentStatus.Succeeded, _utility.InstallAppxPackage(_launcher, _certificateUtility, _appxDir, false, false));
            Assert.True(_utility.IsAppxPackageInstalled(_launcher, _certificateUtility));
        }

        [Fact]
        public void InstallFailsWithoutDependenciesOrWithARefusedCertificate()
        {
            // Each case restores the setting it changed before the next one, so only one cause of
            // failure is active at a time.
            _certificateUtility.ValidateFileCertificate(Arg.Any<string>(), Arg.Any<string>()).Returns(false);
            Assert.Equal(DeploymentStatus.Failed, _utility.InstallAppxPackage(_launcher, _certificateUtility, _appxDir, false, false));
            _certificateUtility.ValidateFileCertificate(Arg.Any<string>(), Arg.Any<string>()).Returns(true);
            _certificateUtility.IsExecutableFileTrusted(Arg.Any<string>()).Returns(false);
            Assert.Equal(DeploymentStatus.Failed, _utility.InstallAppxPackage(_launcher, _certificateUtility, _appxDir, false, false));
            _certificateUtility.IsExecutableFileTrusted(Arg.Any<string>()).Returns(true);
            Directory.Delete(Path.Combine(_appxDir, "Dependencies"), true);
            Assert.Equal(DeploymentStatus.Failed, _utility.InstallAppxPackage(_launcher, _certificateUtility, _appxDir, false, false));
            // None of the three failed attempts may leave the package behind.
            Assert.False(_utility.IsAppxPackageInstalled(_launcher, _certificateUtility));
        }

        [Fact]
        public void UninstallRemovesThePackageAndFailsWhenNothingIsInstalled()
        {
            _utility.InstallAppxPackage(_launcher, _certificateUtility, _appxDir, false, false);
            Assert.Equal(DeploymentStatus.Succeeded, _utility.UnInstallAppxPackage());
            Assert.False(_utility.IsAppxPackageInstalled(_launcher, _certificateUtility));
            // A second uninstall, with nothing left installed, is expected to give Failed.
            Assert.Equal(DeploymentStatus.Failed, _utility.UnInstallAppxPackage());
        }

        [Fact]
        public void InstalledVersionsForCurrentUserAreEmptyWithoutAUserIdentity()
        {
            _utility.InstallAppxPackage(_launcher, _certificateUtility, _appxDir, false, false);
            // The substitute launcher gives no Windows identity, so the list is expected to be
            // empty even though the package is installed.
            Assert.Empty(_utility.GetAppxInstalledVersionsForCurrentUser(_launcher));
        }

        [Fact]
        public void CheckAndUpdateInstallsFromTheAppxFolderWhenNothingIsInstalled()
        {
            new AppxHelper(_launcher, _utility, _certificateUtility).CheckAppxVersionAndUpdateForCurrentUser(false, _installDir);
            Assert.True(_utility.IsAppxPackageInstalled(_launcher, _certificateUtility));
        }

        [Fact]
        public void CheckAndUpdateFollowsTheInstalledVersions()
        {
            IAppxDeploymentUtility utility = Substitute.For<IAppxDeploymentUtility>();
            AppxHelper helper = new AppxHelper(_launcher, utility, _certificateUtility);
            utility.GetAppxInstalledVersionsForCurrentUser(_launcher).Returns(new List<Version> { new Version("4.5.4.0"), new Version("4.5.2.0") });
            helper.CheckAppxVersionAndUpdateForCurrentUser(false, _installDir);
            utility.Received(1).InstallAppxPackage(_launcher, _certificateUtility, _appxDir, true, false);

            utility.ClearReceivedCalls();
            utility.GetAppxInstalledVersionsForCurrentUser(_launcher).Returns(new List<Version> { new Version("4.5.4.0") });
            helper.CheckAppxVersionAndUpdateForCurrentUser(false, _installDir);
            _launcher.DidNotReceiveWithAnyArgs().StartProcess(default, default, default, default, default);
            helper.CheckAppxVersionAndUpdateForCurrentUser(true, _installDir);
            utility.DidNotReceiveWithAnyArgs().InstallAppxPackage(default, default, default, default, default);
            // The argument is the enum member's name. The executable is the test host's own file
            // name placed in the install folder.
            _launcher.Received(1).StartProcess(Path.Combine(_installDir, Path.GetFileName(Environment.ProcessPath)), "AutoUpgradeOperation", false, null, null);

            utility.GetAppxInstalledVersionsForCurrentUser(_launcher).Returns(new List<Version>());
            // An empty install folder with no installed versions is expected to make it install
            // from an Appx folder next to AppxHelper's assembly.
            helper.CheckAppxVersionAndUpdateForCurrentUser(false, "");
            string assemblyDir = Path.GetDirectoryName(typeof(AppxHelper).Assembly.Location);
            utility.Received(1).InstallAppxPackage(_launcher, _certificateUtility, Path.Combine(assemblyDir, "Appx"), false, false);
        }

        [Fact]
        public void RemovingThePackageUploadsAndStartsTheServiceUninstallUnlessOneIsUnderWay()
        {
            IFileUpload fileUpload = Substitute.For<IFileUpload>();
            new AppxHelper(_launcher, _utility, _certificateUtility).SubscribeToAppxInstallUninstall(fileUpload);
            try
            {
                // The flag is static and shared by all tests, so the finally block resets it even
                // when an assertion fails.
                ApplicationConstants.UninstallTriggered = true;
                _utility.InstallAppxPackage(_launcher, _certificateUtility, _appxDir, false, false);
                _utility.UnInstallAppxPackage();
                fileUpload.DidNotReceiveWithAnyArgs().UploadCollectionsAsync(default);
                _launcher.DidNotReceiveWithAnyArgs().StartProcess(default, default, default, default, default);
            }
            finally
            {
                ApplicationConstants.UninstallTriggered = false;
            }

            _utility.InstallAppxPackage(_launcher, _certificateUtility, _appxDir, false, false);
            _utility.UnInstallAppxPackage();
            // The order is checked as well: the fail-safe upload must come before msiexec is
            // started.
            Received.InOrder(() =>
            {
                fileUpload.UploadCollectionsAsync(EUploadType.FailSafe);
                _launcher.StartProcess(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                    "/x {93D44311-C3E0-4FCD-A924-BFAD0AD80525} /qn /norestart", false, null, null);
            });
        }

        [Fact]
        public void AutoUpgradeStartsTheServiceExecutableOnlyWhenTrusted()
        {
            string serviceExecutable = Path.Combine(_installDir, Path.GetFileName(Environment.ProcessPath));
            AutoUpgradeUtilities.InitiateAutoUpgradeSystemContext(EProcessArgument.AutoUpgradeOperation, _installDir, _certificateUtility, _launcher);
            _launcher.Received(1).StartProcess(serviceExecutable, "AutoUpgradeOperation", false, null, null);

            _launcher.ClearReceivedCalls();
            // This setup for the one path overrides the constructor's Arg.Any setup only for that
            // path.
            _certificateUtility.IsExecutableFileTrusted(serviceExecutable).Returns(false);
            AutoUpgradeUtilities.InitiateAutoUpgradeSystemContext(EProcessArgument.AutoUpgradeOperation, _installDir, _certificateUtility, _launcher);
            _launcher.DidNotReceiveWithAnyArgs().StartProcess(default, default, default, default, default);
        }
    }
}
