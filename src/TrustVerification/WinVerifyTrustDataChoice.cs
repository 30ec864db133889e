namespace SoftwareUpdateLib.TrustVerification
{
  /// <summary>The locations we can get the file from to verify it.</summary>
  internal enum WinVerifyTrustDataChoice : uint
  {
    /// <summary>Verify it from a file on disk.</summary>
    File = 0x00000001,

    /// <summary>Verify it out of a DLL catalog.</summary>
    Catalog = 0x00000002,

    /// <summary>Verify it out of a blob in memory.</summary>
    Blob = 0x00000003,

    /// <summary>Verify it out of a structured storage.</summary>
    Signer = 0x00000004,

    /// <summary>Verify it out of a certificate.</summary>
    Certificate = 0x00000005
  }
}
