namespace BravaRex.SoftwareUpdate
{
    /// <summary>
    /// A type that defines the status of an update package acquire operation
    /// </summary>
    public enum AcquireStatus
    {
        /// <summary>
        /// Unable to determine the state of the update acquire operation
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The acquire operation is attempting to setup the transfer session
        /// </summary>
        SendingRequest = 1,

        /// <summary>
        /// The acquire operation is in the process of transferring one or packages from the update server
        /// </summary>
        Downloading = 2,

        /// <summary>
        /// The acquire operation has completed
        /// </summary>
        Completed = 3,

        /// <summary>
        /// The acquire operation was cancelled by the user
        /// </summary>
        Cancelled = 4,

        /// <summary>
        /// The acquire operation has encountered a (very) specific error condition that has resulted
        /// in an aborted transfer
        /// </summary>
        Error = 5,
    }
}
