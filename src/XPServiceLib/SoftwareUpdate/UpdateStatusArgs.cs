namespace BravaRex.SoftwareUpdate
{
    using System;

    /// <summary>
    /// Event argument type that contains additional details about the status of the SoftwareUpdate instance
    /// </summary>
    public class UpdateStatusArgs : EventArgs
    {
        /// <summary>
        /// Create a new instance
        /// </summary>
        public UpdateStatusArgs()
        {
        }

        /// <summary>
        /// Gets or sets the current software update status instance
        /// </summary>
        public SoftwareUpdateStatus Status
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Version of available software update
        /// </summary>
        public Version UpdateVersion
        {
            // Set only with UpdateAvailable. Other statuses leave null here and DateTime.MinValue
            // in UpdateDate.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the release date of the available update
        /// </summary>
        public DateTime UpdateDate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the current progress operation is indeterminate
        /// </summary>
        public bool Indeterminate
        {
            // SoftwareUpdate sets this true only for CheckingForUpdates.
            get;
            set;
        }
    }
}
