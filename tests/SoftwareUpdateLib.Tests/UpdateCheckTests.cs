/*
 * Tests for SoftwareUpdate.RunUpdateCheck and its constructor against manifests that the local
 * UpdateServer serves. Each test builds a manifest from UpdateServer.Package strings, sometimes
 * edited with Replace, and creates the client through CreateUpdate. CreateUpdate subscribes every
 * status to the events list. The tests then check the reported version, the status sequence, and
 * in one case the file that a later download leaves in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SoftwareUpdateLib.Tests
{
  /// <summary>Job 1: check for an update.</summary>
  public class UpdateCheckTests : IDisposable
  {
    private readonly UpdateServer server = new UpdateServer();
    private readonly string tempPath = Path.Combine(Path.GetTempPath(), "UpdateCheckTests", Guid.NewGuid().ToString("N"));
    private readonly List<UpdateStatusArgs> events = new List<UpdateStatusArgs>();

    public void Dispose()
    {
      this.server.Dispose();
      if (Directory.Exists(this.tempPath))
      {
        Directory.Delete(this.tempPath, true);
      }
    }

    [Fact]
    public void RunUpdateCheck_NewerPackage_ReportsUpdateAvailable()
    {
      this.server.AddManifest(UpdateServer.Package("Brava App", "2.1.0.0", "en", this.server.Url("Setup.exe")));
      SoftwareUpdate update = this.CreateUpdate("Brava App", "2.0.0.0", "en-US");

      Assert.True(update.RunUpdateCheck());

      Assert.Equal(new Version(2, 1, 0, 0), update.UpdateVersion);
      Assert.Equal(new[] { SoftwareUpdateStatus.CheckingForUpdates, SoftwareUpdateStatus.UpdateAvailable }, this.Statuses());
      Assert.Equal(new Version(2, 1, 0, 0), this.events[1].UpdateVersion);
      // The date that UpdateServer.Package writes into every package must reach the
      // UpdateAvailable event.
      Assert.Equal(new DateTime(2026, 11, 30), this.events[1].UpdateDate);
    }

    /// <summary>
    /// The cases fix the language choice: de-DE with en and de offered gets the de file, de-DE with
    /// only en falls back to en, and fr-FR with only de gets no update at all.
    /// </summary>
    [Theory]
    [InlineData("de-DE", "en de", "Setup-de.exe")]
    [InlineData("de-DE", "en", "Setup-en.exe")]
    [InlineData("de-DE", "en DE", "Setup-DE.exe")]
    [InlineData("fr-FR", "de", null)]
    public void RunUpdateCheck_TakesTheClosestLanguage(string language, string offered, string downloaded)
    {
      List<string> downloads = new List<string>();
      // Builds the alternating language, URL list that Package expects; for "en de" it yields en,
      // the Setup-en.exe URL, de, the Setup-de.exe URL.
      foreach (string offer in offered.Split(' '))
      {
        downloads.Add(offer);
        downloads.Add(this.server.Add("Setup-" + offer + ".exe", Encoding.ASCII.GetBytes("setup " + offer)));
      }

      this.server.AddManifest(UpdateServer.Package("Brava App", "2.1.0.0", downloads.ToArray()));
      SoftwareUpdate update = this.CreateUpdate("Brava App", "2.0.0.0", language);
      // The served files are plain text, so signature checking is turned off to let the download
      // succeed.
      update.RequireDigitallySignedBinaries = false;

      Assert.Equal(downloaded != null, update.RunUpdateCheck());
      if (downloaded == null)
      {
        Assert.Equal(SoftwareUpdateStatus.NoUpdateAvailable, this.Statuses().Last());
        return;
      }

      Assert.True(update.DownloadAndVerifyUpdate());
      // Exactly one file must end up in the temp folder, and its name shows which language's URL
      // was downloaded.
      Assert.Equal(new[] { downloaded }, Directory.GetFiles(this.tempPath).Select(Path.GetFileName));
    }

    [Fact]
    public void RunUpdateCheck_ManifestSymbolsMatchTheirAsciiForms()
    {
      this.server.AddManifest(UpdateServer.Package("Brava\u00A9 App\u00AE Pro\u2122", "2.1.0.0", "en", this.server.Url("Setup.exe")));

      Assert.True(this.CreateUpdate("Brava(C) App(R) Pro(TM)", "2.0.0.0", "en").RunUpdateCheck());
    }

    /// <summary>
    /// The first case offers only the installed version, so nothing is newer; the second offers a
    /// newer version of a different product.
    /// </summary>
    [Theory]
    [InlineData("Brava App", "2.0.0.0")]
    [InlineData("Other App", "3.0.0.0")]
    public void RunUpdateCheck_NoNewerPackageForTheProduct_ReportsNoUpdate(string productName, string version)
    {
      this.server.AddManifest(UpdateServer.Package(productName, version, "en", this.server.Url("Setup.exe")));
      SoftwareUpdate update = this.CreateUpdate("Brava App", "2.0.0.0", "en");

      Assert.False(update.RunUpdateCheck());

      Assert.Equal(new[] { SoftwareUpdateStatus.CheckingForUpdates, SoftwareUpdateStatus.NoUpdateAvailable }, this.Statuses());
      Assert.Null(update.UpdateVersion);
    }

    [Fact]
    public void RunUpdateCheck_UnreachableManifest_ReportsManifestError()
    {
      // No manifest is added, so the manifest URL gets a 404.
      SoftwareUpdate update = this.CreateUpdate("Brava App", "2.0.0.0", "en");

      Assert.False(update.RunUpdateCheck());

      Assert.Equal(new[] { SoftwareUpdateStatus.CheckingForUpdates, SoftwareUpdateStatus.ManifestError }, this.Statuses());
    }

    [Fact]
    public void RunUpdateCheck_ManifestThatIsNoXml_PassesNoPackageOn()
    {
      string package = UpdateServer.Package("Brava App", "2.1.0.0", "en", this.server.Url("Setup.exe"));
      // The manifest ends in an open UpgradePackage tag, so the XML is malformed even though a
      // complete, newer package comes before the break.
      this.server.Add("manifest.xml", Encoding.UTF8.GetBytes("<Manifest>" + package + "<UpgradePackage"));
      SoftwareUpdate update = this.CreateUpdate("Brava App", "2.0.0.0", "en");

      Assert.False(update.RunUpdateCheck());

      // The test expects NoUpdateAvailable here, not ManifestError.
      Assert.Equal(new[] { SoftwareUpdateStatus.CheckingForUpdates, SoftwareUpdateStatus.NoUpdateAvailable }, this.Statuses());
    }

    [Fact]
    public void RunUpdateCheck_SkipsAPackageWithAMissingAttribute()
    {
      string broken = UpdateServer.Package("Brava App", "3.0.0.0", "en", this.server.Url("Setup.exe")).Replace(" Date=\"2026-11-30\"", string.Empty);
      this.server.AddManifest(broken, UpdateServer.Package("Brava App", "2.1.0.0", "en", this.server.Url("Setup.exe")));
      SoftwareUpdate update = this.CreateUpdate("Brava App", "2.0.0.0", "en");

      Assert.True(update.RunUpdateCheck());

      Assert.Equal(new Version(2, 1, 0, 0), update.UpdateVersion);
    }

    [Fact]
    public void RunUpdateCheck_SkipsAPackageForAnotherPlatform()
    {
      string x86 = UpdateServer.Package("Brava App", "3.0.0.0", "en", this.server.Url("Setup.exe")).Replace("Platform=\"x64\"", "Platform=\"x86\"");
      this.server.AddManifest(x86, UpdateServer.Package("Brava App", "2.1.0.0", "en", this.server.Url("Setup.exe")));
      SoftwareUpdate update = this.CreateUpdate("Brava App", "2.0.0.0", "en");

      Assert.True(update.RunUpdateCheck());

      Assert.Equal(new Version(2, 1, 0, 0), update.UpdateVersion);
    }

    [Fact]
    public void Constructor_RefusesMissingArguments()
    {
      Version version = new Version(1, 0);
      CultureInfo en = new CultureInfo("en");
      // Each call leaves out one argument; Assert.Throws checks the exact type, so the null
      // version must raise ArgumentNullException and each empty string must raise
      // ArgumentException.
      Assert.Throws<ArgumentException>(() => new SoftwareUpdate(this.tempPath, string.Empty, "Brava App", version, en, "x64"));
      Assert.Throws<ArgumentException>(() => new SoftwareUpdate(this.tempPath, this.server.Url("manifest.xml"), string.Empty, version, en, "x64"));
      Assert.Throws<ArgumentException>(() => new SoftwareUpdate(string.Empty, this.server.Url("manifest.xml"), "Brava App", version, en, "x64"));
      Assert.Throws<ArgumentNullException>(() => new SoftwareUpdate(this.tempPath, this.server.Url("manifest.xml"), "Brava App", null, en, "x64"));
      Assert.Throws<ArgumentException>(() => new SoftwareUpdate(this.tempPath, this.server.Url("manifest.xml"), "Brava App", version, en, string.Empty));
    }

    private SoftwareUpdate CreateUpdate(string productName, string version, string language)
    {
      // The x64 platform matches the Platform that UpdateServer.Package writes.
      SoftwareUpdate update = new SoftwareUpdate(this.tempPath, this.server.Url("manifest.xml"), productName, new Version(version), new CultureInfo(language), "x64");
      update.StatusUpdate += (sender, e) => this.events.Add(e);
      return update;
    }

    private SoftwareUpdateStatus[] Statuses()
    {
      return this.events.Select(e => e.Status).ToArray();
    }
  }
}
