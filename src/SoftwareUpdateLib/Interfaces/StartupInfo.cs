using System;
using System.Runtime.InteropServices;

namespace SoftwareUpdateLib
{
  /// <summary>StartUpInfo: startup information passed to CreateProcess</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct STARTUPINFO
  {
    /// <summary>Length of this structure</summary>
    public uint cb;

    /// <summary>Reserved for later use, Don't initialize</summary>
    public string lpReserved;

    /// <summary>Default Desktop to be initialized</summary>
    public string lpDesktop;

    /// <summary>Default Window title to be initialized</summary>
    public string lpTitle;

    /// <summary>Created window X coordinate position</summary>
    public uint dwX;

    /// <summary>Created window Y coordinate position</summary>
    public uint dwY;

    /// <summary>Created window with width</summary>
    public uint dwXSize;

    /// <summary>Created window with height</summary>
    public uint dwYSize;

    /// <summary>Windows: Column dimension of the console buffer</summary>
    public uint dwXCountChars;

    /// <summary>Windows: Row dimension of the console buffer</summary>
    public uint dwYCountChars;

    /// <summary>Default background/foreground colors for console</summary>
    public uint dwFillAttribute;

    /// <summary>Flags telling which members of this structure are used</summary>
    public uint dwFlags;

    /// <summary>Initialize member, for additional show command parameters</summary>
    public short wShowWindow;

    /// <summary>Reserved for C run-time use, must be zero</summary>
    public short cbReserved2;

    /// <summary>Reserved for later use, CRT I/O file descriptors</summary>
    public IntPtr lpReserved2;

    /// <summary>Standard input handle, Win32 only. Please don't initialize this field with other handles</summary>
    public IntPtr hStdInput;

    /// <summary>Standard output handle, Win32 only. Please don't initialize this field with other handles</summary>
    public IntPtr hStdOutput;

    /// <summary>Standard error handle, Win32 only. Please don't initialize this field with other handles.</summary>
    public IntPtr hStdError;
  }
}
