namespace SoftwareUpdateLib.TrustVerification
{
  /// <summary>A value returned from the WinVerifyTrust call.</summary>
  internal enum WinVerifyTrustReturn : uint
  {
    /// <summary>the file was verified successfully</summary>
    Success = 0x00000000,

    /// <summary>the subject was not trusted by the underlying OS trust providers.</summary>
    SubjectNotTrusted = 0x800B0004,

    /// <summary>the provider specified was not recognized on this operating system</summary>
    ProviderUnknown = 0x800B0001,

    /// <summary>the action specified is not supported by this provider.</summary>
    ActionUnknown = 0x800B0002,

    /// <summary>the form specified for the inbound object was not understood by this provider.</summary>
    SubjectFormUnknown = 0x800B0003
  }
}
