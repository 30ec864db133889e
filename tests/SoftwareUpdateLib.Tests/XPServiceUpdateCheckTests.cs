/*
 * Tests the update check of the separate BravaRex.SoftwareUpdate class, under the alias XPService,
 * against the same local UpdateServer used by the other test classes. Its constructor takes no
 * download folder. CreateUpdate records only each event's status, and each test compares the
 * chosen version or the status sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xunit;
using XPService = BravaRex.SoftwareUpdate;

namespace SoftwareUpdateLib.Tests
{
  /// <summary>Job 6: XPService's update check.</summary>
  public class XPServiceUpdateCheckTests : IDisposable
  {
    private readonly UpdateServer server = new UpdateServer();
    private readonly List<XPService.SoftwareUpdateStatus> statuses = new List<XPService.SoftwareUpdateStatus>();

    public void Dispose()
    {
      this.server.Dispose();
    }

    [Fact]
    public void RunUpdateCheck_NewerPackage_ReportsUpdateAvailable()
    {
      this.server.AddManifest(UpdateServer.Package("XPService", "1.0.0.0", "en", this.server.Url("Old.exe")), UpdateServer.Package("XPService", "5.2.0.0", "en", this.server.Url("Setup.exe")));
      XPService.SoftwareUpdate update = this.CreateUpdate();

      Assert.True(update.RunUpdateCheck());

      Assert.Equal(new Version(5, 2, 0, 0), update.UpdateVersion);
      Assert.Equal(new[] { XPService.SoftwareUpdateStatus.CheckingForUpdates, XPService.SoftwareUpdateStatus.UpdateAvailable }, this.statuses.ToArray());
    }

    [Fact]
    public void RunUpdateCheck_SkipsAPackageForAnotherPlatform()
    {
      string x86 = UpdateServer.Package("XPService", "6.0.0.0", "en", this.server.Url("Setup.exe")).Replace("Platform=\"x64\"", "Platform=\"x86\"");
      this.server.AddManifest(x86, UpdateServer.Package("XPService", "5.2.0.0", "en", this.server.Url("Setup.exe")));
      XPService.SoftwareUpdate update = this.CreateUpdate();

      Assert.True(update.RunUpdateCheck());

      Assert.Equal(new Version(5, 2, 0, 0), update.UpdateVersion);
    }

    [Fact]
    public void RunUpdateCheck_UnreachableManifest_ReportsManifestError()
    {
      // No manifest is added, so the request gets a 404.
      XPService.SoftwareUpdate update = this.CreateUpdate();

      Assert.False(update.RunUpdateCheck());

      Assert.Equal(new[] { XPService.SoftwareUpdateStatus.CheckingForUpdates, XPService.SoftwareUpdateStatus.ManifestError }, this.statuses.ToArray());
    }

    private XPService.SoftwareUpdate CreateUpdate()
    {
      // InvariantCulture is used here while the packages offer only en, and the tests still expect
      // an update to be found.
      XPService.SoftwareUpdate update = new XPService.SoftwareUpdate(this.server.Url("manifest.xml"), "XPService", new Version(5, 1), CultureInfo.InvariantCulture, "x64");
      update.StatusUpdate += (sender, e) => this.statuses.Add(e.Status);
      return update;
    }
  }
}
