using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Runs the notifier's form in a message loop of its own, as UpdateInstaller.RunInstaller does.
/// </summary>
internal sealed class RunningNotifier
{
    private readonly Thread thread;
    private readonly ManualResetEventSlim shown = new ManualResetEventSlim();
    private UpdateNotifierForm form;

    public RunningNotifier()
    {
        // Every Windows has this value; the form's constructor reads it.
        Registry.SetValue(@"HKEY_CURRENT_USER\Control Panel\Mouse", "DoubleClickSpeed", "500");
        this.thread = new Thread(() =>
        {
            this.form = new UpdateNotifierForm();
            this.form.Shown += (sender, e) => this.shown.Set();
            Application.Run(this.form);
        });
        this.thread.SetApartmentState(ApartmentState.STA);
        this.thread.Start();
        Assert.True(this.shown.Wait(20000));
    }

    public bool HasEnded(int milliseconds)
    {
        return this.thread.Join(milliseconds);
    }

    public T Field<T>(string name)
    {
        return (T)typeof(UpdateNotifierForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.form);
    }

    /// <summary>Clicks an item of the tray icon's menu, on the form's thread.</summary>
    public void ClickMenu(string itemField)
    {
        ToolStripMenuItem item = this.Field<ToolStripMenuItem>(itemField);
        this.form.BeginInvoke((Action)(() => item.PerformClick()));
    }
}
