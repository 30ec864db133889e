namespace SoftwareUpdateLib
{
  /// <summary>acquisition status of downloaded product.</summary>
  public enum AcquireStatus
  {
    /// <summary>the status is unknown</summary>
    Unknown,

    /// <summary>the download request is being sent</summary>
    SendingRequest,

    /// <summary>the download request is Downloading</summary>
    Downloading,

    /// <summary>the download request is Completed</summary>
    Completed,

    /// <summary>the download request is cancelled</summary>
    Cancelled,

    /// <summary>the download request is Error</summary>
    Error
  }
}
