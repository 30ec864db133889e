namespace BravaRex.SoftwareUpdate
{
    /// <summary>
    /// EventArgs for when a update package acquire status has changed
    /// </summary>
    public class AcquireStatusUpdateArgs : System.EventArgs
    {
        /// <summary>
        /// Create a new instance
        /// </summary>
        public AcquireStatusUpdateArgs()
        {
        }

        /// <summary>
        /// Gets or sets the status of the update package acquire attempt
        /// </summary>
        public AcquireStatus Status
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets whether the operation progress is indeterminate
        /// </summary>
        public bool Indeterminate
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the percentage complete for this download if available
        /// </summary>
        public decimal PercentageComplete
        {
            // Ranges 0 to 100. WebDownload caps it at 100, and leaves it at 0 while the response
            // length is unknown or zero.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the download rate
        /// </summary>
        public uint DownloadRate
        {
            // Bytes per second averaged over the whole transfer so far. For example, 20480 bytes
            // after 2 seconds gives 10240.
            get; set;
        }
    }
}
