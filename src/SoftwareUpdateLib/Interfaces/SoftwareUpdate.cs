using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SoftwareUpdateLib.TrustVerification;

namespace SoftwareUpdateLib
{
  /// <summary>Software Update class used to perform software update routines</summary>
  public class SoftwareUpdate
  {
    /// <summary>the available update manifest as read from the web server.</summary>
    private UpdateManifest availableUpdateManifest;

    /// <summary>The ready update manifest objected, managed in InvokeInstaller and OnDownloadCompleted</summary>
    private UpdateManifest readyUpdateManifest;

    /// <summary>The ready update path, managed in InvokeInstaller and OnDownloadCompleted</summary>
    private string readyUpdatePath;

    /// <summary>the URL for the manifest on the web server.</summary>
    private string manifestUrl;

    /// <summary>our product's name</summary>
    private string productName;

    /// <summary>our product's version</summary>
    private Version currentProductVersion;

    /// <summary>true if authenticode signatures are required on the update file.</summary>
    private bool requireDigitallySigned;

    /// <summary>the temp path used for downloading updates.</summary>
    private string tempPath;

    /// <summary>the WebDownload object to download updates.</summary>
    private WebDownload webDownloader;

    /// <summary>the language our app is localized to.</summary>
    private CultureInfo language;

    /// <summary>the culture to download updates for.</summary>
    private string languageMatch;

    /// <summary>the computer's platform.</summary>
    private string platform;

    /// <summary>the raw data of the certificates the update's trust chain must contain.</summary>
    private readonly List<byte[]> trustedCertificateData = new List<byte[]>();

    /// <summary>Updates are managed from multiple threads. Using a lock to synchronize access to our update state.</summary>
    private object synchLock = new object();

    /// <summary>Initializes a new instance of the SoftwareUpdate class with the given build.</summary>
    /// <param name="tempFilePath">Path to make temp files in.</param>
    /// <param name="manifestUrl">The url to pull the update manifest from.</param>
    /// <param name="productName">The name of the product to update.</param>
    /// <param name="currentVersion">The version of the app checking for updates.</param>
    /// <param name="language">The language/locale of the app checking for updates.</param>
    /// <param name="platform">The platform we are running on.</param>
    public SoftwareUpdate(string tempFilePath, string manifestUrl, string productName, Version currentVersion, CultureInfo language, string platform)
    {
      // Every argument is checked before any field is assigned, so a throwing constructor stores
      // nothing.
      if (string.IsNullOrEmpty(manifestUrl))
      {
        throw new ArgumentException("A manifest URL must be defined", "manifestUrl");
      }

      if (string.IsNullOrEmpty(productName))
      {
        throw new ArgumentException("A product name must be defined", "productName");
      }

      if (string.IsNullOrEmpty(tempFilePath))
      {
        throw new ArgumentException("A temporary path must be provided", "tempPath");
      }

      if (currentVersion == null)
      {
        throw new ArgumentNullException("currentVersion");
      }

      if (string.IsNullOrEmpty(platform))
      {
        throw new ArgumentException("A platform type must be provided", "platform");
      }

      if (language == null)
      {
        // A null language becomes "en", which GetClosestLanguageMatch then tries first.
        this.language = new CultureInfo("en"); // default to en
      }
      else
      {
        this.language = language;
      }

      this.manifestUrl = manifestUrl;
      this.productName = productName;
      this.currentProductVersion = currentVersion;
      // Signed updates are required by default, and callers must opt out through
      // RequireDigitallySignedBinaries.
      this.requireDigitallySigned = true;
      this.tempPath = tempFilePath;
      this.platform = platform;

      // This stays empty until CheckUpdateAvailable finds a language. DownloadAndVerifyUpdate uses
      // it as the DownloadLocations key, so a download before a successful check finds no
      // location.
      this.languageMatch = string.Empty;
    }

    /// <summary>Triggered when the status of the update encompassed by this class has updated.</summary>
    public event EventHandler<UpdateStatusArgs> StatusUpdate;

    /// <summary>Gets the update version.</summary>
    public Version UpdateVersion
    {
      get;
      private set;
    }

    /// <summary>Gets the Raw data of the trusted certificates.</summary>
    public IList<byte[]> RequiredChainTrustCertificateData
    {
      get
      {
        lock (this.synchLock)
        {
          // This returns the live list rather than a copy. Certificates the caller adds to it are
          // the ones later used for the chain check.
          return this.trustedCertificateData;
        }
      }
    }

    /// <summary>Gets or sets a value indicating whether we need to require digitally signed updates.</summary>
    public bool RequireDigitallySignedBinaries
    {
      get
      {
        lock (this.synchLock)
        {
          return this.requireDigitallySigned;
        }
      }

      set
      {
        lock (this.synchLock)
        {
          this.requireDigitallySigned = value;
        }
      }
    }

    /// <summary>If a download is in-process, this will cancel it.</summary>
    public void CancelDownload()
    {
      // No lock is taken here. DownloadAndVerifyUpdate holds synchLock while it waits in
      // JoinDownload, so locking would block until the download it should cancel had ended.
      if (this.webDownloader != null)
      {
        this.webDownloader.CancelDownload();
      }
    }

    [DllImport("kernel32.dll")]
    private static extern bool CreateProcess(string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

    /// <summary>Invokes the installer on a downloaded file.</summary>
    /// <param name="invokedProcess">Receives the invoked process; always set to null.</param>
    /// <returns>True if invocation was done, else false.</returns>
    [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Verification performed on application being run")]
    public bool InvokeInstaller(out Process invokedProcess)
    {
      invokedProcess = null;

      lock (this.synchLock)
      {
        // Only a download that passed verification sets readyUpdatePath. Without both fields there
        // is nothing to install.
        if (this.readyUpdateManifest == null || string.IsNullOrEmpty(this.readyUpdatePath))
        {
          return false;
        }

        // make sure the update file didn't go away.
        if (!File.Exists(this.readyUpdatePath))
        {
          Trace.TraceError("Provided update file {0} does not exist", this.readyUpdatePath);
          this.OnStatusUpdate(new UpdateStatusArgs { Status = SoftwareUpdateStatus.Error });
          // Both fields are cleared, so later calls return false until another download succeeds.
          this.readyUpdateManifest = null;
          this.readyUpdatePath = null;
          return false;
        }

        // The file is verified again before launch because it may have changed on disk since the
        // download was verified.
        this.OnStatusUpdate(SoftwareUpdateStatus.VerifyingUpdate, this.readyUpdateManifest, true);

        try
        {
          // open the downloaded file and verify the signature.
          using (FileStream updateStream = new FileStream(this.readyUpdatePath, FileMode.Open, FileAccess.Read, FileShare.Read))
          {
            bool verified = this.ValidateAvailableUpdate(updateStream);
            if (verified == false)
            {
              this.OnStatusUpdate(new UpdateStatusArgs { Status = SoftwareUpdateStatus.Error });
              Trace.TraceError("Software update failed verification during update invocation");
              return false;
            }

            this.OnStatusUpdate(SoftwareUpdateStatus.StartingUpdateProcess, this.readyUpdateManifest, true);

            // CreateProcess runs inside the using block, while the verified stream is still open
            // with FileShare.Read. No other handle can open the file for writing between the check
            // and the launch.
            STARTUPINFO startupinfo = default(STARTUPINFO);
            PROCESS_INFORMATION processInfo = default(PROCESS_INFORMATION);

            /* start the updater process directly. */
            if (!CreateProcess(this.readyUpdatePath, null, IntPtr.Zero, IntPtr.Zero, false, 0x1000000, IntPtr.Zero, null, ref startupinfo, out processInfo))
            {
              this.OnStatusUpdate(new UpdateStatusArgs { Status = SoftwareUpdateStatus.Error });
              return false;
            }
          }
        }
        catch (Exception e)
        {
          Trace.TraceError("Exception caught during update invocation - {0}", e);
          this.OnStatusUpdate(new UpdateStatusArgs { Status = SoftwareUpdateStatus.Error });
          return false;
        }

        return true;
      }
    }

    /// <summary>Download the update and provide status updates for various events once the download is complete.</summary>
    /// <returns>True if the download completed with no error, false otherwise.</returns>
    public bool DownloadAndVerifyUpdate()
    {
      lock (this.synchLock)
      {
        if (this.availableUpdateManifest != null && this.availableUpdateManifest.DownloadLocations != null)
        {
          try
          {
            // The first progress event is sent as indeterminate at zero percent before any data
            // arrives.
            this.OnStatusUpdateDownloadUpdate(this.availableUpdateManifest, true, 0.0M, 0);

            // This is set before the download because ValidateAvailableUpdate returns false
            // whenever readyUpdateManifest is null.
            this.readyUpdateManifest = this.availableUpdateManifest;

            Directory.CreateDirectory(this.tempPath);

            Uri locationUri = null;
            bool hasCorrectLanguage = this.availableUpdateManifest.DownloadLocations.TryGetValue(this.languageMatch, out locationUri);
            if (hasCorrectLanguage && locationUri != null)
            {
              // For example, a location ending in "/setup.exe" downloads to tempPath\setup.temp
              // and is renamed to tempPath\setup.exe afterwards.
              string processedFilePath = Path.Combine(this.tempPath, Path.GetFileNameWithoutExtension(locationUri.LocalPath));
              processedFilePath += ".temp";
              AcquireStatus updateStatus = AcquireStatus.Error;

              // FileMode.Create truncates any .temp file left by an earlier attempt.
              using (FileStream downloadStream = new FileStream(processedFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
              {
                this.webDownloader = new WebDownload(locationUri.OriginalString, downloadStream);

                this.webDownloader.AcquireStatusUpdate += delegate(object send, AcquireStatusUpdateArgs args)
                {
                  this.OnStatusUpdateDownloadUpdate(this.availableUpdateManifest, args.Indeterminate, args.PercentageComplete, args.DownloadRate);
                };

                this.webDownloader.AsyncBeginDownload();

                // JoinDownload blocks until the transfer ends, and synchLock is held all that
                // time. Other callers of locked members wait until then.
                updateStatus = this.webDownloader.JoinDownload();
              }

              // A cancelled download returns false without raising any status event.
              if (this.webDownloader.DownloadCancelled)
              {
                return false;
              }

              // replace the original file if it exists
              string finalFilePath = Path.Combine(this.tempPath, Path.GetFileName(locationUri.LocalPath));
              // The old file is deleted first because File.Move throws when the destination
              // already exists.
              if (File.Exists(finalFilePath))
              {
                File.Delete(finalFilePath);
              }

              // The file is renamed even when the status is not Completed. The single delete below
              // then removes it for both a failed download and a failed verification.
              File.Move(processedFilePath, finalFilePath);

              using (FileStream updateStream = new FileStream(finalFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
              {
                if (updateStatus == AcquireStatus.Completed)
                {
                  this.OnStatusUpdate(SoftwareUpdateStatus.VerifyingUpdate, this.availableUpdateManifest, true);

                  bool verified = this.ValidateAvailableUpdate(updateStream);
                  if (verified)
                  {
                    // readyUpdatePath is assigned only after verification passes, so
                    // InvokeInstaller never sees a path that failed the check.
                    this.readyUpdatePath = finalFilePath;
                    this.OnStatusUpdate(SoftwareUpdateStatus.UpdateReadyForInstall, this.readyUpdateManifest, false);
                    return true;
                  }
                  else
                  {
                    this.OnStatusUpdate(new UpdateStatusArgs { Status = SoftwareUpdateStatus.InvalidSignature });
                  }
                }
              }

              // The download failed or could not be verified, so we don't have a good download. Delete it.
              File.Delete(finalFilePath);
            }

            // Clearing the manifest makes InvokeInstaller return false until a later download
            // succeeds.
            this.readyUpdateManifest = null;

            this.OnStatusUpdate(SoftwareUpdateStatus.DownloadError, this.availableUpdateManifest, false);
          }
          catch (Exception e)
          {
            Trace.TraceError("Exception caught during update download / verification - {0}", e);
            this.OnStatusUpdate(new UpdateStatusArgs { Status = SoftwareUpdateStatus.Error });
            this.readyUpdateManifest = null;
            this.readyUpdatePath = null;
          }
        }

        return false;
      }
    }

    /// <summary>Runs the update check and returns true if there is an update. Results are retrieved via getters.</summary>
    /// <returns>True if there is an update, false otherwise.</returns>
    public bool RunUpdateCheck()
    {
      lock (this.synchLock)
      {
        // Each check replaces the manifest found by any earlier check.
        this.availableUpdateManifest = this.CheckUpdateAvailable();

        if (this.availableUpdateManifest != null && this.availableUpdateManifest.UpdateVersion != null)
        {
          this.UpdateVersion = this.availableUpdateManifest.UpdateVersion;
        }

        // Null means no update, whether because none matched or because the manifest could not be
        // fetched or parsed.
        return this.availableUpdateManifest != null;
      }
    }

    /// <summary>Renders special unicode characters into unicode escape codes</summary>
    /// <param name="str">the string to replace the unicode symbols in.</param>
    /// <returns>the string with unicode symbols replaced.</returns>
    private static string ReplaceSpecialUnicodeCharacters(string str)
    {
      // convert (c), (tm), and (r)
      str = Regex.Replace(str, @"[\u00A9]", "(C)");
      // Manifest names may use the symbols while productName uses ASCII forms, so "Foo™" matches
      // "Foo(TM)". The comparison is case-sensitive, while the platform comparison ignores case.
      str = Regex.Replace(str, @"[\u00AE]", "(R)");
      str = Regex.Replace(str, @"[\u2122]", "(TM)");
      return str;
    }

    /// <summary>Validates a downloaded update's authenticode.</summary>
    /// <param name="updateFile">the file stream to validate.</param>
    /// <returns>True if validated, false otherwise.</returns>
    private bool ValidateAvailableUpdate(FileStream updateFile)
    {
      lock (this.synchLock)
      {
        if (this.readyUpdateManifest == null)
        {
          return false;
        }

        /* if we don't require digitally signed updates we can exit here */
        if (!this.requireDigitallySigned)
        {
          // When signing is not required, any file passes as long as a ready manifest exists.
          return true;
        }

        // need to pass in a filestream.
        SoftwareTrustVerification verifier = null;
        try
        {
          // Any failure to build the verifier counts as an unverified file.
          verifier = new SoftwareTrustVerification(this.trustedCertificateData);
        }
        catch (Exception e)
        {
          Trace.TraceError("Exception caught initializing trust verification library: {0}", e);
          return false;
        }

        if (!verifier.VerifyFileSignature(updateFile))
        {
          return false;
        }

        // The signature is always checked when signing is required. The chain is checked only when
        // the caller has supplied certificate data.
        if (this.trustedCertificateData.Count > 0 && !verifier.VerifyFileTrustChain(updateFile))
        {
          return false;
        }

        return true;
      }
    }

    /// <summary>Check to see if there is an update on the web site at the URL provided.</summary>
    /// <returns>An <see cref="UpdateManifest"/> with the available update information.</returns>
    private UpdateManifest CheckUpdateAvailable()
    {
      UpdateManifest availableUpdate = null;

      try
      {
        this.OnStatusUpdate(new UpdateStatusArgs { Status = SoftwareUpdateStatus.CheckingForUpdates, Indeterminate = true });

        using (MemoryStream manifestContents = new MemoryStream())
        {
          WebDownload manifestDownloader = new WebDownload(this.manifestUrl, manifestContents);

          // we could do this asynchronously as well, but there's not a whole lot more to do until we've received the
          // manifest, so there's not a whole lot of point.
          manifestDownloader.AsyncBeginDownload();

          AcquireStatus status = manifestDownloader.JoinDownload();
          // Any status other than Completed, including Cancelled, is reported as a manifest error.
          if (status != AcquireStatus.Completed)
          {
            this.OnStatusUpdate(new UpdateStatusArgs { Status = SoftwareUpdateStatus.ManifestError });
            return null;
          }

          // process the manifest and check if the version is newer than what we have.
          // we've received the manifest. Process it.
          manifestContents.Seek(0, SeekOrigin.Begin);

          // The stream was rewound above because the downloader leaves its position at the end.
          IEnumerable<UpdateManifest> manifestDownload = UpdateManifest.ProcessManifestFile(manifestContents);

          // search for a manifest with the appropriate language, platform and product name and a newer available version. If it matches, bail out.
          foreach (UpdateManifest manifest in manifestDownload.Where(v => ReplaceSpecialUnicodeCharacters(v.ProductName) == this.productName && string.Compare(v.PlatformType, this.platform, true) == 0))
          {
            // The first manifest in file order that is newer and has a usable language wins, even
            // if a later entry has a higher version. An equal version is not an update.
            if (this.currentProductVersion < manifest.UpdateVersion)
            {
              // languageMatch is overwritten for every newer candidate. A candidate with no usable
              // language leaves it empty and the search continues.
              this.languageMatch = this.GetClosestLanguageMatch(manifest);
              if (!string.IsNullOrEmpty(this.languageMatch))
              {
                this.OnStatusUpdate(SoftwareUpdateStatus.UpdateAvailable, manifest, false);
                availableUpdate = manifest;
                break;
              }
            }
          }
        }

        // we've processed the manifest - did we find what we need?
        if (availableUpdate == null || string.IsNullOrEmpty(this.languageMatch))
        {
          this.OnStatusUpdate(new UpdateStatusArgs { Status = SoftwareUpdateStatus.NoUpdateAvailable });
        }
      }
      catch (Exception e)
      {
        Trace.TraceError("Caught exception during update check - {0}", e);
        this.OnStatusUpdate(new UpdateStatusArgs { Status = SoftwareUpdateStatus.ManifestError });
        return null;
      }

      return availableUpdate;
    }

    /// <summary>Looks for the "closest" language to the specified locale and returns it if found.</summary>
    /// <param name="manifest">the manifest to look for the language in.</param>
    /// <returns>The name of the closest matching language, or an empty string if none is available.</returns>
    private string GetClosestLanguageMatch(UpdateManifest manifest)
    {
      Trace.TraceInformation("Looking for a language match for {0}", this.language.Name);

      // first see if the manifest has the requested language
      if (!string.IsNullOrEmpty(this.language.Name))
      {
        // The search order is the exact name, then each parent (for example "de-AT" then "de"),
        // then the console fallback culture, then "en", then "en-US".
        if (this.LanguageMatchAvailable(ref manifest, this.language.Name))
        {
          return this.language.Name;
        }

        CultureInfo baseLanguage = this.language.Parent;
        // The invariant culture has an empty name and is its own parent, so stopping on an empty
        // name ends the walk.
        while (baseLanguage != null && string.IsNullOrEmpty(baseLanguage.Name) == false)
        {
          if (this.LanguageMatchAvailable(ref manifest, baseLanguage.Name))
          {
            return baseLanguage.Name;
          }

          baseLanguage = baseLanguage.Parent;
        }

        CultureInfo fallbackLanguage = this.language.GetConsoleFallbackUICulture();
        if (fallbackLanguage != null && string.IsNullOrEmpty(fallbackLanguage.Name) == false && this.LanguageMatchAvailable(ref manifest, fallbackLanguage.Name))
        {
          return fallbackLanguage.Name;
        }
      }

      // This is also reached directly when the app language is the invariant culture, whose name
      // is empty.
      if (this.LanguageMatchAvailable(ref manifest, "en"))
      {
        Trace.TraceInformation("Could not find appropriate language match. Using default english update.");
        return "en";
      }

      if (this.LanguageMatchAvailable(ref manifest, "en-US"))
      {
        Trace.TraceInformation("Could not find appropriate language match. Using default US english update.");
        return "en-US";
      }

      Trace.TraceError("Could not find appropriate language match. No default language update available.");

      return string.Empty;
    }

    /// <summary>Looks in the manifest for a language match.</summary>
    /// <param name="manifest">The update manifest to look for the language in.</param>
    /// <param name="requestedlanguage">The requested language.</param>
    /// <returns>True if found, false otherwise.</returns>
    private bool LanguageMatchAvailable(ref UpdateManifest manifest, string requestedlanguage)
    {
      if (manifest != null)
      {
        if (manifest.DownloadLocations != null)
        {
          foreach (string thisLanguage in manifest.DownloadLocations.Keys)
          {
            // Keys are compared ignoring case, so "EN-us" matches "en-US".
            if (string.Compare(requestedlanguage, thisLanguage, true) == 0)
            {
              Trace.TraceInformation("Language match found for {0}", requestedlanguage);
              return true;
            }
          }
        }
      }

      return false;
    }

    /// <summary>Sends a DownloadingUpdate event while the update is getting downloaded.</summary>
    /// <param name="availableUpdate">The update manifest found during update check.</param>
    /// <param name="indeterminateProgress">True if we do not know how much progress we have made.</param>
    /// <param name="progressPctg">the progress percentage.</param>
    /// <param name="downloadRate">The rate of data transfer.</param>
    private void OnStatusUpdateDownloadUpdate(UpdateManifest availableUpdate, bool indeterminateProgress, decimal progressPctg, uint downloadRate)
    {
      // availableUpdate must not be null because its fields are read directly.
      this.OnStatusUpdate(new UpdateStatusArgs { Status = SoftwareUpdateStatus.DownloadingUpdate, UpdateDate = availableUpdate.PublishDate, UpdateVersion = availableUpdate.UpdateVersion, Indeterminate = indeterminateProgress, DownloadCompletionPercentage = progressPctg, DownloadRate = downloadRate });
    }

    /// <summary>Sends a status update.</summary>
    /// <param name="toSend">The status to send.</param>
    /// <param name="availableUpdate">the manifest of the update with the version and time for the message.</param>
    /// <param name="indeterminateProgress">True if the progress of the message is indeterminate.</param>
    private void OnStatusUpdate(SoftwareUpdateStatus toSend, UpdateManifest availableUpdate, bool indeterminateProgress)
    {
      // availableUpdate must not be null because its fields are read directly.
      this.OnStatusUpdate(new UpdateStatusArgs { Status = toSend, UpdateVersion = availableUpdate.UpdateVersion, UpdateDate = availableUpdate.PublishDate, Indeterminate = indeterminateProgress });
    }

    /// <summary>Triggers the StatusUpdate event.</summary>
    /// <param name="args">the arguments to send.</param>
    private void OnStatusUpdate(UpdateStatusArgs args)
    {
      // Copying the delegate first means a handler removed after the null check cannot cause a
      // null invocation.
      EventHandler<UpdateStatusArgs> handler = this.StatusUpdate;
      if (handler != null)
      {
        // Handlers run synchronously on the calling thread, often while synchLock is held. Monitor
        // locks are re-entrant, so a handler on the same thread can use the locked properties, but
        // other threads wait until it returns.
        handler(this, args);
      }
    }
  }
}
