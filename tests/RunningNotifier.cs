using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Runs the notifier's form in a message loop, as UpdateInstaller.RunInstaller does. Mono posts every
/// asynchronous completion to the first thread that ran Windows Forms, so all forms run on one thread.
/// </summary>
internal sealed class RunningNotifier
{
    private static readonly BlockingCollection<Action> uiWork = StartUiThread();
    private readonly ManualResetEventSlim shown = new ManualResetEventSlim();
    private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
    private UpdateNotifierForm form;

    public RunningNotifier()
    {
        // Every Windows has this value; the form's constructor reads it.
        Registry.SetValue(@"HKEY_CURRENT_USER\Control Panel\Mouse", "DoubleClickSpeed", "500");
        uiWork.Add(() =>
        {
            this.form = new UpdateNotifierForm();
            this.form.Shown += (sender, e) => this.shown.Set();
            Application.Run(this.form);
            this.ended.Set();
        });
        Assert.True(this.shown.Wait(20000));
    }

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (Action action in work.GetConsumingEnumerable())
            {
                action();
            }
        });
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    public bool HasEnded(int milliseconds)
    {
        return this.ended.Wait(milliseconds);
    }

    public T Field<T>(string name)
    {
        return (T)typeof(UpdateNotifierForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.form);
    }

    public void SetField(string name, object value)
    {
        typeof(UpdateNotifierForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this.form, value);
    }

    /// <summary>Calls one of the form's event handlers (the timer tick, the icon's mouse events) and waits for it.</summary>
    public void Raise(string handler, EventArgs args = null)
    {
        MethodInfo method = typeof(UpdateNotifierForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance);
        this.form.Invoke((Action)(() => method.Invoke(this.form, new object[] { null, args ?? EventArgs.Empty })));
    }

    /// <summary>Clicks an item of the tray icon's menu, on the form's thread.</summary>
    public void ClickMenu(string itemField)
    {
        ToolStripMenuItem item = this.Field<ToolStripMenuItem>(itemField);
        this.form.BeginInvoke((Action)(() => item.PerformClick()));
    }
}
