/*
 * Builds the signing material the signed update tests share: two self-signed CAs made with
 * openssl, and a code-signing certificate issued by the first. It also compiles a small installer
 * with CSharpCodeProvider and signs a copy of it with osslsigncode. External tools run in the
 * fixture's own folder through Run, and any non-zero exit stops the fixture with that tool's
 * output. The constructor's order matters: XDG_CONFIG_HOME is set before any certificate is
 * touched, the signer needs ca.pem and ca.key, and the trust stores are filled only once both CAs
 * exist.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.CSharp;

namespace SoftwareUpdateLib.Tests
{
  /// <summary>
  /// A CA, a second CA and a code-signing certificate issued by the first, made with openssl; an installer built
  /// with Mono's C# compiler that leaves installed.txt beside itself, unsigned and signed with osslsigncode. Both
  /// CAs are trusted in a private Mono trust store, and SSL_CERT_FILE names the first for the wintrust stand-in.
  /// </summary>
  public sealed class SigningFixture : IDisposable
  {
    /// <summary>
    /// Writes installed.txt into the folder of its own assembly, which is how the tests see from
    /// outside that the installer really ran.
    /// </summary>
    private const string InstallerSource = "class Setup { static void Main() { string folder = System.IO.Path.GetDirectoryName(typeof(Setup).Assembly.Location); System.IO.File.WriteAllText(System.IO.Path.Combine(folder, \"installed.txt\"), \"installed\"); } }";

    /// <summary>
    /// A unique folder per fixture; every relative file name passed to openssl and osslsigncode
    /// resolves in it, because Run uses it as the working directory.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "SigningFixture", Guid.NewGuid().ToString("N"));

    public SigningFixture()
    {
      Directory.CreateDirectory(this.folder);

      // before anything touches a certificate: Mono's trust stores live under it
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(this.folder, "config"));

      this.MakeCertificateAuthority("ca");
      this.MakeCertificateAuthority("other-ca");
      // The signer's key and request; the next two lines give it the codeSigning extended key
      // usage and have the first CA sign it.
      this.Run("openssl", "req -newkey rsa:2048 -nodes -keyout signer.key -out signer.csr -subj /CN=Test-Signer");
      File.WriteAllText(Path.Combine(this.folder, "signer.ext"), "extendedKeyUsage=codeSigning\n");
      this.Run("openssl", "x509 -req -in signer.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -extfile signer.ext -out signer.pem");

      using (CSharpCodeProvider compiler = new CSharpCodeProvider())
      {
        CompilerResults results = compiler.CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(this.folder, "unsigned.exe") }, InstallerSource);
        // This is the class's own Assert, not xUnit's, because the file does not import Xunit.
        Assert(!results.Errors.HasErrors, "the installer does not compile");
      }

      // The -ac option adds the CA certificate to the signature, so the signed file carries the
      // chain up to the first CA.
      this.Run("osslsigncode", "sign -certs signer.pem -key signer.key -ac ca.pem -in unsigned.exe -out signed.exe");
      this.UnsignedInstaller = File.ReadAllBytes(Path.Combine(this.folder, "unsigned.exe"));
      this.SignedInstaller = File.ReadAllBytes(Path.Combine(this.folder, "signed.exe"));
      // RawData yields the DER bytes, the form the tests add to RequiredChainTrustCertificateData.
      this.CertificateAuthority = new X509Certificate2(Path.Combine(this.folder, "ca.pem")).RawData;
      this.OtherCertificateAuthority = new X509Certificate2(Path.Combine(this.folder, "other-ca.pem")).RawData;

      // Both CAs are joined into one PEM file so that a single cert-sync call imports them into
      // the user's Mono trust store under XDG_CONFIG_HOME.
      File.WriteAllText(Path.Combine(this.folder, "trusted.pem"), File.ReadAllText(Path.Combine(this.folder, "ca.pem")) + File.ReadAllText(Path.Combine(this.folder, "other-ca.pem")));
      this.Run("cert-sync", "--user trusted.pem");
      // Only the first CA is also added to the current user's Root store, so only the certificate
      // that issued the signer is trusted there.
      using (X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
      {
        root.Open(OpenFlags.ReadWrite);
        root.Add(new X509Certificate2(this.CertificateAuthority));
      }

      // Set last, once ca.pem exists, so that it names the first CA's PEM file.
      Environment.SetEnvironmentVariable("SSL_CERT_FILE", Path.Combine(this.folder, "ca.pem"));
    }

    public byte[] UnsignedInstaller { get; private set; }

    public byte[] SignedInstaller { get; private set; }

    public byte[] CertificateAuthority { get; private set; }

    public byte[] OtherCertificateAuthority { get; private set; }

    public void Dispose()
    {
      Directory.Delete(this.folder, true);
    }

    private static void Assert(bool condition, string message)
    {
      if (!condition)
      {
        throw new InvalidOperationException(message);
      }
    }

    private void MakeCertificateAuthority(string name)
    {
      this.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=Test-" + name + " -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign -keyout " + name + ".key -out " + name + ".pem");
    }

    /// <summary>
    /// Collects stdout and stderr so that a failing tool's own message ends up in the exception.
    /// </summary>
    private void Run(string program, string arguments)
    {
      ProcessStartInfo start = new ProcessStartInfo(program, arguments) { WorkingDirectory = this.folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
      using (Process process = Process.Start(start))
      {
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert(process.ExitCode == 0, program + " " + arguments + " failed: " + output);
      }
    }
  }
}
