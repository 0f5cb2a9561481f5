/*
 * Reads one device's installer data from HKEY_CURRENT_USER under Software\{company}\{application}
 * Notifier\{licensing method}: the serial number, the device type and its display name, and one
 * subkey per component under Components. The constructor builds that path and calls Prepare, which
 * clears the earlier state and can be called again to reread the registry. Each component is
 * stored under a key made by ComponentInfo.BuildKey, and GetTargetVersion rebuilds that key from
 * the caller's values to look up the installed version.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

/// <summary>
/// Notifier specific device data
/// 
/// Reads the device identity and the installed components with their versions from the installer data in the registry
/// </summary>
public class LicenseManager2 : IVersionProbe
{
	/// <summary>
	/// This becomes true once the Components key opens, even if no component passes the checks in
	/// Prepare.
	/// </summary>
	public bool ComponentsFound;
	/// <summary>
	/// Entries are keyed by the type|location|registry string from BuildKey, not by the component's
	/// subkey name.
	/// </summary>
	public Dictionary<string, LicenseManager2.ComponentInfo> Components = new Dictionary<string, LicenseManager2.ComponentInfo>(10);
	private string _serialNumber = string.Empty;
	private string _deviceType = string.Empty;
	private string _deviceTypeDisplayName = string.Empty;
	private string _licensingMethod = string.Empty;
	private string InstallerDataRegistryKeyPath = string.Empty;

	/// <summary>
	/// 
	/// </summary>
	/// <param name="companyName"></param>
	/// <param name="installerApplicationName"></param>
	/// <param name="licensingMethod"></param>
	public LicenseManager2(string companyName, string installerApplicationName, string licensingMethod)
	{
		_licensingMethod = licensingMethod;
		InstallerDataRegistryKeyPath = string.Format(@"Software\{0}\{1} Notifier\{2}", companyName, installerApplicationName, licensingMethod);
		Prepare();
	}

	/// <summary>
	/// 
	/// </summary>
	public void Prepare()
	{
		ComponentsFound = false;

		RegistryKey registryKey = null;

		string prefix;

		_serialNumber = string.Empty;
		_deviceType = string.Empty;
		_deviceTypeDisplayName = string.Empty;
		Components.Clear();

		// Read registry entries with BaseKeyPath
		registryKey = Registry.CurrentUser.OpenSubKey(InstallerDataRegistryKeyPath);
		// If there is no installer key, the device stays empty: the fields are empty strings and
		// ComponentsFound is false.
		if (registryKey == null)
			return;

		// Make a copy of the installer data 

		_serialNumber = registryKey.GetValue("SerialNumber") as string;
		_deviceType = registryKey.GetValue("DeviceType") as string;
		_deviceTypeDisplayName = registryKey.GetValue("DeviceTypeDisplayName") as string;

		// GetValue gives null for a missing value, and "as string" gives null for a value that is
		// not a string. Either case can leave SerialNumber or HardwareCode null rather than empty,
		// and no components are read.
		if (_serialNumber == null || _deviceType == null)
			return;
		prefix = InstallerDataRegistryKeyPath + "\\Components";
		registryKey = Registry.CurrentUser.OpenSubKey(prefix);
		if (registryKey == null)
			return;

		ComponentsFound = true;
		string[] componentProductsArray = registryKey.GetSubKeyNames();
		foreach (string productKey in componentProductsArray)
		{
			// Get values from sub-key
			RegistryKey subKey = Registry.CurrentUser.OpenSubKey(string.Format("{0}\\{1}", prefix, productKey));
			if (subKey == null)
				continue;

			ComponentInfo component = new ComponentInfo();
			component.Key = productKey;
			component.Location = subKey.GetValue("target_version_location") as string;
			component.LocationAtType = subKey.GetValue("target_version_location@type") as string;
			component.LocationAtRegistry = subKey.GetValue("target_version_location@registry") as string;

			string versionInstalled = subKey.GetValue("VersionInstalled") as string;
			// For example, type "file", location "C:\a.exe" and no registry value give the key
			// "file|C:\a.exe|".
			string componentKey = ComponentInfo.BuildKey(component.LocationAtType, component.Location, component.LocationAtRegistry);

			// Components with no VersionInstalled value, or with all three location values
			// missing, are skipped. Version.Parse throws on text such as "1" or "abc", and that
			// exception propagates out of Prepare. A later subkey with the same built key replaces
			// an earlier one.
			if (versionInstalled != null && componentKey != null)
			{
				component.Version = System.Version.Parse(versionInstalled);
				Components[componentKey] = component;
			}
		}
	}

	public string SerialNumber
	{
		get { return _serialNumber; }
	}

	public string HardwareCode
	{
		get { return _deviceType; }
	}

	public string Family
	{
		get { return _deviceTypeDisplayName; }
	}

	public string LicensingMethod
	{
		get { return _licensingMethod; }
	}

	/// <summary>
	/// 
	/// </summary>
	/// <param name="type"></param>
	/// <param name="target_version_location"></param>
	/// <param name="target_version_additional_registry_path"></param>
	/// <returns></returns>
	public System.Version GetTargetVersion(string type, string target_version_location, string target_version_additional_registry_path)
	{
		// The arguments must come in BuildKey's order (type, location, registry) to match the keys
		// that Prepare stored.
		string value = ComponentInfo.BuildKey(type, target_version_location, target_version_additional_registry_path);
		if (value != null)
		{
			if (Components.ContainsKey(value))
			{
				return Components[value].Version;
			}
		}

		return new Version(0, 0, 0);
	}

	/// <summary>
	/// Releases the components this device holds
	/// </summary>
	public void Dispose()
	{
		Components.Clear();
	}

	/// <summary>
	/// Removes this device from the installer data registry
	/// </summary>
	public void DeleteLicenseKey()
	{
		// Exceptions are swallowed, for example when the key does not exist. The values already
		// read stay in memory until Prepare runs again.
		try { Registry.CurrentUser.DeleteSubKeyTree(InstallerDataRegistryKeyPath); } catch (Exception) { };
	}

	public class ComponentInfo
	{
		private string key;
		private string location;
		private string locationAtType;
		private string locationAtRegistry;
		private System.Version version;

		public string Key
		{
			get { return key; }
			set { key = value; }
		}

		public string Location
		{
			get { return location; }
			set { location = value; }
		}

		public string LocationAtType
		{
			get { return locationAtType; }
			set { locationAtType = value; }
		}

		public string LocationAtRegistry
		{
			get { return locationAtRegistry; }
			set { locationAtRegistry = value; }
		}

		public System.Version Version
		{
			get { return version; }
			set { version = value; }
		}

		/// <summary>
		/// Joins type, location and registry location with '|'; returns null when all of them are missing or empty
		/// </summary>
		public static string BuildKey(string locationAtType, string location, string locationAtRegistry)
		{
			string result = "";
			if (locationAtType != null)
				result = result + locationAtType;
			result = result + "|";
			if (location != null)
				result = result + location;
			result = result + "|";
			if (locationAtRegistry != null)
				result = result + locationAtRegistry;
			// A null part adds nothing, so with all three missing or empty the result is just "||"
			// (length 2) and null is returned. Any non-empty part makes the result longer.
			if (result.Length <= 2)
				return null;
			return result;
		}
	}
}
