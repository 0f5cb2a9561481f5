/*
 * Reads settings given on the command line as /Name=value, each public accessor naming one setting
 * and the UpdateInstaller field it falls back to when no argument carries it.
 */
using System;

/// <summary>
/// Values given on the command line as /Name=value; an absent one falls back to what Program.Main configured.
/// </summary>
public static class CommandLineArguments
{
    public static string ApplicationName()
    {
        return GetValue("ApplicationName", UpdateInstaller.NotifierTitle);
    }

    public static string BaseURL()
    {
        return GetValue("BaseURL", UpdateInstaller.UpdatesServer);
    }

    public static string ExecutableName()
    {
        return GetValue("ExecutableName", UpdateInstaller.GetInstalledExePath());
    }

    public static string ConfigFilename()
    {
        return GetValue("ConfigFilename", UpdateInstaller.CompanyName);
    }

    public static string LocalUpdatesFilename()
    {
        return GetValue("LocalUpdatesFilename", UpdateInstaller.InstallerApplicationName);
    }

    private static string GetValue(string name, string defaultValue)
    {
        string prefix = "/" + name + "=";
        foreach (string argument in Environment.GetCommandLineArgs())
        {
            if (argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return argument.Substring(prefix.Length);
            }
        }
        return defaultValue;
    }
}
