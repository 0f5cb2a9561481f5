/*
 * Checks that file versions are read only from PE files with a version resource, and that the
 * Windows DLL scan traces one version line per DLL in the system folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class FileVersionScannerTests
{
    [Fact]
    public void GetFileVersionReadsPeFilesOnly()
    {
        Version version = null;
        Assert.True(FileVersionScanner.GetFileVersion(NotifierSetup.NotifierExePath, ref version));
        Assert.Equal(new Version(1, 0, 0, 0), version);

        string text = Path.GetTempFileName();
        File.WriteAllText(text, "not a program");
        Assert.False(FileVersionScanner.GetFileVersion(text, ref version));
        Assert.False(FileVersionScanner.GetFileVersion(text + ".missing", ref version));
        Assert.Equal(new Version(1, 0, 0, 0), version);
        File.Delete(text);
    }

    [Fact]
    public void CheckWindowsDllsTracesTheVersionOfEachDll()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // The system folder as the code names it, relative to the current folder here.
        string system = Path.Combine(root, "c:\\windows\\system32");
        Directory.CreateDirectory(system);
        // A copy of the notifier gives one DLL with a known version; the text file must not add a
        // trace line.
        File.Copy(NotifierSetup.NotifierExePath, Path.Combine(system, "notifier.dll"));
        File.WriteAllText(Path.Combine(system, "readme.txt"), "not a dll");
        string oldDirectory = Environment.CurrentDirectory;
        var trace = new StringWriter();
        var listener = new TextWriterTraceListener(trace);
        Trace.Listeners.Add(listener);
        try
        {
            // Moving the current folder to root makes the relative system path resolve inside it;
            // the finally block restores it before deleting root.
            Environment.CurrentDirectory = root;
            FileVersionScanner.CheckWindowsDlls();
            Trace.Flush();
        }
        finally
        {
            Trace.Listeners.Remove(listener);
            Environment.CurrentDirectory = oldDirectory;
            Directory.Delete(root, true);
        }
        // Exactly one line: only notifier.dll is traced, with its version 1.0.0.0.
        Assert.Equal("1.0.0.0" + Environment.NewLine, trace.ToString());
    }
}
