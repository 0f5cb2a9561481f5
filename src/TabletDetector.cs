using System;
using System.IO;
using System.ComponentModel;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

public class TabletDetector : IVersionProbe
{
	/// <summary>
	/// Per-instance caches for the lazily computed properties; null means not yet resolved.
	/// </summary>
	private string productId;
	private string modelName;
	private string deviceClass;
	private string serialNumber;
	/// <summary>
	/// Shared by all instances, so the license helper is consulted once per process rather than
	/// once per detector.
	/// </summary>
	private static bool isGenericTablet;
	private static bool genericTabletChecked;

	/// <summary>
	/// Needs no setup, because every lookup happens lazily on the first property read.
	/// </summary>
	public void Prepare()
	{
	}
	/// <summary>
	/// The first registry override set to DWORD 1 wins, in the order Yuma, 71G, TDC510, TDC810,
	/// Fireball. Otherwise the license manager's code picks the id. If the license manager does not
	/// recognise the device, the id is GenericTablet when the license helper reports a valid
	/// license and Emulator when it does not. Exceptions other than LicenseException propagate and
	/// leave the field null, so the next read retries the whole sequence.
	/// </summary>
	private string ProductId
	{
		get
		{
			if (this.productId == null)
			{
				try
				{
					if (IsYumaOverridden())
					{
						this.productId = "Yuma";
					}
					else
					{
						if (IsTablet71GOverridden())
						{
							this.productId = "71G";
						}
						else
						{
							if (IsTdc510Overridden())
							{
								this.productId = "TDC510";
							}
							else
							{
								if (IsTdc810Overridden())
								{
									this.productId = "TDC810";
								}
								else
								{
									if (IsFireballOverridden())
									{
										this.productId = "Fireball";
									}
									else
									{
										int code = 0;
										if (LicenseManager.IsBrimetoTablet(out code))
										{
											// Codes 1 to 12 map to fixed ids, so code 4 gives
											// "TDC510". Any other code the license manager accepts
											// still counts as a tablet and becomes GenericTablet.
											switch (code)
											{
											case 1:
												this.productId = "Yuma";
												break;
											case 2:
												this.productId = "71G";
												break;
											case 3:
												this.productId = "Fireball";
												break;
											case 4:
												this.productId = "TDC510";
												break;
											case 5:
												this.productId = "TDC810";
												break;
											case 6:
												this.productId = "BONE";
												break;
											case 7:
												this.productId = "T10";
												break;
											case 8:
												this.productId = "VERSO12";
												break;
											case 9:
												this.productId = "GB7";
												break;
											case 10:
												this.productId = "TORR";
												break;
											case 11:
												this.productId = "TTAB";
												break;
											case 12:
												this.productId = "GSKL";
												break;
											default:
												this.productId = "GenericTablet";
												break;
											}
										}
										else
										{
											if (IsGenericTablet())
											{
												this.productId = "GenericTablet";
											}
											else
											{
												this.productId = "Emulator";
											}
										}
									}
								}
							}
						}
					}
				}
				catch (LicenseManager.LicenseException ex)
				{
					string message = ex.Message + " " + ex.FailureReason.ToString();
					FileLogger.Write(FileLogger.LogType.ERROR, message);
					// Caching the fallback means a failing license check is logged and run only
					// once per instance.
					this.productId = "GenericTablet";
				}
			}
			return this.productId;
		}
	}
	/// <summary>
	/// The first read triggers full detection through ProductId. Family can still say "Brimeto
	/// Tablet" while this says "GenericTablet", as it does for "TDC510".
	/// </summary>
	public string HardwareCode
	{
		get
		{
			if (this.modelName == null)
			{
				string id = this.ProductId;
				// Only these three ids are reported as their own model name. All other tablets,
				// including the remaining recognised Brimeto models, are reported as
				// "GenericTablet".
				if (id == "Yuma" || id == "71G" || id == "Emulator")
				{
					// ProductId is already cached by this point, so this second read returns the
					// same id checked above.
					this.modelName = this.ProductId;
				}
				else
				{
					this.modelName = "GenericTablet";
				}
			}
			return this.modelName;
		}
	}
	/// <summary>
	/// Each of the twelve Brimeto ids listed below, whether it came from an override or a license
	/// code, maps to "Brimeto Tablet". GenericTablet and Emulator fall to the default.
	/// </summary>
	public string Family
	{
		get
		{
			if (this.deviceClass == null)
			{
				string id = this.ProductId;
				switch (id)
				{
				case "Yuma":
				case "71G":
				case "Fireball":
				case "TDC510":
				case "TDC810":
				case "BONE":
				case "T10":
				case "VERSO12":
				case "GB7":
				case "TORR":
				case "TTAB":
				case "GSKL":
					this.deviceClass = "Brimeto Tablet";
					break;
				default:
					this.deviceClass = "Windows Computer";
					break;
				}
			}
			return this.deviceClass;
		}
	}
	/// <summary>
	/// A LicenseException caches "Unknown". If the license manager returns null, the field stays
	/// null and the next read asks again.
	/// </summary>
	public string SerialNumber
	{
		get
		{
			if (this.serialNumber == null)
			{
				try
				{
					this.serialNumber = LicenseManager.GetSerialNumberText();
				}
				catch (LicenseManager.LicenseException ex)
				{
					string message = "SerialNumber Exception: " + ex.Message + " " + ex.FailureReason.ToString();
					FileLogger.Write(FileLogger.LogType.ERROR, message);
					this.serialNumber = "Unknown";
				}
			}
			return this.serialNumber;
		}
	}
	public string LicensingMethod
	{
		get
		{
			return "Standard";
		}
	}
	/// <summary>
	/// Reads the key in the process's default registry view and closes it before inspecting the
	/// value. The four methods that follow use the same pattern, each with a different value name.
	/// </summary>
	private static bool IsYumaOverridden()
	{
		RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Brimeto\\Brimeto Access");
		if (key != null)
		{
			object value = key.GetValue("YumaOverride");
			key.Close();
			if (value != null)
			{
				// Only a REG_DWORD of 1 is an override; any other value or type means no override.
				return value is int && (int)value == 1;
			}
		}
		return false;
	}
	private static bool IsTablet71GOverridden()
	{
		RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Brimeto\\Brimeto Access");
		if (key != null)
		{
			object value = key.GetValue("Tablet71G_Override");
			key.Close();
			if (value != null)
			{
				return value is int && (int)value == 1;
			}
		}
		return false;
	}
	private static bool IsTdc510Overridden()
	{
		RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Brimeto\\Brimeto Access");
		if (key != null)
		{
			object value = key.GetValue("TabletTDC510_Override");
			key.Close();
			if (value != null)
			{
				return value is int && (int)value == 1;
			}
		}
		return false;
	}
	private static bool IsTdc810Overridden()
	{
		RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Brimeto\\Brimeto Access");
		if (key != null)
		{
			object value = key.GetValue("TabletTDC810_Override");
			key.Close();
			if (value != null)
			{
				return value is int && (int)value == 1;
			}
		}
		return false;
	}
	private static bool IsFireballOverridden()
	{
		RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Brimeto\\Brimeto Access");
		if (key != null)
		{
			object value = key.GetValue("TabletFireball_Override");
			key.Close();
			if (value != null)
			{
				return value is int && (int)value == 1;
			}
		}
		return false;
	}
	/// <summary>
	/// The result is stored in the static fields, so every detector in the process sees the first
	/// answer.
	/// </summary>
	private static bool IsGenericTablet()
	{
		if (!genericTabletChecked)
		{
			isGenericTablet = LicenseHelper.HasValidLicense();
			genericTabletChecked = true;
		}
		return isGenericTablet;
	}
	/// <summary>
	/// A type string outside the four handled here, or any failed lookup, returns 0.0.0.0. Callers
	/// therefore cannot tell a missing target from one whose version really is 0.0.0.0.
	/// </summary>
	public System.Version GetTargetVersion(string type, string target_version_location, string target_version_additional_registry_path)
	{
		if (type == "local_path")
		{
			string basePath = string.Empty;
			if (!string.IsNullOrEmpty(target_version_additional_registry_path))
			{
				// Registry paths are read as hive\subkey...\value. The first segment names the
				// hive and the last names the value.
				string[] parts = target_version_additional_registry_path.Split(new char[] { '\\' });
				if (parts.Length >= 2)
				{
					// Example: "HKEY_LOCAL_MACHINE\Software\App\InstallDir" becomes
					// "Software\App\InstallDir". The last backslash is at index 12, so Remove(12)
					// leaves "Software\App", and "InstallDir" is the value name.
					string subKeyPath = target_version_additional_registry_path.Replace(parts[0] + "\\", "");
					// Without the Math.Max guard, a path with no backslash left would make
					// Remove(-1) throw. The guard makes it Remove(0) instead, which gives an empty
					// subkey.
					subKeyPath = subKeyPath.Remove(Math.Max(subKeyPath.LastIndexOf('\\'), 0));
					RegistryKey key = null;
					try
					{
						string hive = parts[0];
						if (hive == "HKEY_LOCAL_MACHINE")
						{
							key = Registry.LocalMachine.OpenSubKey(subKeyPath);
						}
						else if (hive == "HKEY_LOCAL_MACHINE_64Bit")
						{
							key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
							if (key != null)
							{
								key = key.OpenSubKey(subKeyPath);
							}
						}
						else if (hive == "HKEY_LOCAL_MACHINE_64BitOr32Bit")
						{
							// On a 64-bit OS the 64-bit view is tried first. The default view is
							// used only when the subkey cannot be opened there, not when the value
							// is missing.
							if (Environment.Is64BitOperatingSystem)
							{
								key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
								if (key != null)
								{
									key = key.OpenSubKey(subKeyPath);
								}
								if (key == null)
								{
									key = Registry.LocalMachine.OpenSubKey(subKeyPath);
								}
							}
							else
							{
								key = Registry.LocalMachine.OpenSubKey(subKeyPath);
							}
						}
						else if (hive == "HKEY_CURRENT_USER")
						{
							key = Registry.CurrentUser.OpenSubKey(subKeyPath);
						}
						else if (hive == "HKEY_USERS")
						{
							key = Registry.Users.OpenSubKey(subKeyPath);
						}
						else if (hive == "HKEY_CLASSES_ROOT")
						{
							key = Registry.ClassesRoot.OpenSubKey(subKeyPath);
						}
						if (key != null)
						{
							object value = key.GetValue(parts[parts.Length - 1]);
							if (value != null)
							{
								string text = value.ToString();
								if (text != null)
								{
									basePath = text;
									// A separator is appended so the relative location joins
									// cleanly: "C:\App" plus "bin\x.exe" gives "C:\App\bin\x.exe".
									if (basePath.Length > 0 && basePath[basePath.Length - 1] != '\\')
									{
										basePath = basePath + "\\";
									}
								}
							}
							else
							{
								FileLogger.Write(FileLogger.LogType.ERROR, "Failed to read registry info from reg=" + target_version_additional_registry_path);
							}
						}
						else
						{
							FileLogger.Write(FileLogger.LogType.ERROR, "Failed to read registry info from reg=" + target_version_additional_registry_path);
						}
					}
					finally
					{
						if (key != null)
						{
							key.Close();
						}
					}
				}
				else
				{
					FileLogger.Write(FileLogger.LogType.ERROR, "Not enough elements in the registry path, reg=" + target_version_additional_registry_path);
				}
			}
			// When no registry path was given or it could not be read, basePath stays empty and
			// target_version_location is used as a path on its own.
			System.Version version = null;
			if (File.Exists(basePath + target_version_location) && FileVersionScanner.GetFileVersion(basePath + target_version_location, ref version))
			{
				return version;
			}
		}
		else if (type == "local_registry")
		{
			// Here the registry value holds a file path, and the version comes from that file.
			string[] parts = target_version_location.Split(new char[] { '\\' });
			if (parts.Length >= 2)
			{
				// With exactly two parts, such as "HKEY_CURRENT_USER\Ver", the subkey is empty and
				// the value is read from the hive itself.
				string subKeyPath = target_version_location.Replace(parts[0] + "\\", "");
				subKeyPath = subKeyPath.Remove(Math.Max(subKeyPath.LastIndexOf('\\'), 0));
				RegistryKey primaryKey = null;
				RegistryKey fallbackKey = null;
				try
				{
					switch (parts[0])
					{
					case "HKEY_LOCAL_MACHINE":
						primaryKey = Registry.LocalMachine.OpenSubKey(subKeyPath);
						break;
					case "HKEY_LOCAL_MACHINE_64Bit":
						primaryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
						if (primaryKey != null)
						{
							primaryKey = primaryKey.OpenSubKey(subKeyPath);
						}
						break;
					case "HKEY_LOCAL_MACHINE_64BitOr32Bit":
						if (Environment.Is64BitOperatingSystem)
						{
							primaryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
							if (primaryKey != null)
							{
								primaryKey = primaryKey.OpenSubKey(subKeyPath);
							}
							// Unlike local_path, the default view is opened as well and used
							// whenever the 64-bit key yields no version, including when the value
							// is absent or its file is missing.
							fallbackKey = Registry.LocalMachine.OpenSubKey(subKeyPath);
						}
						else
						{
							primaryKey = Registry.LocalMachine.OpenSubKey(subKeyPath);
						}
						break;
					case "HKEY_CURRENT_USER":
						primaryKey = Registry.CurrentUser.OpenSubKey(subKeyPath);
						break;
					case "HKEY_USERS":
						primaryKey = Registry.Users.OpenSubKey(subKeyPath);
						break;
					case "HKEY_CLASSES_ROOT":
						primaryKey = Registry.ClassesRoot.OpenSubKey(subKeyPath);
						break;
					// Despite the order in the hive name, local machine is the primary key and
					// current user the fallback.
					case "HKEY_CURRENT_USER_OR_LOCAL_MACHINE":
						primaryKey = Registry.LocalMachine.OpenSubKey(subKeyPath);
						fallbackKey = Registry.CurrentUser.OpenSubKey(subKeyPath);
						break;
					}
					// ReadFileVersion accepts a null key, so an unknown hive name or a missing
					// subkey simply produces null here.
					System.Version version = this.ReadFileVersion(primaryKey, parts[parts.Length - 1]);
					if (version == null)
					{
						version = this.ReadFileVersion(fallbackKey, parts[parts.Length - 1]);
					}
					if (version != null)
					{
						return version;
					}
				}
				finally
				{
					if (primaryKey != null)
					{
						primaryKey.Close();
					}
					if (fallbackKey != null)
					{
						fallbackKey.Close();
					}
				}
			}
			else
			{
				FileLogger.Write(FileLogger.LogType.ERROR, "Not enough elements in the registry path, reg=" + target_version_location);
			}
		}
		else if (type == "local_registry_version")
		{
			// Same path parsing and hive handling as local_registry, but the value itself is the
			// version text.
			string[] parts = target_version_location.Split(new char[] { '\\' });
			if (parts.Length >= 2)
			{
				string subKeyPath = target_version_location.Replace(parts[0] + "\\", "");
				subKeyPath = subKeyPath.Remove(Math.Max(subKeyPath.LastIndexOf('\\'), 0));
				RegistryKey primaryKey = null;
				RegistryKey fallbackKey = null;
				try
				{
					switch (parts[0])
					{
					case "HKEY_LOCAL_MACHINE":
						primaryKey = Registry.LocalMachine.OpenSubKey(subKeyPath);
						break;
					case "HKEY_LOCAL_MACHINE_64Bit":
						primaryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
						if (primaryKey != null)
						{
							primaryKey = primaryKey.OpenSubKey(subKeyPath);
						}
						break;
					case "HKEY_LOCAL_MACHINE_64BitOr32Bit":
						if (Environment.Is64BitOperatingSystem)
						{
							primaryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
							if (primaryKey != null)
							{
								primaryKey = primaryKey.OpenSubKey(subKeyPath);
							}
							fallbackKey = Registry.LocalMachine.OpenSubKey(subKeyPath);
						}
						else
						{
							primaryKey = Registry.LocalMachine.OpenSubKey(subKeyPath);
						}
						break;
					case "HKEY_CURRENT_USER":
						primaryKey = Registry.CurrentUser.OpenSubKey(subKeyPath);
						break;
					case "HKEY_USERS":
						primaryKey = Registry.Users.OpenSubKey(subKeyPath);
						break;
					case "HKEY_CLASSES_ROOT":
						primaryKey = Registry.ClassesRoot.OpenSubKey(subKeyPath);
						break;
					case "HKEY_CURRENT_USER_OR_LOCAL_MACHINE":
						primaryKey = Registry.LocalMachine.OpenSubKey(subKeyPath);
						fallbackKey = Registry.CurrentUser.OpenSubKey(subKeyPath);
						break;
					}
					System.Version version = this.ReadVersionValue(primaryKey, parts[parts.Length - 1]);
					if (version == null)
					{
						version = this.ReadVersionValue(fallbackKey, parts[parts.Length - 1]);
					}
					if (version != null)
					{
						return version;
					}
				}
				finally
				{
					if (primaryKey != null)
					{
						primaryKey.Close();
					}
					if (fallbackKey != null)
					{
						fallbackKey.Close();
					}
				}
			}
			else
			{
				FileLogger.Write(FileLogger.LogType.ERROR, "Not enough elements in the registry path, reg=" + target_version_location);
			}
		}
		else if (type == "local_language")
		{
			// Mirrors local_path, except that HKEY_LOCAL_MACHINE_64BitOr32Bit is not accepted.
			// That hive leaves key null and is logged as a read failure.
			string languagePath = string.Empty;
			if (!string.IsNullOrEmpty(target_version_additional_registry_path))
			{
				string[] parts = target_version_additional_registry_path.Split(new char[] { '\\' });
				if (parts.Length >= 2)
				{
					string subKeyPath = target_version_additional_registry_path.Replace(parts[0] + "\\", "");
					subKeyPath = subKeyPath.Remove(Math.Max(subKeyPath.LastIndexOf('\\'), 0));
					RegistryKey key = null;
					try
					{
						string hive = parts[0];
						if (hive == "HKEY_LOCAL_MACHINE")
						{
							key = Registry.LocalMachine.OpenSubKey(subKeyPath);
						}
						else if (hive == "HKEY_LOCAL_MACHINE_64Bit")
						{
							key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
							if (key != null)
							{
								key = key.OpenSubKey(subKeyPath);
							}
						}
						else if (hive == "HKEY_CURRENT_USER")
						{
							key = Registry.CurrentUser.OpenSubKey(subKeyPath);
						}
						else if (hive == "HKEY_USERS")
						{
							key = Registry.Users.OpenSubKey(subKeyPath);
						}
						else if (hive == "HKEY_CLASSES_ROOT")
						{
							key = Registry.ClassesRoot.OpenSubKey(subKeyPath);
						}
						if (key != null)
						{
							object value = key.GetValue(parts[parts.Length - 1]);
							if (value != null)
							{
								string text = value.ToString();
								if (text != null)
								{
									languagePath = text;
									if (languagePath.Length > 0 && languagePath[languagePath.Length - 1] != '\\')
									{
										languagePath = languagePath + "\\";
									}
								}
							}
							else
							{
								FileLogger.Write(FileLogger.LogType.ERROR, "Failed to read registry info from reg=" + target_version_additional_registry_path);
							}
						}
						else
						{
							FileLogger.Write(FileLogger.LogType.ERROR, "Failed to read registry info from reg=" + target_version_additional_registry_path);
						}
					}
					finally
					{
						if (key != null)
						{
							key.Close();
						}
					}
				}
				else
				{
					FileLogger.Write(FileLogger.LogType.ERROR, "Not enough elements in the registry path, reg=" + target_version_additional_registry_path);
				}
			}
			System.Version version = null;
			if (File.Exists(languagePath + target_version_location) && FileVersionScanner.GetFileVersion(languagePath + target_version_location, ref version))
			{
				return version;
			}
		}
		// Reached when the type is unknown or when every lookup for the type failed.
		return new System.Version("0.0.0.0");
	}
	/// <summary>
	/// Returns null for a null key, a missing value, a nonexistent file or a scanner failure, which
	/// lets the caller move on to its fallback key.
	/// </summary>
	private System.Version ReadFileVersion(RegistryKey key, string valueName)
	{
		if (key != null)
		{
			object value = key.GetValue(valueName);
			if (value != null)
			{
				// Quotes are removed so a quoted path such as "C:\App\a.exe" passes File.Exists.
				string path = value.ToString().Replace("\"", "");
				if (path != null)
				{
					if (File.Exists(path))
					{
						System.Version version = null;
						if (FileVersionScanner.GetFileVersion(path, ref version))
						{
							return version;
						}
					}
				}
			}
		}
		return null;
	}
	/// <summary>
	/// Parses the value's text as a Version, which needs two to four numeric parts. For example,
	/// "10.2.3" gives 10.2.3.
	/// </summary>
	private System.Version ReadVersionValue(RegistryKey key, string valueName)
	{
		if (key != null)
		{
			object value = key.GetValue(valueName);
			if (value != null)
			{
				// Text that is not a dotted version, such as "5", gives null, so the fallback is read.
				System.Version version;
				return System.Version.TryParse(value.ToString(), out version) ? version : null;
			}
		}
		return null;
	}
}
