/*
 * Drives the running tray form through its menu, timer tick and icon events, and reads its log to
 * see each update check: the request sent, what is announced, how the timer interval follows the
 * check interval, and errors from an unreachable server.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class NotifierFormTests
{
    /// <summary>
    /// The start of the tablet detector's request, with serial Unknown and hardware GenericTablet,
    /// cut off before the Windows version, which depends on the machine.
    /// </summary>
    private const string Tablet = "updates_check3.php?serial_no=Unknown&hardware=GenericTablet&windows_version=";

    public NotifierFormTests()
    {
        NotifierSetup.Configure();
    }

    [Fact]
    public void NotifierStaysInTheTrayUntilExit()
    {
        var notifier = new RunningNotifier();

        // The form keeps running for a second with no input.
        Assert.False(notifier.HasEnded(1000));
        NotifyIcon icon = notifier.Field<NotifyIcon>("notifyIcon");
        Assert.True(icon.Visible);
        Assert.Equal("Brimeto Installation Manager 4.0", icon.Text);

        notifier.ClickMenu("exitToolStripMenuItem");
        // Exit ends the message loop and hides the tray icon.
        Assert.True(notifier.HasEnded(20000));
        Assert.False(icon.Visible);
    }

    [Fact]
    public void CheckFromTheMenuAnnouncesAnOlderInstallAndThenReportsUpToDate()
    {
        using (new StubUpdateServer())
        {
            var notifier = new RunningNotifier();

            notifier.ClickMenu("checkForUpdatesToolStripMenuItem");
            string log = NotifierSetup.WaitForLog("Latest entitled");
            Assert.Contains(" INFO " + UpdateInstaller.UpdatesServer + Tablet, log);
            Assert.Contains("&licensing_method=Standard", log);
            Assert.Contains(" INFO Latest entitled Brimeto Tablet Tools(2.0.0.0)", log);

            // With the installed version equal to the release, the second check announces nothing
            // and reports the system up to date.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + NotifierSetup.TabletToolsKey, "Version", "2.0.0.0");
            notifier.ClickMenu("checkForUpdatesToolStripMenuItem");
            Assert.Contains(" INFO Your Windows Computer system is up-to-date.", NotifierSetup.WaitForLog("up-to-date"));
            notifier.ClickMenu("exitToolStripMenuItem");
            Assert.True(notifier.HasEnded(20000));
        }
    }

    [Fact]
    public void ScheduledCheckRunsWhenDueAndStoresTheCheckTime()
    {
        using (new StubUpdateServer())
        {
            var notifier = new RunningNotifier();
            Timer timer = notifier.Field<Timer>("checkTimer");
            // The first tick comes after 60000 ms; after a due check the interval becomes 3600000
            // ms, and with CheckIntervalInMinutes set to 5 it becomes 5 × 60000 = 300000 ms.
            Assert.Equal(60000, timer.Interval);

            // No check has run yet, so the first tick is due.
            notifier.Raise("OnCheckTimerTick");
            NotifierSetup.WaitForLog("Latest entitled");
            Assert.Equal(3600000, timer.Interval);
            // Deleting the log lets the next tick's checks see only what that tick writes.
            File.Delete(NotifierSetup.LogPath);

            // The pass stored its time just now and CheckIntervalInMinutes is not set: not due.
            notifier.Raise("OnCheckTimerTick");
            Assert.DoesNotContain(Tablet, NotifierSetup.ReadLog());
            Assert.NotNull(Registry.GetValue(@"HKEY_CURRENT_USER\" + NotifierSetup.SettingsKey, "LastCheckDateTimeUTC", null));

            // Five minutes since the stored check time makes the next tick due at once.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + NotifierSetup.SettingsKey, "CheckIntervalInMinutes", 5);
            notifier.Raise("OnCheckTimerTick");
            Assert.Contains(Tablet, NotifierSetup.ReadLog());
            Assert.Equal(300000, timer.Interval);
            notifier.ClickMenu("exitToolStripMenuItem");
            Assert.True(notifier.HasEnded(20000));
        }
    }

    [Fact]
    public void UnreachableServerEndsAsAnErrorLine()
    {
        // With no StubUpdateServer running, the request goes to the address Configure sets, where
        // nothing answers.
        var notifier = new RunningNotifier();

        notifier.ClickMenu("checkForUpdatesToolStripMenuItem");
        // The error is searched for only from the request line on, so an earlier ERROR line cannot
        // satisfy it.
        int request = NotifierSetup.WaitForLog(Tablet).IndexOf(Tablet);
        Assert.Contains(" ERROR ", NotifierSetup.WaitForLog(" ERROR ", request).Substring(request));
        notifier.ClickMenu("exitToolStripMenuItem");
        Assert.True(notifier.HasEnded(20000));
    }

    [Fact]
    public void DoubleClickOnTheIconStartsTheInstallerOnce()
    {
        string installer = Path.Combine(Path.GetTempPath(), "notifier-installer.sh");
        string marker = installer + ".ran";
        File.Delete(marker);
        // The script appends one line per run to the marker file, so the line count is the number
        // of launches.
        File.WriteAllText(installer, "#!/bin/sh\necho ran >> '" + marker + "'\n");
        // The script must be executable to be started as the installer.
        Process.Start("chmod", "+x " + installer).WaitForExit();
        var notifier = new RunningNotifier();
        notifier.SetField("installerPath", installer);

        // The icon's events for a double-click, in the order the tray raises them.
        var left = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);
        notifier.Raise("OnNotifyIconMouseDown", left);
        notifier.Raise("OnNotifyIconMouseClick", left);
        notifier.Raise("OnNotifyIconDoubleClick");
        notifier.Raise("OnNotifyIconMouseDown", left);

        // Waits up to 100 × 100 ms for the first launch.
        for (int i = 0; i < 100 && !File.Exists(marker); i++)
        {
            System.Threading.Thread.Sleep(100);
        }
        // Past the click timer's 550 ms.
        System.Threading.Thread.Sleep(2000);
        // One line only: the click, double-click and second press together start the installer
        // just once.
        Assert.Equal(new[] { "ran" }, File.ReadAllLines(marker));
        notifier.ClickMenu("exitToolStripMenuItem");
        Assert.True(notifier.HasEnded(20000));
    }
}
