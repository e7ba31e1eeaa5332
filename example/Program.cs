using System.Diagnostics;
using System.Security.Principal;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.AppxPackageUtilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.Utilities.Contracts;

// Plays the client service: hands the library its launcher, certificate utility and file upload, and runs its jobs
// on the service install folder DIR, which holds Appx/<package full name>.appx and Appx/Dependencies/*.appx.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- DIR");
    return 1;
}
ExampleLauncher launcher = new ExampleLauncher();
ExampleCertificateUtility certificateUtility = new ExampleCertificateUtility();
AppxDeploymentUtility appxDeploymentUtility = new AppxDeploymentUtility();
AppxHelper appxHelper = new AppxHelper(launcher, appxDeploymentUtility, certificateUtility);

appxHelper.SubscribeToAppxInstallUninstall(new ExampleFileUpload());
appxHelper.CheckAppxVersionAndUpdateForCurrentUser(false, Path.GetFullPath(args[0]));
Console.WriteLine($"Appx package installed: {appxDeploymentUtility.IsAppxPackageInstalled(launcher, certificateUtility)}");
Console.WriteLine($"Installed versions for the current user: [{string.Join(", ", appxDeploymentUtility.GetAppxInstalledVersionsForCurrentUser(launcher))}]");
Console.WriteLine($"Appx package uninstall: {appxDeploymentUtility.UnInstallAppxPackage()}");
return 0;

/// <summary>
/// Starts programs; no Windows user identity exists here.
/// </summary>
class ExampleLauncher : IServiceWindowLauncher
{
    public WindowsIdentity GetImpersonatedIdentity(bool isActiveUser)
    {
        return null;
    }

    public void StartProcess(string fileName, string arguments, bool isUserSession, string workingDirectory, string userName)
    {
        Process.Start(fileName, arguments).WaitForExit();
    }
}

/// <summary>
/// Trusts a file that exists, as the example has no signing certificates.
/// </summary>
class ExampleCertificateUtility : ICertificateUtility
{
    public bool IsExecutableFileTrusted(string filePath)
    {
        return File.Exists(filePath);
    }

    public bool ValidateFileCertificate(string filePath, string thumbprint)
    {
        return File.Exists(filePath);
    }
}

/// <summary>
/// Writes which collections it uploads.
/// </summary>
class ExampleFileUpload : IFileUpload
{
    public Task UploadCollectionsAsync(EUploadType uploadType)
    {
        Console.WriteLine($"Uploading the {uploadType} collections");
        return Task.CompletedTask;
    }
}
