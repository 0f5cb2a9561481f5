using System;
using Microsoft.Win32;

public class UpdateCheckSettings
{
    public readonly int SecondsPerMinute = 60;
    public readonly int SecondsPerHour = 3600;
    /// <summary>
    /// 86400 seconds.
    /// </summary>
    public readonly int SecondsPerDay = (3600 * 24);

    public readonly int DefaultCheckIntervalInDays = 7;
    public readonly int DefaultIntervalInMinutes = 40;

    public bool IsEnabled { get; protected set; } = false;

    private readonly string CheckIntervalInDaysKeyName = "CheckIntervalInDays";

    private string registryPath = string.Empty;

    public UpdateCheckSettings(string companyName, string installerApplicationName)
    {
        registryPath = string.Format(@"Software\{0}\{1} Notifier", companyName, installerApplicationName);
        // Writes the default of 7 days to the registry only when no value exists, so a user-set
        // interval is kept.
        CheckIntervalInDays = DefaultCheckIntervalInDays;
    }

    public string LastCheckUtc
    {
        set
        {
            RegistryKey registryKey = GetOrCreateNotifierRegistryKey(true);
            try { registryKey.SetValue("LastCheckDateTimeUTC", value, RegistryValueKind.String); }
            catch { }       // It would be bad if we fail to write his value, but when this happens we would just have to try again the next time the application starts
            registryKey.Close();
        }
    }

    public string LastCheckText
    {
        set
        {
            RegistryKey registryKey = GetOrCreateNotifierRegistryKey(true);
            try { registryKey.SetValue("LastCheckDateTime", value, RegistryValueKind.String); }
            catch { }
            registryKey.Close();
        }
    }

    /// <summary>
    /// Attempt to get the value of LastCheckTicks from the registry. This is used to know when the last 
    /// check for updates was done. If the registry value is not set, the ticks of the date one year ago are stored and returned,
    /// so that the caller treats the check as due.
    /// </summary>
    public long LastCheckTime
    {
        set
        {
            RegistryKey registryKey = GetOrCreateNotifierRegistryKey(true);
            try
            {
                registryKey.SetValue("LastCheckTicks", value, RegistryValueKind.QWord);
            }
            catch { }
            registryKey.Close();
        }

        get
        {
            #region local-function
            // Default when the value is absent: now minus 365 days in UTC ticks, so the next check
            // is always due.
            long GetUtcTicksDaysAgo(int daysAgo) {
                return DateTime.UtcNow.AddDays(-daysAgo).Ticks;
            }

            #endregion
            RegistryKey registryKey = GetOrCreateNotifierRegistryKey(false);
            long lastCheckTicks = GetUtcTicksDaysAgo(365);
            // A missing value returns null and the unboxing cast throws NullReferenceException,
            // which is how absence is detected; the default is then persisted.
            try { lastCheckTicks = (long)registryKey.GetValue("LastCheckTicks") ; }
            catch (NullReferenceException)
            {
                // this happens when the value is not already present.
                registryKey.Close();
                registryKey = GetOrCreateNotifierRegistryKey(true);
                registryKey.SetValue("LastCheckTicks", lastCheckTicks, RegistryValueKind.QWord);
            }
            // Re-read after the possible write so the returned value always comes from the
            // registry.
            lastCheckTicks = (long)registryKey.GetValue("LastCheckTicks");
            registryKey.Close();
            return lastCheckTicks;
        }
    }

    /// <summary>
    /// The check updates frequency in seconds, read from the value in minutes
    /// </summary>
    public int CheckIntervalInSeconds
    {
        get
        {
            // Default when the value is missing is 3600 seconds (one hour) and IsEnabled stays
            // false.
            int checkInterval = this.SecondsPerHour;

            IsEnabled = false;

            RegistryKey registryKey = GetOrCreateNotifierRegistryKey(false);

            try
            {
                // IsEnabled becomes true only when CheckIntervalInMinutes exists. Values 0 or
                // above 60 fall back to 3 minutes, so 90 gives 180 seconds and 15 gives 900;
                // negative values pass through.
                checkInterval = (int)registryKey.GetValue("CheckIntervalInMinutes");
                IsEnabled = true;
                if (checkInterval == 0 || checkInterval > 60)
                    checkInterval = 3;
                checkInterval *= SecondsPerMinute;       // must return result in seconds/ not minutes
            }
            catch (NullReferenceException) { }

            registryKey.Close();

            return checkInterval;
        }
    }

    public int CheckIntervalInDays
    {
        get
        {
            RegistryKey registryKey = GetOrCreateNotifierRegistryKey(false);

            int checkIntervalInDays = DefaultCheckIntervalInDays;
            try
            {
                // A missing value leaves the default of 7; a value stored with a non-DWORD kind
                // makes the cast throw InvalidCastException, which is not caught.
                checkIntervalInDays = (int)registryKey.GetValue(CheckIntervalInDaysKeyName);
            }
            catch (NullReferenceException) { }
            registryKey.Close();
            return checkIntervalInDays;
        }
        private set
        {
            RegistryKey registryKey = GetOrCreateNotifierRegistryKey(false);
            if (registryKey.GetValue(CheckIntervalInDaysKeyName) == null)
            {
                registryKey.Close();
                registryKey = GetOrCreateNotifierRegistryKey(true);
                registryKey.SetValue(CheckIntervalInDaysKeyName, value, RegistryValueKind.DWord);
            }
            registryKey.Close();
        }
    }

    public string LocalUpdatesXmlPath
    {
        get
        {
            string configPath = string.Empty;
            RegistryKey registryKey = GetOrCreateNotifierRegistryKey(false);
            // Returns null, not empty, when the key exists without this value.
            try { configPath = (string)registryKey.GetValue("PathToLocalUpdatesXml"); }
            catch (NullReferenceException) { }
            registryKey.Close();
            return configPath;
        }
    }

    /// <summary>
    /// Get (create if not existing) the registry key that represents the Notifier in our settings
    /// </summary>
    /// <param name="writable">desired access</param>
    /// <returns>the registry key that represents the Notifier in our settings</returns>
    private RegistryKey GetOrCreateNotifierRegistryKey(bool writable)
    {
        // CreateSubKey returns a writable key, so a freshly created key is writable even when read
        // access was requested.
        RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(registryPath, writable);
        // if we failed to open the key, we create it
        if (registryKey == null)
            registryKey = Registry.CurrentUser.CreateSubKey(registryPath);
        return registryKey;
    }
}
