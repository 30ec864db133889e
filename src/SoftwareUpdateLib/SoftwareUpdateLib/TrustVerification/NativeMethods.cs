using System;
using System.Runtime.InteropServices;

namespace SoftwareUpdateLib.TrustVerification
{
    /// <summary>
    /// Wrapper for native methods - the low level routine must be
    /// synchronized around calls to WinVerifyTrust
    /// </summary>
    /// <remarks>Note that the WinVerifyTrust coordinates a global state internally, and so will not be safe to call in parallel
    /// for coordinating signature verification and trust chain building
    /// </remarks>
    internal class NativeMethods : INativeMethods
    {
        /// <summary>
        /// Lowest level native invocation for trust verification
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        static extern WinVerifyTrustReturn WinVerifyTrust([In] IntPtr hwnd, [In, MarshalAs(UnmanagedType.LPStruct)] Guid pgActionId, [In] IntPtr pWVTData);

        /// <summary>
        /// Invokes native trust verification routines, ensuring that it is called in a manner that
        /// does not produce race conditions within the native code
        /// </summary>
        public WinVerifyTrustReturn CallWinVerifyTrust(IntPtr hwnd, Guid actionId, WinVerifyTrustData data)
        {
            // Only assigned once WinVerifyTrust returns; any exception before then leaves through
            // the finally block, so the return below never sees it unset.
            WinVerifyTrustReturn result;
            // Starts at Zero so the finally block frees memory only when the allocation succeeded.
            IntPtr wvtDataPtr = IntPtr.Zero;

            try
            {

                // Relocate the data to a persistent data for marshalling through pointers
                wvtDataPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinVerifyTrustData)));
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure whose fields would need releasing.
                Marshal.StructureToPtr(data, wvtDataPtr, false);

                // Synchronize access to the native code, place in a lock
                lock (synchObject)
                {
                    // Call the native method
                    result = NativeMethods.WinVerifyTrust(hwnd, actionId, wvtDataPtr);
                }

            }
            finally
            {
                // Release the pointer-based data
                if (wvtDataPtr != IntPtr.Zero)
                {
                    // Runs on every path, including when StructureToPtr or WinVerifyTrust throws,
                    // so the unmanaged copy never outlives this call.
                    Marshal.FreeCoTaskMem(wvtDataPtr);
                }
            }
            return result;
        }

        /// <summary>
        /// Synchronization object - internal locking for WinVerifyTrust
        /// </summary>
        private static object synchObject = new object();
    }
}
