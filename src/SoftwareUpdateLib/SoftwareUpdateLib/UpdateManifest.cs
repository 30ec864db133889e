using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace SoftwareUpdateLib
{
    /// <summary>
    /// Provides parsing of upgrade manifest documents
    /// </summary>
    internal class UpdateManifest
    {
        #region Fields and Constructors
        /// <summary>
        /// Forces all instances of this class to have construction through the provided factory methods
        /// </summary>
        private UpdateManifest()
        {
        }
        #endregion

        #region Properties

        /// <summary>
        /// The name of the product for this particular upgrade package
        /// </summary>
        public string ProductName { get; private set; }

        /// <summary>
        /// Publishing date of this upgrade package
        /// </summary>
        public DateTime PublishDate { get; private set; }

        /// <summary>
        /// The version of the upgrade package
        /// </summary>
        public Version UpdateVersion { get; private set; }

        /// <summary>
        /// The platform type of the upgrade package, should be either 32-bit or 64-bit
        /// </summary>
        public string PlatformType { get; set; }

        /// <summary>
        /// Any install parameters to pass to the upgrade package
        /// </summary>
        public string InstallParameters { get; set; }

        /// <summary>
        /// Download locations, and languages of the package - located behind an interface to make for easy read-only access the information
        /// </summary>
        public IDictionary<string, Uri> DownloadLocations { get; private set; }

        #endregion

        #region Methods and Factory Methods

        /// <summary>
        /// Parses a stream, reading and interpretting the information into UpdateManifest objects
        /// </summary>
        public static IEnumerable<UpdateManifest> ProcessManifestFile(Stream manifestDocument)
        {
            // Results are collected in a list so a document-level failure can discard them all.
            List<UpdateManifest> results = new List<UpdateManifest>();

            try
            {
                // Load the document and filter down to the target (or targets)
                using (StreamReader reader = new StreamReader(manifestDocument))
                using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    // Load reads the whole document before the loop under the settings above: DTDs
                    // are refused and nothing external is resolved. Malformed XML or a DTD throws
                    // here, so even complete packages ahead of the error are never returned.
                    XDocument manifestXml = XDocument.Load(xmlReader);
                    // UpgradePackage elements are found at any depth, not only as direct children
                    // of the root.
                    foreach (XElement upgradePackage in manifestXml.Descendants("UpgradePackage"))
                    {
                        try
                        {
                            UpdateManifest updateManifest = new UpdateManifest();

                            // A missing attribute makes Attribute return null, so Value throws.
                            // The catch below skips just this package.
                            updateManifest.ProductName = upgradePackage.Attribute("ProductName").Value;
                            updateManifest.PublishDate = DateTime.Parse(upgradePackage.Attribute("Date").Value, CultureInfo.InvariantCulture); // Don't format to any cultural timezone - all date/timezones should be consistent
                            updateManifest.UpdateVersion = new Version(upgradePackage.Attribute("Version").Value);
                            updateManifest.PlatformType = upgradePackage.Attribute("Platform").Value;

                            // Process language-specific updates
                            Dictionary<string, Uri> downloadLocationByLanguage = new Dictionary<string, Uri>(StringComparer.OrdinalIgnoreCase);
                            XElement installUrls = upgradePackage.Element("InstallURL");
                            // Every element nested under InstallURL must carry a Language
                            // attribute. A missing InstallURL element throws and skips the
                            // package.
                            foreach (XElement installUrl in installUrls.Descendants())
                            {
                                string language = installUrl.Attribute("Language").Value;
                                Uri location = new Uri(installUrl.Value);
                                // Keys compare case-insensitively, so "en" and "EN" in one package
                                // make Add throw and the whole package is skipped.
                                downloadLocationByLanguage.Add(language, location);
                            }
                            updateManifest.DownloadLocations = downloadLocationByLanguage;

                            // InstallParameters is required; without it the package is skipped.
                            updateManifest.InstallParameters = upgradePackage.Element("InstallParameters").Value;

                            results.Add(updateManifest);
                        }
                        catch (Exception ex)
                        {
                            // A failed package affects neither the packages before it nor those
                            // after it.
                            Trace.TraceInformation("Failed to parse upgrade package - {0}", ex);
                            continue; // move onto the next entry
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Don't allow any partial results through if the document can not be properly processed
                Trace.TraceError("Exception caught while processing manifest document - {0}", ex);
                results.Clear();
            }

            return results;
        }
        #endregion
    }
}
