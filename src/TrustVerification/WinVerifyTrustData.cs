namespace SoftwareUpdateLib.TrustVerification
{
  using System;
  using System.Runtime.InteropServices;

  /// <summary>Options for revocation checking.</summary>
  internal enum WinVerifyTrustDataRevocationChecks : uint
  {
    /// <summary>Do not do revocation checks</summary>
    None = 0,

    /// <summary>Do revocation checks on the whole chain</summary>
    WholeChain = 1
  }

  /// <summary>The verification action to take with the passed in data</summary>
  internal enum WinVerifyTrustDataStateAction : uint
  {
    /// <summary>Ignore the passed in state data</summary>
    Ignore = 0x00000000,

    /// <summary>Verify the passed in state data</summary>
    Verify = 0x00000001,

    /// <summary>Close the passed in state data</summary>
    Close = 0x00000002,

    /// <summary>Do the autocache</summary>
    AutoCache = 0x00000003,

    /// <summary>Do the autocache flush</summary>
    AutoCacheFlush = 0x00000004
  }

  /// <summary>The user interface options to show during verification</summary>
  internal enum WinVerifyTrustDataUiChoice : uint
  {
    /// <summary>Show all user interface</summary>
    All = 1,

    /// <summary>Show no user interface</summary>
    None = 2,

    /// <summary>Don't show anything blocking execution</summary>
    NoBad = 3,

    /// <summary>Don't show anything that indicates a good signature</summary>
    NoGood = 4
  }

  /// <summary>The caller context from which the update is being run.</summary>
  internal enum WinVerifyTrustDataUiContext : uint
  {
    /// <summary>Execute context (browser)</summary>
    Execute = 0,

    /// <summary>Install context (setup package)</summary>
    Install = 1,
  }

  /// <summary>Passed to the WinVerifyTrust call which tells the OS what we're verifying.</summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  internal struct WinVerifyTrustData
  {
    /// <summary>The size of our structure. </summary>
    public uint StructSize;

    /// <summary>Should always be zero.</summary>
    public IntPtr PolicyCallbackData;

    /// <summary>Should always be zero.</summary>
    public IntPtr SubjInterfacePkg;

    /// <summary>The UI options during verification.</summary>
    public WinVerifyTrustDataUiChoice UserInterfaceChoice;

    /// <summary>The types of revocation check to perform.</summary>
    public WinVerifyTrustDataRevocationChecks RevocationChecks;

    /// <summary>Mutually exclusive choice (though unions are rare in .Net).</summary>
    public WinVerifyTrustDataChoice UnionChoice;

    /// <summary>Pointer to the file we're verifying.</summary>
    public IntPtr UnionPointer;

    /// <summary>The desired state action we care about based on our verification context.</summary>
    public WinVerifyTrustDataStateAction StateAction;

    /// <summary>The state we should use.</summary>
    public IntPtr StateData;

    /// <summary>The URL for the file we're using. For our purposes we're going to set it to null.</summary>
    public string UrlReference;

    /// <summary>Any additional flags to tell the verification process.</summary>
    public WinVerifyTrustDataProviderFlags ProviderFlags;

    /// <summary>Whether this is an install or execute context.</summary>
    public WinVerifyTrustDataUiContext UserInterfaceContext;
  }
}
