/*
 * Runs two update clients against the same command-line arguments. The XPService client only
 * performs a check, and its result and status events are printed. The SoftwareUpdateLib client
 * then goes through check, download-and-verify and installer start, returning 1 at the first step
 * that reports false.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using SoftwareUpdateLib;
using XPService = BravaRex.SoftwareUpdate;

namespace UpdateExample
{
  /// <summary>Checks for, downloads and starts an update as an application does.</summary>
  public static class Program
  {
    /// <summary>Usage: UpdateExample MANIFEST_URL PRODUCT_NAME CURRENT_VERSION LANGUAGE PLATFORM</summary>
    /// <param name="args">the command line arguments.</param>
    /// <returns>0 when the installer was started, else 1.</returns>
    public static int Main(string[] args)
    {
      // Any argument count other than five prints usage and returns 2, which is distinct from the
      // 1 used for a failed update step.
      if (args.Length != 5)
      {
        Console.Error.WriteLine("usage: UpdateExample MANIFEST_URL PRODUCT_NAME CURRENT_VERSION LANGUAGE PLATFORM");
        return 2;
      }

      // Both constructors throw on unparseable text, such as a version of "abc", and nothing here
      // catches that.
      Version currentVersion = new Version(args[2]);
      CultureInfo language = new CultureInfo(args[3]);

      XPService.SoftwareUpdate xpServiceUpdate = new XPService.SoftwareUpdate(args[0], args[1], currentVersion, language, args[4]);
      xpServiceUpdate.StatusUpdate += (sender, e) => Console.WriteLine("XPService: {0} {1} {2:yyyy-MM-dd}", e.Status, e.UpdateVersion, e.UpdateDate);
      // This result is only printed and does not affect the steps that follow.
      Console.WriteLine("XPService RunUpdateCheck: {0}", xpServiceUpdate.RunUpdateCheck());

      // Update files are placed in an "UpdateExample" folder under the user's temp directory.
      string tempPath = Path.Combine(Path.GetTempPath(), "UpdateExample");
      SoftwareUpdate update = new SoftwareUpdate(tempPath, args[0], args[1], currentVersion, language, args[4]);
      update.StatusUpdate += (sender, e) => Console.WriteLine("{0} {1} {2:yyyy-MM-dd} {3:0.#}%", e.Status, e.UpdateVersion, e.UpdateDate, e.DownloadCompletionPercentage);

      bool available = update.RunUpdateCheck();
      Console.WriteLine("RunUpdateCheck: {0}", available);
      if (!available)
      {
        return 1;
      }

      bool ready = update.DownloadAndVerifyUpdate();
      Console.WriteLine("DownloadAndVerifyUpdate: {0}", ready);
      if (!ready)
      {
        return 1;
      }

      Process installer;
      // The process handle is not used further, so the exit code depends only on whether the
      // installer started.
      bool started = update.InvokeInstaller(out installer);
      Console.WriteLine("InvokeInstaller: {0}", started);
      return started ? 0 : 1;
    }
  }
}
