using System;
using System.Runtime.InteropServices;

namespace SoftwareUpdateLib
{
  /// <summary>Information about a process created with CreateProcess</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct PROCESS_INFORMATION
  {
    /// <summary>Handle of the created process</summary>
    public IntPtr hProcess;

    /// <summary>Handle of the primary thread of the created process</summary>
    public IntPtr hThread;

    /// <summary>Process ID of the created process</summary>
    public uint dwProcessId;

    /// <summary>Thread ID of the primary thread of the created process</summary>
    public uint dwThreadId;
  }
}
