using System;
using System.IO;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.Utilities.Contracts;

namespace Torritix.DordeTor.Client.Utilities
{
    /// <summary>
    /// Starts the service's auto upgrade.
    /// </summary>
    public static class AutoUpgradeUtilities
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(AutoUpgradeUtilities));

        /// <summary>
        /// Starts the service's own executable from the install directory with the process argument,
        /// outside the user's session, once its certificate is trusted.
        /// </summary>
        /// <param name="processArgument">The process argument.</param>
        /// <param name="installDir">service installation directory</param>
        /// <param name="certificateUtility">The certificate utility.</param>
        /// <param name="serviceWindowLauncher">The service window launcher.</param>
        public static void InitiateAutoUpgradeSystemContext(EProcessArgument processArgument, string installDir,
            ICertificateUtility certificateUtility, IServiceWindowLauncher serviceWindowLauncher)
        {
            string serviceExecutable = Path.Combine(installDir, Path.GetFileName(Environment.ProcessPath));
            if (certificateUtility.IsExecutableFileTrusted(serviceExecutable))
            {
                Logger.Info($"Starting auto upgrade : {serviceExecutable} {processArgument}");
                serviceWindowLauncher.StartProcess(serviceExecutable, processArgument.ToString(), false, null, null);
            }
            else
            {
                Logger.Error($"Auto upgrade not started, the executable is not trusted : {serviceExecutable}");
            }
        }
    }
}
