namespace SoftwareUpdateLib
{
  /// <summary>Status indications from the SoftwareUpdate class.</summary>
  public enum SoftwareUpdateStatus
  {
    /// <summary>There is no update available.</summary>
    NoUpdateAvailable,

    /// <summary>The web server is being checked for updates.</summary>
    CheckingForUpdates,

    /// <summary>The background checker has found an update on the web server but the update is optional.</summary>
    UpdateAvailable,

    /// <summary>The background checker has found a required update on the web server.</summary>
    UpdateRequired,

    /// <summary>The update is being downloaded.</summary>
    DownloadingUpdate,

    /// <summary>The update has been downloaded and is in the process of being verified.</summary>
    VerifyingUpdate,

    /// <summary>The update has been verified and is ready to install.</summary>
    UpdateReadyForInstall,

    /// <summary>The update is starting.</summary>
    StartingUpdateProcess,

    /// <summary>An error occurred during the update process.</summary>
    Error,

    /// <summary>The signature of the downloaded file was invalid</summary>
    InvalidSignature,

    /// <summary>Network Error requesting manifest</summary>
    ManifestError,

    /// <summary>Failure downloading Update</summary>
    DownloadError
  }
}
