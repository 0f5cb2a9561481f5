using System.Windows.Forms;
using Xunit;

public class NotifierFormTests
{
    public NotifierFormTests()
    {
        NotifierSetup.Configure();
    }

    [Fact]
    public void NotifierStaysInTheTrayUntilExit()
    {
        var notifier = new RunningNotifier();

        Assert.False(notifier.HasEnded(1000));
        NotifyIcon icon = notifier.Field<NotifyIcon>("notifyIcon");
        Assert.True(icon.Visible);
        Assert.Equal("Brimeto Installation Manager 4.0", icon.Text);

        notifier.ClickMenu("exitToolStripMenuItem");
        Assert.True(notifier.HasEnded(20000));
        Assert.False(icon.Visible);
    }
}
