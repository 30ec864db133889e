using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace SoftwareUpdateLib.TrustVerification
{
    /// <summary>
    /// This class provides explicit verification for downloaded software that, in addition to being properly signed (reporting success with WinVerifyTrust) also
    /// provides verification that a provided certificate was explicitly used in signing the software - and as such the supplier is absolutley provable.
    /// This information is also embedded into the final application manifest, however when first downloading the manifest, it cannot be verified
    /// against a proper trust store since no such store exists.
    /// </summary>
    internal class SoftwareTrustVerification
    {
        /// <summary>
        /// Holds only certificates that passed Verify when constructed. An empty list means no
        /// chain is required, and VerifyFileTrustChain then accepts any file.
        /// </summary>
        private readonly List<X509Certificate2> trustedCertificates = new List<X509Certificate2>();
        private readonly INativeMethods nativeMethods = new NativeMethods();

        /// <summary>
        /// Instantiate a class to perform verification of Software trust - takes a collection of data arrays representing
        /// bare certificates (without private keys) which are required to be the signing certificate required to validate provided upgrade/downloaded software
        /// </summary>
        /// <exception cref="ArgumentException">Thrown if any certificate data is null or invalid, or if trustedCertificatesData is a non-empty list but no certificates within can be validated.</exception>
        public SoftwareTrustVerification(IEnumerable<byte[]> trustedCertificatesData)
        {
            // A null collection is treated like an empty one: nothing is stored and no exception
            // is thrown.
            if (trustedCertificatesData != null)
            {
                // The count is taken before the loop so that an empty input can be told apart from
                // one where every certificate failed. This enumerates the sequence twice, once
                // here and once in the foreach.
                int certificateCount = trustedCertificatesData.Count();
                foreach (byte[] certData in trustedCertificatesData)
                {
                    // Ensure the data is valid
                    if (certData == null) throw new ArgumentException("Certificate data must be non-null", "trustedCertificatesData");

                    // Read the actual certificate - the data must represent a valid certificate
                    X509Certificate2 certificate = null;
                    try
                    {
                        // Bad bytes make this constructor throw. The exception is rewrapped so
                        // callers see ArgumentException for both null and unreadable data.
                        certificate = new X509Certificate2(certData);
                    }
                    catch (Exception ex)
                    {
                        throw new ArgumentException("Provided certificate data must represent valid certificates", "trustedCertificatesData", ex);
                    }
                    // Verify that the certificate was validated - if not, it is a bogus certificate
                    if (!certificate.Verify())
                    {
                        // A certificate that fails Verify is dropped with a trace rather than
                        // thrown. One bad certificate among good ones therefore does not fail
                        // construction.
                        Trace.WriteLine(string.Format("Could not verify trusted cert {0} - It can not be considered as trusted", certificate.FriendlyName));
                    }
                    else
                    {
                        this.trustedCertificates.Add(certificate);
                    }
                }

                // If no certificates could be validated - throw an exception
                if (this.trustedCertificates.Count == 0 && certificateCount > 0)
                {
                    // This throws only when input was supplied and all of it was dropped. Three
                    // supplied and none verified throws; none supplied does not.
                    throw new ArgumentException("All provided certificate data failed certificate verification", "trustedCertificatesData");
                }
            }
        }

        /// <summary>
        /// Takes the provided open FileStream and verifies that the certificate chain of the file's signature
        /// contains one of the trusted certificates - if no trusted certificates were supplied, verification succeeds
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if fileStream is null</exception>
        /// <returns>true if a trusted certificate is found in the signature's certificate chain (or no trusted certificates are configured), false otherwise</returns>
        public bool VerifyFileTrustChain(FileStream fileStream)
        {
            if (fileStream == null) throw new ArgumentNullException("fileStream");

            // With no required certificates, this returns true without reading the file. Signature
            // validity is checked separately by VerifyFileSignature.
            if (trustedCertificates.Count == 0)
            {
                return true;
            }

            try
            {
                // Only the stream's Name is used. The file is read again by path, not through this
                // stream's position or buffer.
                bool verificationSuccess = VerifyCertificateChain(fileStream.Name);
                if (!verificationSuccess)
                {
                    Trace.WriteLine(string.Format("Signature verified, but required trust chain could not be verified on file {0}", fileStream.Name));
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is reported as a failed verification rather than propagated.
                Trace.WriteLine(string.Format("Exception caught while attempting to verify file {0} - assuming verification failure", fileStream.Name));
                Trace.WriteLine(ex.ToString());
                return false;
            }
        }


        /// <summary>
        /// Takes the provided open FileStream and verifies whether or not the file offered is signed
        /// by a valid signature (does not rely on any external embedded trust) - simple cyrpto-none validation
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if fileStream is null</exception>
        /// <returns>true if file contains a valid signature (cryptographically valid signature - but not as useful without explicit trust choices), false otherwise (not signed or verification failed)</returns>
        public bool VerifyFileSignature(FileStream fileStream)
        {
            if (fileStream == null) throw new ArgumentNullException("fileStream");

            try
            {
                // Only the stream's Name is used; WinVerifyTrust opens the file by path.
                bool verificationSuccess = VerifyDigitalSignature(fileStream.Name);
                if (!verificationSuccess)
                {
                    Trace.WriteLine(string.Format("Signature verification failed on file {0}", fileStream.Name));
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception becomes false, so an unreadable file counts as unsigned.
                Trace.WriteLine(string.Format("Exception caught while attempting to verify file {0} - assuming verification failure", fileStream.Name));
                Trace.WriteLine(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Verifies the certificate chain of an X509 certificate for the given filePath against the supplied
        /// certificate data - repeats verification of individual certificates to ensure they have not expired since construction
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Encapsulated by trusted code")]
        private bool VerifyCertificateChain(String filePath)
        {
            try
            {
                // Check the enabled state of providers
                var validTrustedCerts = trustedCertificates.Where(v => v.Verify());
                // Where is lazy, so Verify runs again on every enumeration: once for Count and
                // again for each Contains below. Re-verifying here rejects certificates that have
                // stopped verifying since construction.
                if (validTrustedCerts.Count() == 0)
                {
                    Trace.WriteLine("There are no verifiable trusted certificates available - assuming verification failure");
                    return false;
                }

                // Use an X509Certificate2 object for convenience to us - it will allow for easy chain building
                // Assumes the file has already been signed with a certificate
                X509Certificate2 signatureCertificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                // The signer's own certificate must verify before the chain is searched. An
                // unsigned file makes CreateFromSignedFile throw, and the catch below turns that
                // into false.
                if (!signatureCertificate.Verify())
                {
                    Trace.WriteLine(string.Format("File certificate could not be verified on {0} - assuming verification failure", filePath));
                    return false;
                }

                // Build a chain with the given signature
                X509Chain chain = new X509Chain();
                // The chain runs from the signer's certificate upward, so a match may be the
                // signer itself, an intermediate or the root.
                chain.Build(signatureCertificate);

                // Check the chain for a match 
                bool chainVerified = false;
                foreach (X509ChainElement certInChain in chain.ChainElements)
                {
                    // Contains uses X509Certificate equality, which compares issuer and serial
                    // number rather than object identity.
                    if (validTrustedCerts.Contains(certInChain.Certificate))
                    {
                        Trace.WriteLine(string.Format("Trusted certificate '{0}' found in certificate chain", certInChain.Certificate.ToString()));
                        chainVerified = true;
                        break;
                    }
                }
                // False when no element of the chain is one of the trusted certificates.
                return chainVerified;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Exception caught while attempting to verify certificate chain information for file {0} - assuming verification failure", filePath));
                Trace.WriteLine(ex.ToString());
                return false;
            }

        }

        /// <summary>
        /// Provides verification for the digital certificate of the provided file - does not perform any additional chain validation
        /// </summary>
        /// <returns>true if the digital signature chains back to a valid system certificate, false otherwise (un-signed or verification failure)</returns>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Encapsulated by trusted code")]
        private bool VerifyDigitalSignature(string filePath)
        {
            // Both pointers start at zero so the finally block frees only what was actually
            // allocated, even if an allocation throws.
            IntPtr unmanagedFilePath = IntPtr.Zero;
            IntPtr wvtInfoPtr = IntPtr.Zero;
            bool verifyResult;
            try
            {
                WinVerifyTrustData wvtData = WinVerifyTrustTypes.CreateWinTrustDataForFileVerification();
                WinVerifyTrustFileInfo wvtInfo = WinVerifyTrustTypes.CreateWinTrustFileInfo();

                // Convert the file path into an unmanaged string
                unmanagedFilePath = Marshal.StringToCoTaskMemAuto(filePath);
                // The unmanaged path must stay allocated until the native call returns, which is
                // why it is freed only in finally.
                wvtInfo.FilePath = unmanagedFilePath;

                // Copy the file info to a pointer - this will allow for easy
                // assignment when making the call
                wvtInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinVerifyTrustFileInfo)));
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(wvtInfo, wvtInfoPtr, false);

                // Assign the structure to the union - the icky unsafe code that
                // would let us do this much more directly in C++ cannot be done here
                // so using pointers this way is required
                wvtData.UnionPointer = wvtInfoPtr;

                // Only Success counts; every other return code, including one for an untrusted
                // root, yields false.
                WinVerifyTrustReturn result = nativeMethods.CallWinVerifyTrust(WinVerifyTrustTypes.InvalidHandleValue, WinVerifyTrustTypes.WinTrustActionGenericVerifyV2, wvtData);
                verifyResult = (result == WinVerifyTrustReturn.Success);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Exception caught verifying file integrity: {0}", ex.ToString()));
                verifyResult = false;
            }
            finally
            {
                // Free up the pointers, they are no longer needed
                if (wvtInfoPtr != IntPtr.Zero)
                {
                    // The file info block holds only a copy of the path pointer, so each
                    // allocation is freed exactly once.
                    Marshal.FreeCoTaskMem(wvtInfoPtr);
                }
                if (unmanagedFilePath != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(unmanagedFilePath);
                }
            }
            return verifyResult;
        }
    }
}
