using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace SoftwareUpdateLib.TrustVerification
{
    /// <summary>
    /// Data type helper class - constant values (not exposed directly for clarity) are required
    /// to be nested in order to properly mimic WinTypes
    /// </summary>
    /// <remarks>Actual type definitions for WinVerifyTrust can be found here: http://msdn.microsoft.com/en-us/library/bb531209.aspx</remarks>
    internal class WinVerifyTrustTypes
    {
        /// <summary>
        /// Special case IntPtr value of -1
        /// </summary>
        public static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        /// <summary>
        /// Action ID for use with the Win32 Verify APIs
        /// </summary>
        private static Guid winTrustActionGenericVerifyV2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
        /// <summary>
        /// Guid is a value type, so callers get a copy and cannot alter the shared action ID.
        /// </summary>
        public static Guid WinTrustActionGenericVerifyV2 { get { return winTrustActionGenericVerifyV2; } }

        /// <summary>
        /// Provides a fully marshalled WinVerifyTrustFileInfo struct with proper default values
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Encapsulated by trusted code")]
        public static WinVerifyTrustFileInfo CreateWinTrustFileInfo()
        {
            WinVerifyTrustFileInfo data = new WinVerifyTrustFileInfo();

            // The native API reads this size to tell which layout it was given, so it must be the
            // marshalled size rather than a managed one.
            data.StructSize = (UInt32)Marshal.SizeOf(typeof(WinVerifyTrustFileInfo));
            // Left empty here; the caller must point this at a marshalled path before
            // verification.
            data.FilePath = IntPtr.Zero;
            data.FileHandle = IntPtr.Zero;
            data.SubjectType = IntPtr.Zero;

            return data;
        }

        /// <summary>
        /// Provides a fully marshalled WinVerifyTrustData struct for verifying file integrity with proper default values
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Encapsulated by trusted code")]
        public static WinVerifyTrustData CreateWinTrustDataForFileVerification()
        {
            WinVerifyTrustData result = new WinVerifyTrustData();

            result.StructSize = (UInt32)Marshal.SizeOf(typeof(WinVerifyTrustData));

            // The UI choice should be NONE - since this will be run during an installation process
            // there can not be expectation of presenting UI 
            result.UserInterfaceChoice = WinVerifyTrustDataUiChoice.None;
            result.UnionChoice = WinVerifyTrustDataChoice.File;
            // With UnionChoice set to File, the caller must point this at a marshalled
            // WinVerifyTrustFileInfo before calling, or there is no subject to verify.
            result.UnionPointer = IntPtr.Zero;
            // Ignore keeps no verification state between calls, which is why StateData stays zero
            // and no separate close action is issued.
            result.StateAction = WinVerifyTrustDataStateAction.Ignore;
            result.UrlReference = null;
            result.StateData = IntPtr.Zero;
            result.UserInterfaceContext = WinVerifyTrustDataUiContext.Execute;
            result.ProviderFlags = WinVerifyTrustDataProviderFlags.SaferFlag;
            result.SubjInterfacePkg = IntPtr.Zero;
            result.PolicyCallbackData = IntPtr.Zero;
            // Revocation checks take place over the whole chain
            result.RevocationChecks = WinVerifyTrustDataRevocationChecks.WholeChain;

            return result;
        }
    }
}
