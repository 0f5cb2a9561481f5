/*
 * Starts the Python update server on a free loopback port, points UpdateInstaller.UpdatesServer at
 * it, and returns only once it accepts connections; Dispose kills the process and waits for it to
 * exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Runs stubs/update_server.py on a free port of 127.0.0.1 and points the notifier at it.
/// </summary>
internal sealed class StubUpdateServer : IDisposable
{
    private readonly Process process;

    public StubUpdateServer()
    {
        // Port 0 lets the system pick a free port; the listener is stopped at once so the script
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Four levels above the build output folder, where the stubs folder lies.
        string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        this.process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1}", Path.Combine(root, "stubs", "update_server.py"), port)) { UseShellExecute = false, RedirectStandardError = true });
        // Reads the redirected error stream as it arrives, so the script's output is consumed.
        this.process.BeginErrorReadLine();
        UpdateInstaller.UpdatesServer = string.Format("http://127.0.0.1:{0}/", port);
        // Connects every 100 ms; once attempt reaches 100 the filter no longer catches the
        // SocketException, so after about ten seconds the constructor throws.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    return;
                }
            }
            catch (SocketException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        this.process.Kill();
        this.process.WaitForExit();
    }
}
