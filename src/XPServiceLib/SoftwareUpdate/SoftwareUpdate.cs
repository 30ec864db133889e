namespace BravaRex.SoftwareUpdate
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using BravaRex.Common;

    /// <summary>
    /// A type that represents an XPService software update instance
    /// </summary>
    public class SoftwareUpdate
    {
        /// <summary>
        /// Result of the last RunUpdateCheck. It is null when no newer matching package was found
        /// or the check failed.
        /// </summary>
        private UpdateManifest availableUpdateManifest;

        private string manifestUrl;

        private string productName;

        private Version currentProductVersion;

        private string platform;

        /// <summary>
        /// Serializes RunUpdateCheck so overlapping checks cannot interleave writes to the manifest
        /// and UpdateVersion.
        /// </summary>
        private object synchLock = new object();

        /// <summary>
        /// Initializes a new SoftwareUpdate instance
        /// </summary>
        /// <param name="manifestUrl">
        /// A string in the form of a URI that points to the XPService update manifest file
        /// </param>
        /// <param name="productName">
        /// The XPService product name as it is defined within the manifest document
        /// </param>
        /// <param name="currentVersion">
        /// The current software revision for XPService
        /// </param>
        /// <param name="language">
        /// The CultureInfo that describes the current language pack version, or null if there is no language pack installed
        /// </param>
        /// <param name="platform">
        /// A string that represents the platform architecture as it is defined within the manifest document
        /// </param>
        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly")]
        public SoftwareUpdate(string manifestUrl, string productName, Version currentVersion, CultureInfo language, string platform)
        {
            // Checks run in this order, so only the first failing argument is reported. The
            // language argument is not validated.
            if (string.IsNullOrEmpty(manifestUrl))
            {
                throw new ArgumentException("A manifest URL must be defined", "manifestUrl");
            }
            else if (string.IsNullOrEmpty(productName))
            {
                throw new ArgumentException("A product name must be defined", "productName");
            }
            else if (currentVersion == null)
            {
                throw new ArgumentNullException("currentVersion");
            }
            else if (string.IsNullOrEmpty(platform))
            {
                throw new ArgumentException("A platform type must be provided", "platform");
            }

            this.manifestUrl = manifestUrl;
            this.productName = productName;
            this.currentProductVersion = currentVersion;
            this.platform = platform;
        }

        /// <summary>
        /// Fired when the software update status has been updated
        /// </summary>
        public event EventHandler<UpdateStatusArgs> StatusUpdate;

        /// <summary>
        /// Gets the version of the newest XPService update version - only valid if RunUpdateCheck has completed
        /// </summary>
        public Version UpdateVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Initiate the software update operation
        /// </summary>
        /// <returns>
        /// True if the software update was successfully scheduled to run, false otherwise
        /// </returns>
        public bool RunUpdateCheck()
        {
            // The whole check, including the blocking manifest download, runs under the lock, so a
            // concurrent caller waits for the first check to finish.
            lock (synchLock)
            {
                this.availableUpdateManifest = CheckUpdateAvailable();

                if (this.availableUpdateManifest != null)
                {
                    // When no update is found, UpdateVersion keeps the value from any earlier
                    // successful check.
                    if (this.availableUpdateManifest.UpdateVersion != null)
                    {
                        this.UpdateVersion = this.availableUpdateManifest.UpdateVersion;
                    }
                }

                // False covers both "no newer package" and a failed download or parse.
                // StatusUpdate tells these apart.
                return this.availableUpdateManifest != null;
            }
        }

        /// <summary>
        /// Due to the way the build system lays down the en-us strings for XPService 
        /// (the en-us strings are stored in CP1252 which is ANSI single-byte extended to make use 
        /// of low and high ASCII), command line builds that target en-us will encode quotes and 
        /// other special characters as their single byte values instead of their unicode 
        /// counterparts.  This causes issues with both the SoftwareUpdateManifest and 
        /// wide char to mulitbyte char conversion equating to chars higher than 128 being
        /// converted to their corresponding multibyte representation (i.e. copyright symbols
        /// are converted to two characters - one high, and one low, CP1252 ASCII).  This
        /// function translates certain characters to their ASCII representations to result 
        /// in a string that can successfully match the product Name.
        /// </summary>
        /// <param name="str"> The string to be modified. </param>
        /// <returns> The translated string. </returns>
        private static string ReplaceSpecialUnicodeCharacters(string str)
        {
            str = Regex.Replace(str, @"[\u00A9]", "(C)"); // Copyright string
            str = Regex.Replace(str, @"[\u00AE]", "(R)"); // Registered symbol
            str = Regex.Replace(str, @"[\u2122]", "(TM)"); // Trademarked symbol

            return str;
        }

        /// <summary>
        /// Checks if there is an available update to the parent application
        /// </summary>
        /// <returns>
        /// The update manifest if one is available, or null
        /// </returns>
        private UpdateManifest CheckUpdateAvailable()
        {
            UpdateManifest retVal = null;
            try
            {
                this.OnStatusUpdate(new UpdateStatusArgs() { Status = SoftwareUpdateStatus.CheckingForUpdates, Indeterminate = true });
                using (MemoryStream ms = new MemoryStream())
                {
                    WebDownload wd = new WebDownload(this.manifestUrl, ms);
                    // Starting and then immediately joining makes the download synchronous on the
                    // calling thread.
                    wd.AsyncBeginDownload();
                    AcquireStatus result = wd.JoinDownload();
                    // Error, Cancelled and Unknown are all reported to subscribers as
                    // ManifestError.
                    if (result != AcquireStatus.Completed)
                    {
                        this.OnStatusUpdate(new UpdateStatusArgs() { Status = SoftwareUpdateStatus.ManifestError });
                        return null;
                    }
                    else
                    {
                        // The download leaves the position at the end of the stream. Without the
                        // rewind, the parser sees no data and an empty package list results.
                        ms.Seek(0L, SeekOrigin.Begin);
                        IEnumerable<UpdateManifest> avail = UpdateManifest.ProcessManifestFile(ms);
                        // The product name must match exactly, case-sensitively, after symbol
                        // translation. The platform match ignores case. The first newer package in
                        // document order wins, even if a later entry has a higher version.
                        foreach (var v in avail.Where(v => ReplaceSpecialUnicodeCharacters(v.ProductName) == this.productName && string.Compare(v.PlatformType, this.platform, true) == 0))
                        {
                            // Check version
                            if (this.currentProductVersion < v.UpdateVersion)
                            {
                                this.OnStatusUpdate(SoftwareUpdateStatus.UpdateAvailable, v, false);
                                retVal = v;
                                break;
                            }
                        }
                    }

                    // Also reached when the manifest was unparsable, because ProcessManifestFile
                    // then returns an empty list rather than throwing.
                    if (retVal == null)
                    {
                        this.OnStatusUpdate(new UpdateStatusArgs() { Status = SoftwareUpdateStatus.NoUpdateAvailable });
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception thrown by a StatusUpdate handler also lands here and is reported as
                // ManifestError.
                Log.LogError("Caught exception during update check - " + ex.Message);
                this.OnStatusUpdate(new UpdateStatusArgs() { Status = SoftwareUpdateStatus.ManifestError });
                return null;
            }

            return retVal;
        }

        /// <summary>
        /// availableUpdate must be non-null; its version and publish date are copied into the
        /// event.
        /// </summary>
        private void OnStatusUpdate(SoftwareUpdateStatus status, UpdateManifest availableUpdate, bool indeterminateProgress)
        {
            this.OnStatusUpdate(
                new UpdateStatusArgs()
                {
                    Status = status,
                    UpdateVersion = availableUpdate.UpdateVersion,
                    UpdateDate = availableUpdate.PublishDate,
                    Indeterminate = indeterminateProgress
                });
        }

        private void OnStatusUpdate(UpdateStatusArgs args)
        {
            // Copy to a local so that an unsubscribe between the null test and the call cannot
            // cause a null invocation. Handlers run synchronously on the checking thread.
            EventHandler<UpdateStatusArgs> h = this.StatusUpdate;
            if (h != null)
            {
                h(this, args);
            }
        }
    }
}
