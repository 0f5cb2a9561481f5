using System;

internal static class Program
{
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        UpdateNotifierForm.SingleInstanceMutexName = "BrimetoIMNotifier_SingleInstanceMutex";
        UpdateNotifierForm.UpdateServerUrl = "https://updates.example/notifier/";
        UpdateNotifierForm.PublisherName = "Brimeto";
        UpdateNotifierForm.NotifierTitle = "Brimeto Installation Manager 4.0";
        UpdateNotifierForm.ManagedProductName = "Brimeto Installation Manager";
        UpdateNotifierForm.Start();
    }
}
