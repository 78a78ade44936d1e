/*
 * Starts PuzzleServer.exe from the test output folder on the port of App.BaseUrl, passing
 * stubs/browser as the browser plus any extra options, and returns only once that port accepts
 * connections; Dispose kills the process and waits for it to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Norreto.Tests
{
    // Runs stubs/PuzzleServer on the port of App.BaseUrl, with stubs/browser as the browser.
    internal sealed class StubServer : IDisposable
    {
        private readonly Process process;

        public StubServer(string options = "")
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The stubs folder is taken four levels up from the test output folder.
            string browser = Path.GetFullPath(Path.Combine(dir, "../../../../stubs/browser"));
            int port = new Uri(App.BaseUrl).Port;
            process = Process.Start(new ProcessStartInfo(Path.Combine(dir, "PuzzleServer.exe"),
                "--port " + port + " --browser \"" + browser + "\" " + options) { UseShellExecute = false });
            // Tries every 50 ms; once the 201st connect is refused, after about 10 seconds, the
            // SocketException is thrown on.
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { if (i == 200) throw; Thread.Sleep(50); }
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
