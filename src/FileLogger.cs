using System.IO;

/// <summary>
/// Appends one line per call (time, type, message) to the notifier's log file in the local app-data folder.
/// </summary>
public static class FileLogger
{
    public enum LogType
    {
        ERROR,
        INFO
    }

    public static void Write(LogType logType, string message)
    {
        string line = string.Format("{0} {1} {2}\r\n", LicenseHelper.CurrentTime.ToString(LicenseHelper.DisplayDateFormat), logType, message);
        File.AppendAllText(LicenseHelper.GetLocalAppDataPath() + "Notifier.log", line);
    }
}
