namespace Torritix.DordeTor.Client.Utilities
{
    /// <summary>
    /// Application wide values.
    /// </summary>
    public static class ApplicationConstants
    {
        /// <summary>
        /// Set when the service has started its own uninstall.
        /// </summary>
        public static bool UninstallTriggered { get; set; }
    }
}
