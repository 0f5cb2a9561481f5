/*
 * Checks how UpdateChecker walks the devices on this machine: without the licensing DLL every
 * licensing call fails and only the tablet detector remains, while installer data in the settings
 * key adds a LicenseManager2 device ahead of it. The constructor runs before each test, so each
 * one starts with a clean settings key and log.
 */
using System;
using Microsoft.Win32;
using Xunit;

public class DeviceTests
{
    public DeviceTests()
    {
        NotifierSetup.Configure();
    }

    [Fact]
    public void LicensingRefusesWithoutTheLicensingDll()
    {
        // Both licensing entry points fail with the same reason, while HasValidLicense answers
        // false instead of throwing.
        var error = Assert.Throws<LicenseManager.LicenseException>(() => LicenseManager.LoadLicenseXml());
        Assert.Equal(LicenseManager.ErrorCodes.E_LICENSINGDLL_NOTFOUND, error.FailureReason);
        error = Assert.Throws<LicenseManager.LicenseException>(() => LicenseManager.GetSerialNumberText());
        Assert.Equal(LicenseManager.ErrorCodes.E_LICENSINGDLL_NOTFOUND, error.FailureReason);
        Assert.False(LicenseHelper.HasValidLicense());
    }

    [Fact]
    public void TabletDetectorIsTheOnlyDeviceWithoutInstallerData()
    {
        var checker = new UpdateChecker();

        Assert.True(checker.MoveToNextDevice());
        IVersionProbe device = checker.CurrentDevice;
        Assert.IsType<TabletDetector>(device);
        Assert.Equal("GenericTablet", device.HardwareCode);
        Assert.Equal("Windows Computer", device.Family);
        Assert.Equal("Standard", device.LicensingMethod);
        Assert.Equal("Unknown", device.SerialNumber);
        // The failed licensing lookup is logged as an ERROR line, yet the walk still yields the
        // tablet detector.
        Assert.Contains(" ERROR Licensing DLL was not found. E_LICENSINGDLL_NOTFOUND", NotifierSetup.ReadLog());
        Assert.False(checker.MoveToNextDevice());
    }

    [Fact]
    public void InstallerDataDeviceReportsItsComponentsUntilReleased()
    {
        // The subkey name becomes the device's LicensingMethod, and each Components subkey of type
        // installer_data gives the installed version for its target_version_location.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(NotifierSetup.SettingsKey + @"\Receiver"))
        {
            key.SetValue("SerialNumber", "SN-1");
            key.SetValue("DeviceType", "R10");
            key.SetValue("DeviceTypeDisplayName", "R10 Receiver");
            using (RegistryKey component = key.CreateSubKey(@"Components\Firmware"))
            {
                component.SetValue("target_version_location", "firmware");
                component.SetValue("target_version_location@type", "installer_data");
                component.SetValue("VersionInstalled", "2.1.0");
            }
        }
        var checker = new UpdateChecker();

        Assert.True(checker.MoveToNextDevice());
        IVersionProbe device = checker.CurrentDevice;
        Assert.IsType<LicenseManager2>(device);
        Assert.Equal("SN-1", device.SerialNumber);
        Assert.Equal("R10", device.HardwareCode);
        Assert.Equal("R10 Receiver", device.Family);
        Assert.Equal("Receiver", device.LicensingMethod);
        Assert.Equal(new Version(2, 1, 0), device.GetTargetVersion("installer_data", "firmware", ""));
        // A location with no matching component reads as 0.0.0, three parts, not four.
        Assert.Equal(new Version(0, 0, 0), device.GetTargetVersion("installer_data", "other", ""));
        // The pass consumes the installer data: its key is gone from the registry.
        Assert.Null(Registry.CurrentUser.OpenSubKey(NotifierSetup.SettingsKey + @"\Receiver"));

        // The Standard slot has no installer data, so the walk goes on to the tablet detector.
        Assert.True(checker.MoveToNextDevice());
        Assert.IsType<TabletDetector>(checker.CurrentDevice);

        checker.DisposeDevices();
        // The device object kept from before answers 0.0.0 once DisposeDevices has run, so its
        // component data no longer holds the firmware version.
        Assert.Equal(new Version(0, 0, 0), device.GetTargetVersion("installer_data", "firmware", ""));
    }
}
