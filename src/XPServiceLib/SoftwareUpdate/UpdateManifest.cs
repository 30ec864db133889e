namespace BravaRex.SoftwareUpdate
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Xml.Linq;

    /// <summary>
    /// A type that defines a single update manifest line item as retrieved from the update server
    /// </summary>
    internal class UpdateManifest
    {
        /// <summary>
        /// Instances are created only by ProcessManifestFile.
        /// </summary>
        private UpdateManifest()
        {
        }

        /// <summary>
        /// Gets a string containing the product name for the update package
        /// </summary>
        public string ProductName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a DateTime object that represents the published date for the update package
        /// </summary>
        public DateTime PublishDate
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a Version that represents the update package version
        /// </summary>
        public Version UpdateVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets a string that defines the platform the update package is compatible with
        /// </summary>
        public string PlatformType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a string that contains package specific installation arguments
        /// </summary>
        public string InstallParameters
        {
            get;
            set;
        }

        /// <summary>
        /// Process the provided update manifest document file and parse the update packages contained in the document
        /// </summary>
        /// <param name="manifestDocument">
        /// A stream instance containing the manifest file contents
        /// </param>
        /// <returns>
        /// A collection of UpdateManifest instances
        /// </returns>
        public static IEnumerable<UpdateManifest> ProcessManifestFile(Stream manifestDocument)
        {
            List<UpdateManifest> availablePackages = new List<UpdateManifest>();

            try
            {
                // Disposing the reader also closes the caller's stream, so it cannot be reused
                // after this call.
                using (StreamReader doc = new StreamReader(manifestDocument))
                {
                    XDocument xdoc = XDocument.Load(doc);
                    // Matches UpgradePackage elements at any depth, but only in no XML namespace.
                    IEnumerable<XElement> packages = xdoc.Descendants("UpgradePackage");
                    foreach (var v in packages)
                    {
                        try
                        {
                            // A missing attribute throws when .Value is read, and a malformed date
                            // or version throws while parsing. Only that package is skipped. The
                            // date is parsed with the invariant culture.
                            UpdateManifest um = new UpdateManifest
                                {
                                    ProductName = v.Attribute("ProductName").Value,
                                    PublishDate = DateTime.Parse(v.Attribute("Date").Value, System.Globalization.CultureInfo.InvariantCulture),
                                    UpdateVersion = new Version(v.Attribute("Version").Value),
                                    PlatformType = v.Attribute("Platform").Value,
                                };

                            // A package without an InstallParameters child element is skipped as
                            // well.
                            um.InstallParameters = v.Element("InstallParameters").Value;
                            availablePackages.Add(um);
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceInformation("Failed to parse upgrade package - " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Exception caught while processing manifest document - " + ex.Message);
                // A document-level failure such as malformed XML yields an empty list, never a
                // partial one, and never null.
                availablePackages.Clear();
            }

            return availablePackages;
        }
    }
}
