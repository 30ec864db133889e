using System;

namespace SoftwareUpdateLib
{
    /// <summary>
    /// Event arguments for software update checking
    /// </summary>
    public class UpdateStatusArgs : EventArgs
    {

        /// <summary>
        /// Construct an instance of the class
        /// </summary>
        public UpdateStatusArgs()
        {
        }

        /// <summary>
        /// The current status of the update check
        /// </summary>
        public SoftwareUpdateStatus Status { get; set; }

        /// <summary>
        /// The Version of the upgrade package
        /// </summary>
        public Version UpdateVersion { get; set; }

        /// <summary>
        /// When the upgrade package was published
        /// </summary>
        public DateTime UpdateDate { get; set; }

        /// <summary>
        /// If true, the download completion does not represent a completion percentage of the download
        /// </summary>
        public bool Indeterminate { get; set; }

        /// <summary>
        /// Reports the download completion percentage as the download takes place
        /// </summary>
        public decimal DownloadCompletionPercentage { get; set; }

        /// <summary>
        /// Reports the current download bytes per second
        /// </summary>
        public uint DownloadRate { get; set; }
    }
}
