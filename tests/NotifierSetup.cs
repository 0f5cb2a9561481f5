using System.IO;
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
    public const string ProbeKey = @"Software\BrimetoTests\App";

    public static void Configure()
    {
        UpdateInstaller.MutexId = "BrimetoIMNotifier_Tests";
        UpdateInstaller.UpdatesServer = "http://127.0.0.1:9/";
        UpdateInstaller.CompanyName = "Brimeto";
        UpdateInstaller.NotifierTitle = "Brimeto Installation Manager 4.0";
        UpdateInstaller.InstallerApplicationName = "Brimeto Installation Manager";
        Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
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

    /// <summary>The notifier's own executable, a PE file with a version resource.</summary>
    public static string NotifierExePath
    {
        get { return typeof(UpdateChecker).Assembly.Location; }
    }
}
