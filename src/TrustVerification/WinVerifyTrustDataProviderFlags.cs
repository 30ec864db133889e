namespace SoftwareUpdateLib.TrustVerification
{
  /// <summary>Flags telling WinVerifyTrust how and what to verify.</summary>
  [System.Flags]
  internal enum WinVerifyTrustDataProviderFlags : uint
  {
    /// <summary>Use the IE4 trust verification codepath.</summary>
    UseIe4TrustFlag = 0x00000001,

    /// <summary>No IE4 trust verification flag (use CVO)</summary>
    NoIe4ChainFlag = 0x00000002,

    /// <summary>Code signing root key verification is used</summary>
    NoPolicyUsageFlag = 0x00000004,

    /// <summary>No revocation checking</summary>
    RevocationCheckNone = 0x00000010,

    /// <summary>Revocation check the end certificate in the chain</summary>
    RevocationCheckEndCert = 0x00000020,

    /// <summary>Revocation check the entire chain</summary>
    RevocationCheckChain = 0x00000040,

    /// <summary>Revocation check the entire chain except the root</summary>
    RevocationCheckChainExcludeRoot = 0x00000080,

    /// <summary>Use the safer cab/exe verification even if the user isn't in the local administrator's group.</summary>
    SaferFlag = 0x00000100,

    /// <summary>Verify just the file's hashes</summary>
    HashOnlyFlag = 0x00000200,

    /// <summary>Specifically use the osver check in CVO</summary>
    UseDefaultOsverCheck = 0x00000400,

    /// <summary>Avoid the chain expiration check in CVO</summary>
    LifetimeSigningFlag = 0x00000800,

    /// <summary>Use only the locally cached URL</summary>
    CacheOnlyUrlRetrieval = 0x00001000
  }
}
