namespace BravaRex.SoftwareUpdate
{
    /// <summary>
    /// Represents the current status of a software update instance
    /// </summary>
    public enum SoftwareUpdateStatus
    {
        /// <summary>
        /// No software update packages are available on the server for the current platform type
        /// </summary>
        NoUpdateAvailable = 0,

        /// <summary>
        /// The software update instance is querying the update server for new software update packages
        /// </summary>
        CheckingForUpdates = 1,

        /// <summary>
        /// A software update package exists on the specified server that is newer than the running application version
        /// </summary>
        UpdateAvailable = 2,

        /// <summary>
        /// The software update instance encountered a (very) specific error while attempting to query the update server
        /// </summary>
        Error = 3,

        /// <summary>
        /// There was an error while processing the retrieved manifest file
        /// </summary>
        ManifestError = 4,
    }
}
