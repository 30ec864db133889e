namespace SoftwareUpdateLib.TrustVerification
{
  using System;
  using System.Runtime.InteropServices;

  /// <summary>Initial data structure given to the WinVerifyTrust call so it knows what structure above to interpret.</summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  internal struct WinVerifyTrustFileInfo
  {
    /// <summary>the size of the structure.</summary>
    public uint StructSize;

    /// <summary>Pointer to the file path to verify</summary>
    public IntPtr FilePath;

    /// <summary>Handle to the file if opened. We're passing it closed so pass null.</summary>
    public IntPtr FileHandle;

    /// <summary>Subject type of the fileinfo we are passing. We're passing a "first party" file so pass null.</summary>
    public IntPtr SubjectType;
  }
}
