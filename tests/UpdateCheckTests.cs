using System.Xml;
using Brimeto.IMNotifier;
using Microsoft.Win32;
using Xunit;

public class UpdateCheckTests
{
    public UpdateCheckTests()
    {
        NotifierSetup.Configure();
    }

    private static UpdateChecker CheckerOnTablet()
    {
        var checker = new UpdateChecker();
        Assert.True(checker.MoveToNextDevice());
        return checker;
    }

    private static XmlDocument Answer(string product)
    {
        var document = new XmlDocument();
        document.LoadXml("<updates_check><Product>" + product + "</Product></updates_check>");
        return document;
    }

    [Fact]
    public void CurrentInstallOnServerMakesTheCheckSucceed()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(NotifierSetup.ProbeKey))
        {
            key.SetValue("Version", "4.0.0.0");
        }
        var checker = CheckerOnTablet();

        checker.LoadChecks(Answer(
            "<latest_entitled><package><number>P-1</number><systemversion>4.0</systemversion><productdescription>Suite</productdescription></package></latest_entitled>" +
            "<latest_on_server><install><system_tray_notification priority=\"1\">Suite 4.0</system_tray_notification><version>4.0.0.0</version>" +
            "<target_version_location type=\"local_registry_version\">HKEY_CURRENT_USER\\" + NotifierSetup.ProbeKey + "\\Version</target_version_location></install>" +
            "<package><systemversion>4.0</systemversion></package></latest_on_server>"));

        Assert.Empty(checker.GetEntitledInstalls());
        Assert.Empty(checker.GetServerInstalls());
        Assert.True(checker.AllChecksSucceeded());
        Assert.Equal("Suite", checker.GetEntitledPackages()[0].ProductDescription);
        Assert.Equal("P-1", checker.GetEntitledPackages()[0].Number);
        Assert.Equal("", checker.GetServerPackages()[0].ProductDescription);
    }

    [Fact]
    public void ErrorNodeInTheAnswerThrowsAnError()
    {
        var checker = CheckerOnTablet();

        var error = Assert.Throws<UserInfoException>(() => checker.LoadChecks(Answer("<error>unknown serial</error>")));

        Assert.Equal(FileLogger.LogType.ERROR, error.Severity);
        Assert.Contains("Xml Error returned from updates check", error.Message);
        Assert.Contains("unknown serial", error.Message);
    }
}
