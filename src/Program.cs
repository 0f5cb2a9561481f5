/*
 * Sets the static UpdateInstaller properties: single-instance mutex name, update server, company
 * and titles. Then it calls RunInstaller, so these values are already in place when it runs.
 */
using System;

internal static class Program
{
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        UpdateInstaller.MutexId = "BrimetoIMNotifier_SingleInstanceMutex";
        UpdateInstaller.UpdatesServer = "https://updates.example/notifier/";
        UpdateInstaller.CompanyName = "Brimeto";
        UpdateInstaller.NotifierTitle = "Brimeto Installation Manager 4.0";
        UpdateInstaller.InstallerApplicationName = "Brimeto Installation Manager";
        UpdateInstaller.RunInstaller();
    }
}
