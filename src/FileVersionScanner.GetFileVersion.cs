using System;
using System.Diagnostics;
using System.IO;

public partial class FileVersionScanner
{
    /// <summary>
    /// Reads the file version (major.minor.build.private) from the file's version resource.
    /// </summary>
    /// <returns>False when the file does not exist or has no version resource.</returns>
    public static bool GetFileVersion(string fileName, ref Version version)
    {
        if (!File.Exists(fileName))
        {
            return false;
        }

        FileVersionInfo info = FileVersionInfo.GetVersionInfo(fileName);
        if (info.FileVersion == null)
        {
            return false;
        }

        version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        return true;
    }
}
