using System;

namespace SoftwareUpdateLib
{
    /// <summary>
    /// Status information with respect to an upgrade package acquisition (Download)
    /// </summary>
    public class AcquireStatusUpdateArgs : EventArgs
    {
        /// <summary>
        /// Construct an instance of this class
        /// </summary>
        public AcquireStatusUpdateArgs()
        {
        }

        /// <summary>
        /// Acquisition status
        /// </summary>
        public AcquireStatus Status { get; set; }

        /// <summary>
        /// Indicates whether the completion percentage is determinate, or whether progress is indeterminate
        /// </summary>
        public bool Indeterminate { get; set; }

        /// <summary>
        /// The percentage of the total package that has been downloaded
        /// </summary>
        public decimal PercentageComplete { get; set; }

        /// <summary>
        /// Current bytes per second of the download
        /// </summary>
        public uint DownloadRate { get; set; }
    }
}
