using System.Security.Principal;

namespace Torritix.DordeTor.Client.Utilities.Contracts
{
    /// <summary>
    /// Starts processes and gets the user identity on behalf of the service.
    /// </summary>
    public interface IServiceWindowLauncher
    {
        /// <summary>
        /// Gets the identity of the logged on user, or null when there is none.
        /// </summary>
        /// <param name="isActiveUser">Whether the identity of the active session's user is asked for.</param>
        WindowsIdentity GetImpersonatedIdentity(bool isActiveUser);

        /// <summary>
        /// Starts a process.
        /// </summary>
        /// <param name="fileName">The program to start.</param>
        /// <param name="arguments">Its command line arguments.</param>
        /// <param name="isUserSession">Whether it runs in the user's session rather than the service's.</param>
        /// <param name="workingDirectory">Its working directory, or null.</param>
        /// <param name="userName">The user it runs as, or null.</param>
        void StartProcess(string fileName, string arguments, bool isUserSession, string workingDirectory, string userName);
    }
}
