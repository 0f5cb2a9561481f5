using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the log file and the notifier's static settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Configures the notifier as Program.Main does, with a clean settings key and log.
/// </summary>
internal static class NotifierSetup
{
    public const string SettingsKey = @"Software\Brimeto\Brimeto Installation Manager Notifier";
    /// <summary>Where the stand-in catalog's tablet product has its installed version.</summary>
    public const string TabletToolsKey = @"Software\Brimeto\Tablet Tools";
    public const string ProbeKey = @"Software\BrimetoTests\App";

    public static void Configure()
    {
        UpdateInstaller.MutexId = "BrimetoIMNotifier_Tests";
        UpdateInstaller.UpdatesServer = "http://127.0.0.1:9/";
        UpdateInstaller.CompanyName = "Brimeto";
        UpdateInstaller.NotifierTitle = "Brimeto Installation Manager 4.0";
        UpdateInstaller.InstallerApplicationName = "Brimeto Installation Manager";
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Brimeto", false);
        Registry.CurrentUser.DeleteSubKeyTree(ProbeKey, false);
        File.Delete(LogPath);
    }

    public static string LogPath
    {
        get { return LicenseHelper.GetLocalAppDataPath() + "Notifier.log"; }
    }

    public static string ReadLog()
    {
        return File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
    }

    /// <summary>Waits until the log holds the text at or after the index; the log as it is then.</summary>
    public static string WaitForLog(string text, int from = 0)
    {
        var watch = Stopwatch.StartNew();
        while (ReadLog().IndexOf(text, from) < 0 && watch.ElapsedMilliseconds < 20000)
        {
            Thread.Sleep(100);
        }
        return ReadLog();
    }

    /// <summary>The notifier's own executable, a PE file with a version resource.</summary>
    public static string NotifierExePath
    {
        get { return typeof(UpdateChecker).Assembly.Location; }
    }
}
