/*
 * Declares imports from the Win32 version.dll and scans system32. CheckWindowsDlls calls
 * GetFileVersion for one fixed path, then for every file there with a .dll extension. It reuses
 * one version variable, passed by reference, and writes it to the trace output after each call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Reads the version information of files.
/// </summary>
public partial class FileVersionScanner
{
    [DllImport("version.dll", EntryPoint = "GetFileVersionInfoSize")]
    private static extern int GetFileVersionInfoSize(string fileName, out int handle);

    [DllImport("version.dll", EntryPoint = "GetFileVersionInfo")]
    private static extern int GetFileVersionInfo(string fileName, int handle, int length, [Out] byte[] data);

    [DllImport("version.dll", EntryPoint = "VerQueryValue")]
    private static extern unsafe int VerQueryValue([In] byte[] block, string subBlock, out byte* buffer, out uint length);

    /// <summary>
    /// Same entry point as above, differing only in the out pointer type, so callers can read the
    /// returned data as shorts.
    /// </summary>
    [DllImport("version.dll", EntryPoint = "VerQueryValue")]
    private static extern unsafe int VerQueryValue([In] byte[] block, string subBlock, out short* buffer, out uint length);

    /// <summary>
    /// Reads the versions of all DLLs in the Windows system directory.
    /// </summary>
    public static void CheckWindowsDlls()
    {
        Version version = null;
        GetFileVersion("C:\\temp\\ir32_32.dll", ref version);

        FileInfo[] files = new DirectoryInfo("c:\\windows\\system32").GetFiles();

        for (int i = 0; i < files.Length; i++)
        {
            FileInfo file = files[i];

            // ToLower makes the match case-insensitive, so ".DLL" also qualifies.
            if (file.Extension.ToLower() == ".dll")
            {
                GetFileVersion(file.FullName, ref version);
                Trace.WriteLine(version, null);
            }
        }
    }
}
