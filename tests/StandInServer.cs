using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LorviVex.Tests
{
    /// <summary>
    /// Starts the stand-in LorviVex API, built beside the tests, on a free loopback port.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        public const string ApiKey = "test-key";

        /// <summary>
        /// The repository root, four folders above tests/bin/Configuration/net48.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        private readonly Process process;

        public StandInServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();

            // The parent of the net48 folder names the configuration, for example Debug, so the
            // matching server build is launched.
            var configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            var start = new ProcessStartInfo("dotnet", $"\"{Root}/stubs/LorviVexServer/bin/{configuration}/net10.0/LorviVexServer.dll\" --urls {Url}")
            {
                UseShellExecute = false
            };
            // The server answers 401 to every request when its key is empty or differs from
            // X-API-Key.
            start.EnvironmentVariables["LORVIVEX_API_KEY"] = ApiKey;
            process = Process.Start(start);

            // Attempts 0 to 99 swallow the WebException and wait 300 ms, about 30 s in all; the
            // failure of attempt 100 escapes the constructor.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (var web = new WebClient())
                    {
                        web.Headers["X-API-Key"] = ApiKey;
                        web.DownloadString(Url + "/sites");
                        return;
                    }
                }
                catch (WebException) when (attempt < 100)
                {
                    Thread.Sleep(300);
                }
            }
        }

        public string Url { get; }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
