/*
 * Runs a tray-only update notifier that asks a web server about each device, one device at a time,
 * and reports the answer in balloon tips. A timer calls CheckIfDue, which starts CheckNextDevice.
 * Each request's completion handler reports on its device and then calls CheckNextDevice again, so
 * devices are walked in turn until UpdateChecker has none left and the last-check time is saved.
 * isCheckInProgress keeps a second request from starting while one is pending. isManualCheck makes
 * the first reply of a menu-started check also report up-to-date or failure results. Left clicks
 * on the icon are timed against the system double-click speed to choose between showing the menu
 * and launching the installer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Brimeto.IMNotifier;

public class UpdateNotifierForm : System.Windows.Forms.Form
{
    private IContainer components;
    private Timer checkTimer;
    private Timer clickTimer;
    private NotifyIcon notifyIcon;
    private ContextMenuStrip contextMenuStrip;
    private ToolStripMenuItem checkForUpdatesToolStripMenuItem;
    private ToolStripSeparator toolStripSeparator1;
    private ToolStripMenuItem exitToolStripMenuItem;
    private UpdateCheckSettings settings;
    private string installerPath;
    private string baseUrl;
    private UpdateChecker updateChecker;
    /// <summary>
    /// Set on every mouse press and cleared by a left click, so it is true at the click timer's
    /// tick only if another press came after the last left click.
    /// </summary>
    private bool secondClickPending;
    /// <summary>
    /// Milliseconds handed to TimeoutWebClient for each request; 120000 is two minutes.
    /// </summary>
    private int webClientTimeout = 120000;
    /// <summary>
    /// Milliseconds added to the system double-click speed to get the click timer's interval, so
    /// the tick comes just after a second click could still arrive.
    /// </summary>
    private int doubleClickMargin = 50;
    /// <summary>
    /// Set by the menu command and cleared in the completion handler's finally block, so only the
    /// first device of a manual check gets the extra up-to-date and error balloons.
    /// </summary>
    private bool isManualCheck;
    /// <summary>
    /// True from the moment a request is started until its completion handler runs, and also
    /// cleared when no device is left.
    /// </summary>
    private bool isCheckInProgress;
    private string bullet = " •";
    /// <summary>
    /// Builds the tray icon from the embedded NotifierIcon resource, wires its mouse handlers and
    /// the two-item menu, and hooks Load and Shown; the menu is attached to the icon later, in
    /// OnFormLoad.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new Container();
        ComponentResourceManager resources = new ComponentResourceManager(typeof(UpdateNotifierForm));
        this.checkTimer = new Timer(this.components);
        this.clickTimer = new Timer(this.components);
        this.notifyIcon = new NotifyIcon(this.components);
        this.contextMenuStrip = new ContextMenuStrip(this.components);
        this.checkForUpdatesToolStripMenuItem = new ToolStripMenuItem();
        this.toolStripSeparator1 = new ToolStripSeparator();
        this.exitToolStripMenuItem = new ToolStripMenuItem();
        this.contextMenuStrip.SuspendLayout();
        base.SuspendLayout();
        this.notifyIcon.Icon = (Icon)resources.GetObject("NotifierIcon");
        this.notifyIcon.Visible = true;
        this.notifyIcon.DoubleClick += new EventHandler(this.OnNotifyIconDoubleClick);
        this.notifyIcon.MouseClick += new MouseEventHandler(this.OnNotifyIconMouseClick);
        this.notifyIcon.MouseDown += new MouseEventHandler(this.OnNotifyIconMouseDown);
        this.contextMenuStrip.Items.AddRange(new ToolStripItem[] { this.checkForUpdatesToolStripMenuItem, this.toolStripSeparator1, this.exitToolStripMenuItem });
        this.contextMenuStrip.Name = "contextMenuStrip";
        this.contextMenuStrip.Size = new Size(171, 54);
        this.checkForUpdatesToolStripMenuItem.Name = "checkForUpdatesToolStripMenuItem";
        this.checkForUpdatesToolStripMenuItem.Size = new Size(170, 22);
        this.checkForUpdatesToolStripMenuItem.Text = "Check for updates";
        this.checkForUpdatesToolStripMenuItem.Click += new EventHandler(this.OnCheckForUpdatesClick);
        this.toolStripSeparator1.Name = "toolStripSeparator1";
        this.toolStripSeparator1.Size = new Size(167, 6);
        this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
        this.exitToolStripMenuItem.Size = new Size(170, 22);
        this.exitToolStripMenuItem.Text = "Exit";
        this.exitToolStripMenuItem.Click += new EventHandler(this.OnExitClick);
        base.AllowTransparency = true;
        base.AutoScaleDimensions = new SizeF(6f, 13f);
        base.AutoScaleMode = AutoScaleMode.Font;
        base.CausesValidation = false;
        base.ClientSize = new Size(152, 385);
        base.FormBorderStyle = FormBorderStyle.None;
        base.MaximizeBox = false;
        base.Name = "Notifier";
        base.ShowInTaskbar = false;
        base.SizeGripStyle = SizeGripStyle.Hide;
        base.WindowState = FormWindowState.Minimized;
        base.Load += new EventHandler(this.OnFormLoad);
        base.Shown += new EventHandler(this.OnFormShown);
        this.contextMenuStrip.ResumeLayout(false);
        base.ResumeLayout(false);
    }

    public UpdateNotifierForm()
    {
        this.InitializeComponent();
        this.notifyIcon.Text = CommandLineArguments.ApplicationName();
        // Example: a system speed of 500 ms gives a 550 ms timer.
        this.clickTimer.Interval = this.DoubleClickInterval;
        this.clickTimer.Tick += new EventHandler(this.OnClickTimerTick);
        this.updateChecker = new UpdateChecker();
        this.baseUrl = CommandLineArguments.BaseURL();
        this.installerPath = CommandLineArguments.ExecutableName();
        this.settings = new UpdateCheckSettings(CommandLineArguments.ConfigFilename(), CommandLineArguments.LocalUpdatesFilename());
    }
    /// <summary>
    /// Runs a check on every tick while the settings are enabled; otherwise a check runs only once
    /// the days since LastCheckTime reach CheckIntervalInDays, e.g. a check 8 days ago with a 7-day
    /// interval gives 8 &gt;= 7 and starts one.
    /// </summary>
    private void CheckIfDue()
    {
        bool isDue = false;
        if (this.settings.IsEnabled)
        {
            isDue = true;
        }

        if (!isDue)
        {
            long lastCheckTicks = this.settings.LastCheckTime;
            DateTime now = DateTime.Now;
            // LastCheckTime holds DateTime.Now ticks written by CheckNextDevice, so it is rebuilt
            // as local time here; zero gives year 1 and makes a check due.
            TimeSpan elapsed = now.Subtract(new DateTime(lastCheckTicks));
            if (elapsed.TotalDays >= this.settings.CheckIntervalInDays)
            {
                isDue = true;
            }
        }

        if (isDue)
        {
            this.CheckNextDevice();
        }
    }
    /// <summary>
    /// Starts the request for the next device; when MoveToNextDevice reports none left, it records
    /// when the pass finished in three forms and frees the in-progress flag.
    /// </summary>
    private void CheckNextDevice()
    {
        if (this.isManualCheck)
        {
            // Shown before the in-progress guard, so a manual check while a request is pending
            // shows this balloon but starts nothing new.
            this.notifyIcon.ShowBalloonTip(30000, CommandLineArguments.ApplicationName(), "Contacting server...", ToolTipIcon.Info);
        }

        if (this.isCheckInProgress)
        {
            return;
        }
        this.isCheckInProgress = true;
        if (this.updateChecker.MoveToNextDevice())
        {
            string url = string.Format("{0}updates_check3.php?serial_no={1}&hardware={2}&windows_version={3}&licensing_method={4}", this.baseUrl, this.updateChecker.CurrentDevice.SerialNumber, this.updateChecker.CurrentDevice.HardwareCode, Environment.OSVersion.ToString(), this.updateChecker.CurrentDevice.LicensingMethod);
            using (TimeoutWebClient client = new TimeoutWebClient(this.webClientTimeout))
            {
                // Uses the system proxy with the logged-on user's default credentials, so requests
                // can pass through a proxy that asks for them.
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                proxy.Credentials = CredentialCache.DefaultCredentials;
                client.Proxy = proxy;
                client.DownloadDataCompleted += new DownloadDataCompletedEventHandler(this.OnDownloadDataCompleted);
                client.DownloadDataAsync(new Uri(url));
                FileLogger.Write(FileLogger.LogType.INFO, url);
            }
            // The flag stays set until OnDownloadDataCompleted runs.
            return;
        }

        // Reached only when no devices remain, so the saved time marks the end of the whole pass.
        this.settings.LastCheckTime = DateTime.Now.Ticks;
        this.settings.LastCheckText = DateTime.Now.ToString(CultureInfo.InvariantCulture);
        this.settings.LastCheckUtc = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
        this.isCheckInProgress = false;
    }
    /// <summary>
    /// Reports one device's reply in order of precedence: entitled updates first, then newer
    /// versions on the server, then an up-to-date notice if every check succeeded, and otherwise a
    /// per-package summary. Every exit, including the early return and both catch blocks, goes
    /// through finally, which moves on to the next device.
    /// </summary>
    private void OnDownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
    {
        XmlDocument xmlDocument = null;
        List<UpdateItem> entitledItems = null;
        List<UpdateItem> serverItems = null;
        List<PackageInfo> entitledPackages = null;
        List<PackageInfo> serverPackages = null;
        string message = "";
        try
        {
            if (e.Error != null)
            {
                // Turned into a UserInfoException so the network error is logged and, for a manual
                // check, shown by the first catch.
                throw new UserInfoException(FileLogger.LogType.ERROR, e.Error.Message);
            }

            if (e.Result == null || e.Result.Length == 0)
            {
                // An empty reply reports nothing, but finally still advances to the next device.
                return;
            }

            string response = Encoding.UTF8.GetString(e.Result);
            xmlDocument = new XmlDocument();
            // With no resolver, the parser fetches no external DTDs or entities named in the
            // server's XML.
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(response);
            // Earlier results are cleared before the new document is loaded, so the lists below
            // hold only this device's reply.
            this.updateChecker.ResetChecks();
            this.updateChecker.LoadChecks(xmlDocument);
            entitledItems = this.updateChecker.GetEntitledInstalls();
            serverItems = this.updateChecker.GetServerInstalls();
            if (entitledItems.Count > 0)
            {
                string header = string.Format("New updates are available for {0}:\n", this.updateChecker.CurrentDevice.Family);
                string footer = "Click here to install";
                this.ShowUpdateBalloons(header, footer, entitledItems);
                // Distinct drops repeated product and version pairs from the log line.
                string entitledLog = "Latest entitled " + string.Join(",", entitledItems.Select(item => string.Format("{0}({1})", item.TrayNotification, item.ReleaseVersion)).Distinct().ToArray());
                FileLogger.Write(FileLogger.LogType.INFO, entitledLog);
            }
            else if (serverItems.Count > 0)
            {
                string header = string.Format("Newer versions are available for:\n", this.updateChecker.CurrentDevice.Family);
                string footer = "Please contact your authorized dealer to purchase a maintenance agreement";
                this.ShowUpdateBalloons(header, footer, serverItems);
                string serverLog = "Latest on server " + string.Join(",", serverItems.Select(item => string.Format("{0}({1})", item.TrayNotification, item.ReleaseVersion)).Distinct().ToArray());
                FileLogger.Write(FileLogger.LogType.INFO, serverLog);
            }
            else if (this.updateChecker.AllChecksSucceeded())
            {
                string upToDate = string.Format("Your {0} system is up-to-date.", this.updateChecker.CurrentDevice.Family);
                FileLogger.Write(FileLogger.LogType.INFO, upToDate);

                if (this.isManualCheck)
                {
                    this.notifyIcon.ShowBalloonTip(30000, CommandLineArguments.ApplicationName(), upToDate, ToolTipIcon.Info);
                }
            }
            else
            {
                entitledPackages = this.updateChecker.GetEntitledPackages();
                serverPackages = this.updateChecker.GetServerPackages();
                // Packages are paired by index, so the detailed list is built only when both lists
                // have the same length.
                if (entitledPackages.Count != serverPackages.Count)
                {
                    message = "No updates found.";
                }
                else
                {
                    message = message + string.Format("{0}: No updates found for:\r\n", this.updateChecker.CurrentDevice.Family);
                    for (int index = 0; index < entitledPackages.Count; index++)
                    {
                        // Version compares numerically part by part, so 2.10 is newer than 2.9; a
                        // string that is not a version throws and lands in the general catch.
                        if (new Version(entitledPackages[index].SystemVersion) < new Version(serverPackages[index].SystemVersion))
                        {
                            message = message + string.Format("Latest on server {0}. {1}\r\n", serverPackages[index].ProductDescription, serverPackages[index].SystemVersion);
                        }
                        else
                        {
                            message = message + string.Format("Latest entitled {0}. {1}\r\n", serverPackages[index].ProductDescription, entitledPackages[index].SystemVersion);
                        }
                    }
                }

                FileLogger.Write(FileLogger.LogType.INFO, message);
                if (this.isManualCheck)
                {
                    this.notifyIcon.ShowBalloonTip(30000, CommandLineArguments.ApplicationName(), message, ToolTipIcon.Info);
                }
            }

            // The status balloon below appears only while checks are enabled, and returning here
            // still runs finally.
            if (!this.settings.IsEnabled)
            {
                return;
            }

            StringBuilder stringBuilder = new StringBuilder();
            // Integer division drops the remainder: 90 seconds shows as 1 minute.
            stringBuilder.Append(string.Format("\n Next check in Minutes: {0}", this.settings.CheckIntervalInSeconds / 60));
            DateTime lastCheck = new DateTime(this.settings.LastCheckTime);
            stringBuilder.Append(string.Format("\n Last check: {0}", lastCheck.ToString(CultureInfo.InvariantCulture)));
            stringBuilder.Append("\n");
            this.notifyIcon.ShowBalloonTip(30000, CommandLineArguments.ApplicationName(), stringBuilder.ToString(), ToolTipIcon.Info);
        }
        catch (UserInfoException ex)
        {
            FileLogger.Write(ex.Severity, ex.Message);
            if (this.isManualCheck)
            {
                this.notifyIcon.ShowBalloonTip(30000, CommandLineArguments.ApplicationName(), ex.Message, ToolTipIcon.Info);
            }
        }
        catch (Exception ex2)
        {
            if (this.isManualCheck)
            {
                this.notifyIcon.ShowBalloonTip(30000, CommandLineArguments.ApplicationName(), ex2.Message, ToolTipIcon.Info);
            }

            FileLogger.Write(FileLogger.LogType.ERROR, ex2.Message);
        }
        finally
        {
            this.isCheckInProgress = false;
            this.isManualCheck = false;
            // Chains to the next device; the chain ends when CheckNextDevice finds none left.
            this.CheckNextDevice();
        }
    }
    /// <summary>
    /// Shows one balloon per distinct TrayNotification, each with the same header and footer around
    /// a bulleted product name.
    /// </summary>
    private void ShowUpdateBalloons(string header, string footer, List<UpdateItem> items)
    {
        foreach (string product in items.Select(item => item.TrayNotification).Distinct())
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(header);
            stringBuilder.Append(string.Format("{0} {1}\n", this.bullet, product));
            stringBuilder.Append(footer);
            this.notifyIcon.ShowBalloonTip(30000, CommandLineArguments.ApplicationName(), stringBuilder.ToString(), ToolTipIcon.Info);
        }
    }
    /// <summary>
    /// Launches the installer named on the command line, or tells the user in a message box that
    /// the file is missing.
    /// </summary>
    private void RunInstaller()
    {
        if (!File.Exists(this.installerPath))
        {
            MessageBox.Show(string.Format("{0} not found.", Path.GetFileName(this.installerPath)));
            return;
        }

        // A Win32Exception from starting the process is ignored without logging; any other
        // exception is logged.
        try
        {
            // Disposing the Process object releases only its handle; the started installer keeps
            // running.
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(this.installerPath);
                process.Start();
            }
        }
        catch (Win32Exception)
        {
        }
        catch (Exception ex)
        {
            FileLogger.Write(FileLogger.LogType.ERROR, "SerialNumber Exception: " + ex.Message);
        }
    }
    /// <summary>
    /// Attaches the menu to the icon and starts the timer, whose first tick comes after
    /// SecondsPerMinute seconds, e.g. 60 gives 60000 ms.
    /// </summary>
    private void OnFormLoad(object sender, EventArgs e)
    {
        this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
        this.checkTimer.Tick += new EventHandler(this.OnCheckTimerTick);
        this.checkTimer.Interval = 1000 * this.settings.SecondsPerMinute;
        this.checkTimer.Start();
    }
    private void OnCheckTimerTick(object sender, EventArgs e)
    {
        // Every later tick waits CheckIntervalInSeconds; 3600 gives 3,600,000 ms, and the int
        // product stays in range only up to 2,147,483 seconds.
        this.checkTimer.Interval = 1000 * this.settings.CheckIntervalInSeconds;
        this.CheckIfDue();
    }
    private void OnNotifyIconDoubleClick(object sender, EventArgs e)
    {
        // After a left click the running click timer's tick runs the installer, so it is not
        // started here as well.
        if (!this.clickTimer.Enabled)
        {
            this.RunInstaller();
        }
    }
    /// <summary>
    /// Fires once per left click after the double-click window: a press after that click counts as
    /// a double click and runs the installer, otherwise the icon's menu opens.
    /// </summary>
    private void OnClickTimerTick(object sender, EventArgs e)
    {
        this.clickTimer.Enabled = false;
        if (this.secondClickPending)
        {
            this.RunInstaller();
        }
        else
        {
            // NotifyIcon opens its menu by itself only on right clicks, so its non-public
            // ShowContextMenu method is called through reflection to open the menu on a left
            // click.
            MethodInfo method = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.NonPublic | BindingFlags.Instance);
            method.Invoke(this.notifyIcon, null);
        }
    }
    private void OnNotifyIconMouseClick(object sender, MouseEventArgs e)
    {
        // Only left clicks start the timer; right clicks leave the menu to the NotifyIcon.
        if (e.Button == MouseButtons.Left)
        {
            this.secondClickPending = false;
            this.clickTimer.Enabled = true;
        }
    }
    private void OnNotifyIconMouseDown(object sender, MouseEventArgs e)
    {
        // Any button press sets this, including the second press of a double click while the timer
        // runs.
        this.secondClickPending = true;
    }
    private void OnCheckForUpdatesClick(object sender, EventArgs e)
    {
        // Marks the check manual even if one is already pending, in which case the flag applies to
        // the pending request's reply.
        this.isManualCheck = true;
        this.CheckNextDevice();
    }
    /// <summary>
    /// Releases the checker's devices and the timer, and hides the icon before disposing it so it
    /// does not stay in the tray after exit.
    /// </summary>
    private void OnExitClick(object sender, EventArgs e)
    {
        this.updateChecker.ResetChecks();
        this.updateChecker.DisposeDevices();
        if (this.checkTimer != null)
        {
            this.checkTimer.Stop();
            this.checkTimer.Dispose();
        }

        if (this.notifyIcon != null)
        {
            this.notifyIcon.Visible = false;
            this.notifyIcon.Dispose();
        }
        this.notifyIcon = null;
        this.checkTimer = null;
        Application.Exit();
    }
    /// <summary>
    /// Reads the user's double-click speed in milliseconds from the registry and adds
    /// doubleClickMargin; the key and value must be present and the value numeric, or the getter
    /// throws.
    /// </summary>
    private int DoubleClickInterval
    {
        get
        {
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Control Panel\\Mouse", writable: false))
            {
                object value = registryKey.GetValue("DoubleClickSpeed");
                return int.Parse(value.ToString()) + this.doubleClickMargin;
            }
        }
    }
    /// <summary>
    /// The form has no visible role. The tray icon carries all of the interface, so the form hides
    /// as soon as it is shown and stays open, which keeps the program and its icon running.
    /// </summary>
    private void OnFormShown(object sender, EventArgs e)
    {
        Hide();
    }
}
