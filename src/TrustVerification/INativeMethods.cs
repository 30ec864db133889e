namespace SoftwareUpdateLib.TrustVerification
{
  using System;

  /// <summary>Interface for abstracting the Win32 trust verification functionality in .Net.</summary>
  internal interface INativeMethods
  {
    /// <summary>Calls into Win32 to verify trust on a given file</summary>
    /// <param name="hwnd">the console window handle. Set to not supplied (-1 aka INVALID_HANDLE_VALUE) or zero since our process is windowless.</param>
    /// <param name="actionId">the GUID representing the action we want to verify. This can only be set to WINTRUST_ACTION_GENERIC_VERIFY_V2.</param>
    /// <param name="data">the winverify data needed.</param>
    /// <returns>a winverify trust status indicating success or failure.</returns>
    WinVerifyTrustReturn CallWinVerifyTrust(IntPtr hwnd, Guid actionId, WinVerifyTrustData data);
  }
}
