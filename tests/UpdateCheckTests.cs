/*
 * Feeds hand-built update answers to UpdateChecker on the tablet device and checks which installs
 * are announced, in which order, which packages are read, and when all checks succeed. The
 * installed version comes from a registry value each test writes first.
 */
using System;
using System.Linq;
using System.Xml;
using Brimeto.IMNotifier;
using Microsoft.Win32;
using Xunit;

public class UpdateCheckTests
{
    /// <summary>
    /// Every install reads its installed version from ProbeKey's Version value, the one
    /// CheckerOnTablet writes.
    /// </summary>
    private const string Location = "<target_version_location type=\"local_registry_version\">HKEY_CURRENT_USER\\" + NotifierSetup.ProbeKey + "\\Version</target_version_location>";

    public UpdateCheckTests()
    {
        NotifierSetup.Configure();
    }

    /// <summary>
    /// Writes the installed version and moves to the first device, which has no installer data
    /// here, so it is the tablet detector.
    /// </summary>
    private static UpdateChecker CheckerOnTablet(string installedVersion)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(NotifierSetup.ProbeKey))
        {
            key.SetValue("Version", installedVersion);
        }
        var checker = new UpdateChecker();
        Assert.True(checker.MoveToNextDevice());
        return checker;
    }

    private static string Install(string notification, int priority, string version)
    {
        return string.Format("<install><system_tray_notification priority=\"{0}\">{1}</system_tray_notification><version>{2}</version>{3}</install>", priority, notification, version, Location);
    }

    private static XmlDocument Answer(string product)
    {
        var document = new XmlDocument();
        document.LoadXml("<updates_check><Product>" + product + "</Product></updates_check>");
        return document;
    }

    [Fact]
    public void InstallsOlderThanTheReleaseAreAnnouncedByPriority()
    {
        var checker = CheckerOnTablet("1.2");

        // Installed is 1.2: Tools and Drivers at 1.3 are newer and announced, Current at 1.2 and
        // Older at 1.1 are not. Drivers, priority 1, comes before Tools, priority 2.
        checker.LoadChecks(Answer("<latest_entitled>" + Install("Tools", 2, "1.3") + Install("Drivers", 1, "1.3") + Install("Current", 1, "1.2") + Install("Older", 1, "1.1") + "<package/></latest_entitled><latest_on_server><package/></latest_on_server>"));

        Assert.Equal(new[] { "Drivers", "Tools" }, checker.GetEntitledInstalls().Select(item => item.TrayNotification));
        Assert.Equal(new Version(1, 3), checker.GetEntitledInstalls()[0].ReleaseVersion);
        // TargetVersion is the installed 1.2, ReleaseVersion the answer's 1.3.
        Assert.Equal(new Version(1, 2), checker.GetEntitledInstalls()[0].TargetVersion);
        Assert.Empty(checker.GetServerInstalls());
        // An install still to announce makes the checks fail.
        Assert.False(checker.AllChecksSucceeded());
    }

    [Fact]
    public void CurrentEntitledInstallsMakeTheCheckSucceed()
    {
        var checker = CheckerOnTablet("4.0.0.0");

        checker.LoadChecks(Answer(
            "<latest_entitled>" + Install("Suite 4.0", 1, "4.0.0.0") +
            "<package><number>P-1</number><systemversion>4.0</systemversion><productdescription>Suite</productdescription></package></latest_entitled>" +
            "<latest_on_server><package><systemversion>4.0</systemversion></package></latest_on_server>"));

        Assert.Empty(checker.GetEntitledInstalls());
        Assert.Empty(checker.GetServerInstalls());
        Assert.True(checker.AllChecksSucceeded());
        Assert.Equal("Suite", checker.GetEntitledPackages()[0].ProductDescription);
        Assert.Equal("P-1", checker.GetEntitledPackages()[0].Number);
        // A server package without productdescription reads as an empty string.
        Assert.Equal("", checker.GetServerPackages()[0].ProductDescription);
    }

    [Fact]
    public void ProductWithoutPackagesStillAnnouncesItsInstalls()
    {
        var checker = CheckerOnTablet("1.2");

        checker.LoadChecks(Answer("<latest_entitled>" + Install("Tools", 1, "1.3") + "</latest_entitled>"));

        Assert.Equal("Tools", checker.GetEntitledInstalls().Single().TrayNotification);
        // Without latest_on_server the server packages still hold one entry, with an empty
        // SystemVersion.
        Assert.Equal("", checker.GetServerPackages()[0].SystemVersion);
    }

    [Fact]
    public void ErrorNodeInTheAnswerThrowsAnError()
    {
        var checker = CheckerOnTablet("1.0");

        // An error node instead of Product throws an ERROR severity exception whose message
        // carries the node's text.
        var error = Assert.Throws<UserInfoException>(() => checker.LoadChecks(Answer("<error>unknown serial</error>")));

        Assert.Equal(FileLogger.LogType.ERROR, error.Severity);
        Assert.Contains("Xml Error returned from updates check", error.Message);
        Assert.Contains("unknown serial", error.Message);
    }
}
