using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class VersionProbeTests
{
    private const string ProbePath = @"HKEY_CURRENT_USER\" + NotifierSetup.ProbeKey + @"\";

    public VersionProbeTests()
    {
        NotifierSetup.Configure();
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(NotifierSetup.ProbeKey))
        {
            key.SetValue("InstallDir", Path.GetDirectoryName(NotifierSetup.NotifierExePath));
            key.SetValue("LanguageDir", Path.GetDirectoryName(NotifierSetup.NotifierExePath));
            // The path is stored in quotes, which the local_registry read accepts.
            key.SetValue("ExePath", "\"" + NotifierSetup.NotifierExePath + "\"");
            key.SetValue("Version", "3.4.5");
            // A single number is no valid version string, so this value reads as 0.0.0.0.
            key.SetValue("Single", "5");
        }
        // Paths of only a hive and a value name read the hive itself.
        Registry.CurrentUser.SetValue("BrimetoTestsDir", Path.GetDirectoryName(NotifierSetup.NotifierExePath));
        Registry.CurrentUser.SetValue("BrimetoTestsExe", NotifierSetup.NotifierExePath);
        Registry.CurrentUser.SetValue("BrimetoTestsVersion", "3.4.5");
    }

    [Theory]
    [InlineData("local_path", "Notifier.exe", ProbePath + "InstallDir", "1.0.0.0")]
    [InlineData("local_language", "Notifier.exe", ProbePath + "LanguageDir", "1.0.0.0")]
    [InlineData("local_registry", ProbePath + "ExePath", "", "1.0.0.0")]
    [InlineData("local_registry_version", ProbePath + "Version", "", "3.4.5")]
    [InlineData("local_registry_version", ProbePath + "Missing", "", "0.0.0.0")]
    [InlineData("local_registry_version", ProbePath + "Single", "", "0.0.0.0")]
    [InlineData("local_path", "Notifier.exe", @"HKEY_CURRENT_USER\BrimetoTestsDir", "1.0.0.0")]
    [InlineData("local_language", "Notifier.exe", @"HKEY_CURRENT_USER\BrimetoTestsDir", "1.0.0.0")]
    [InlineData("local_registry", @"HKEY_CURRENT_USER\BrimetoTestsExe", "", "1.0.0.0")]
    [InlineData("local_registry_version", @"HKEY_CURRENT_USER\BrimetoTestsVersion", "", "3.4.5")]
    public void TabletDetectorReadsTheInstalledVersionWhereTheInstallNamesIt(string type, string location, string registry, string expected)
    {
        Assert.Equal(new Version(expected), new TabletDetector().GetTargetVersion(type, location, registry));
    }

    [Fact]
    public void MissingRegistryValueOfAnInstallFolderIsLogged()
    {
        Assert.Equal(new Version(0, 0, 0, 0), new TabletDetector().GetTargetVersion("local_path", "NoSuch.exe", ProbePath + "Missing"));
        Assert.Contains(" ERROR Failed to read registry info from reg=" + ProbePath + "Missing", NotifierSetup.ReadLog());
    }
}
