/*
 * Tests for the download, verification, cancelling and installer-start steps of SoftwareUpdate,
 * run against a local UpdateServer and the signed and unsigned installers from the shared
 * SigningFixture. Each test calls CheckUpdate first, which serves the installer under a manifest,
 * runs the update check and clears the recorded events. After that, the events list holds only
 * what the step under test reported. Statuses() turns that list into the sequence the assertions
 * compare, and Dispose stops the server and removes the download folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SoftwareUpdateLib.Tests
{
  /// <summary>Jobs 2 to 5: download and verify, the publisher's chain, cancelling, starting the installer.</summary>
  public class SignedUpdateTests : IClassFixture<SigningFixture>, IDisposable
  {
    /// <summary>
    /// Shared by every test in the class through IClassFixture, so the installers and certificates
    /// are built once; tests must copy its arrays before changing them.
    /// </summary>
    private readonly SigningFixture signing;
    private readonly UpdateServer server = new UpdateServer();
    /// <summary>
    /// A fresh folder per test instance, so the ready file of one test can never satisfy another
    /// test's assertions.
    /// </summary>
    private readonly string tempPath = Path.Combine(Path.GetTempPath(), "SignedUpdateTests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Filled by the StatusUpdate handler that CheckUpdate attaches, and emptied again once the
    /// update check has passed.
    /// </summary>
    private readonly List<UpdateStatusArgs> events = new List<UpdateStatusArgs>();

    public SignedUpdateTests(SigningFixture signing)
    {
      this.signing = signing;
    }

    /// <summary>
    /// The path where the tests expect the verified installer, named after the file in the manifest
    /// URL.
    /// </summary>
    private string ReadyFile
    {
      get { return Path.Combine(this.tempPath, "Setup.exe"); }
    }

    public void Dispose()
    {
      this.server.Dispose();
      if (Directory.Exists(this.tempPath))
      {
        Directory.Delete(this.tempPath, true);
      }
    }

    [Fact]
    public void DownloadAndVerifyUpdate_SignedUpdate_IsReadyForInstall()
    {
      SoftwareUpdate update = this.CheckUpdate(this.signing.SignedInstaller);

      Assert.True(update.DownloadAndVerifyUpdate());

      // Distinct collapses repeated statuses, such as one per progress report, so only the order
      // in which each status first appears is fixed.
      Assert.Equal(new[] { SoftwareUpdateStatus.DownloadingUpdate, SoftwareUpdateStatus.VerifyingUpdate, SoftwareUpdateStatus.UpdateReadyForInstall }, this.Statuses().Distinct().ToArray());
      Assert.Equal(100.0M, this.events.Max(e => e.DownloadCompletionPercentage));
      Assert.Equal(this.signing.SignedInstaller, File.ReadAllBytes(this.ReadyFile));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DownloadAndVerifyUpdate_UnsignedOrTamperedFile_IsDeleted(bool tampered)
    {
      // The unsigned case is used as is; the tampered case replaces it with a signed file that has
      // been altered.
      byte[] installer = this.signing.UnsignedInstaller;
      if (tampered)
      {
        // A clone is taken because the fixture's array is shared and other tests need the intact
        // signed bytes.
        installer = (byte[])this.signing.SignedInstaller.Clone();
        // Inverts all eight bits of a single byte, so the file still carries a signature but its
        // content no longer matches it.
        installer[0x210] ^= 0xFF;
      }

      SoftwareUpdate update = this.CheckUpdate(installer);

      Assert.False(update.DownloadAndVerifyUpdate());

      // Only the last three statuses are compared, because the download statuses before them can
      // vary in number.
      Assert.Equal(new[] { SoftwareUpdateStatus.VerifyingUpdate, SoftwareUpdateStatus.InvalidSignature, SoftwareUpdateStatus.DownloadError }, this.Statuses().Skip(this.Statuses().Length - 3).ToArray());
      Assert.False(File.Exists(this.ReadyFile));
    }

    [Fact]
    public void DownloadAndVerifyUpdate_MissingFile_ReportsDownloadError()
    {
      // With no file added, the manifest still names Setup.exe, so the server answers the download
      // with 404.
      SoftwareUpdate update = this.CheckUpdate(null);

      Assert.False(update.DownloadAndVerifyUpdate());

      Assert.Equal(SoftwareUpdateStatus.DownloadError, this.Statuses().Last());
      // A failed download must end before verification is ever reported.
      Assert.DoesNotContain(SoftwareUpdateStatus.VerifyingUpdate, this.Statuses());
      Assert.False(File.Exists(this.ReadyFile));
    }

    [Fact]
    public void DownloadAndVerifyUpdate_SignaturesNotRequired_TakesUnsignedFile()
    {
      SoftwareUpdate update = this.CheckUpdate(this.signing.UnsignedInstaller);
      update.RequireDigitallySignedBinaries = false;

      Assert.True(update.DownloadAndVerifyUpdate());

      Assert.Equal(SoftwareUpdateStatus.UpdateReadyForInstall, this.Statuses().Last());
    }

    [Fact]
    public void DownloadAndVerifyUpdate_RequiredChainHoldsTheSignersCA_IsReadyForInstall()
    {
      SoftwareUpdate update = this.CheckUpdate(this.signing.SignedInstaller);
      update.RequiredChainTrustCertificateData.Add(this.signing.CertificateAuthority);

      Assert.True(update.DownloadAndVerifyUpdate());

      Assert.Equal(SoftwareUpdateStatus.UpdateReadyForInstall, this.Statuses().Last());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DownloadAndVerifyUpdate_RequiredChainNotMet_ReportsInvalidSignature(bool trustedCertificate)
    {
      SoftwareUpdate update = this.CheckUpdate(this.signing.SignedInstaller);
      // The true case adds the second CA, which is trusted in the store but did not issue the
      // signer; the false case adds three bytes that form no certificate.
      update.RequiredChainTrustCertificateData.Add(trustedCertificate ? this.signing.OtherCertificateAuthority : new byte[] { 1, 2, 3 });

      Assert.False(update.DownloadAndVerifyUpdate());

      Assert.Contains(SoftwareUpdateStatus.InvalidSignature, this.Statuses());
      Assert.False(File.Exists(this.ReadyFile));
    }

    [Fact]
    public async Task CancelDownload_DuringDownload_StopsIt()
    {
      // Setting this before the check means the Setup.exe request streams 10 MB slowly, even
      // though CheckUpdate adds no content for it.
      this.server.SlowFile = "Setup.exe";
      SoftwareUpdate update = this.CheckUpdate(null);
      ManualResetEventSlim downloading = new ManualResetEventSlim();
      // The handler runs on the download task's thread, so a ManualResetEventSlim hands the first
      // progress report above zero back to the test thread.
      update.StatusUpdate += (sender, e) =>
      {
        if (e.DownloadCompletionPercentage > 0)
        {
          downloading.Set();
        }
      };

      Task<bool> download = Task.Run(() => update.DownloadAndVerifyUpdate());
      // Cancelling only after progress has been seen makes sure the cancel hits a transfer that is
      // running, not one that has not started.
      Assert.True(downloading.Wait(TimeSpan.FromSeconds(30)));
      update.CancelDownload();

      // Task.WhenAny against a 30 second delay turns a download that ignores the cancel into a
      // failed assertion instead of a hang.
      Assert.Same(download, await Task.WhenAny(download, Task.Delay(TimeSpan.FromSeconds(30))));
      Assert.False(await download);
    }

    [Fact]
    public void InvokeInstaller_ReadyUpdate_StartsTheInstaller()
    {
      SoftwareUpdate update = this.CheckUpdate(this.signing.SignedInstaller);
      Assert.True(update.DownloadAndVerifyUpdate());
      // Clearing here leaves only the events raised by InvokeInstaller, which the test expects to
      // re-verify before starting the process.
      this.events.Clear();

      Process installer;
      Assert.True(update.InvokeInstaller(out installer));

      Assert.Equal(new[] { SoftwareUpdateStatus.VerifyingUpdate, SoftwareUpdateStatus.StartingUpdateProcess }, this.Statuses());
      string installed = Path.Combine(this.tempPath, "installed.txt");
      // Polls up to 300 times at 100 ms, about 30 seconds, for the file that the installer writes
      // beside itself in the download folder.
      for (int i = 0; i < 300 && !File.Exists(installed); i++)
      {
        Thread.Sleep(100);
      }

      Assert.True(File.Exists(installed));
    }

    [Fact]
    public void InvokeInstaller_NothingReady_ReturnsFalse()
    {
      SoftwareUpdate update = this.CheckUpdate(this.signing.SignedInstaller);

      Process installer;
      // Before any download there is no ready file, so the call must fail.
      Assert.False(update.InvokeInstaller(out installer));

      Assert.True(update.DownloadAndVerifyUpdate());
      // Deleting the verified file checks that InvokeInstaller looks at the disk and does not
      // trust the earlier result.
      File.Delete(this.ReadyFile);

      Assert.False(update.InvokeInstaller(out installer));
      Assert.Equal(SoftwareUpdateStatus.Error, this.Statuses().Last());
    }

    [Fact]
    public void InvokeInstaller_FileThatIsNoProgram_ReportsError()
    {
      // Plain ASCII text passes the download when signatures are off, but it cannot be started as
      // a program.
      SoftwareUpdate update = this.CheckUpdate(Encoding.ASCII.GetBytes("no program"));
      update.RequireDigitallySignedBinaries = false;
      Assert.True(update.DownloadAndVerifyUpdate());

      Process installer;
      Assert.False(update.InvokeInstaller(out installer));

      Assert.Equal(SoftwareUpdateStatus.Error, this.Statuses().Last());
    }

    /// <summary>Serves the installer (none: 404) under a manifest, and checks for it.</summary>
    private SoftwareUpdate CheckUpdate(byte[] installer)
    {
      if (installer != null)
      {
        this.server.Add("Setup.exe", installer);
      }

      // The package's version is newer than the installed version below, and its x64 platform
      // matches the platform passed to the constructor, so the check is expected to find an
      // update.
      this.server.AddManifest(UpdateServer.Package("Brava App", "2.1.0.0", "en", this.server.Url("Setup.exe")));
      SoftwareUpdate update = new SoftwareUpdate(this.tempPath, this.server.Url("manifest.xml"), "Brava App", new Version(2, 0), new CultureInfo("en-US"), "x64");
      update.StatusUpdate += (sender, e) => this.events.Add(e);
      Assert.True(update.RunUpdateCheck());
      this.events.Clear();
      return update;
    }

    private SoftwareUpdateStatus[] Statuses()
    {
      return this.events.Select(e => e.Status).ToArray();
    }
  }
}
