using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MinecraftServerManager.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinecraftServerManager.Tests
{
    /// <summary>
    /// Starts the program's services the way App.Main does, on settings written by the test.
    /// </summary>
    public static class TestApp
    {
        private static bool _started;

        public static void Start(Action<SettingsModel> configure = null)
        {
            var settings = new SettingsModel();
            settings.WebConfig.Port = FreePort();
            configure?.Invoke(settings);
            Directory.CreateDirectory(App.ConfigDirectory);
            settings.Save(App.SettingsPath);
            Directory.CreateDirectory(Path.Combine(App.AppDirectory, "adminuser"));
            File.WriteAllText(Path.Combine(App.AppDirectory, "adminuser", "admin.json"), "[\"test-device\"]");
            Restart();
        }

        /// <summary>Restarts the services on whatever settings file is on disk.</summary>
        public static void Restart()
        {
            if (_started) App.StopServices();
            App.StartServices();
            _started = true;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Lays out a stand-in pack with stubs/minecraft-server/layout.sh (free game and RCON ports,
        /// RCON password "standin-rcon") after clearing what an earlier test left of it.
        /// </summary>
        public static (int GamePort, int RconPort) LayOutPack(string pack, string jvmArgs = "-Xmx256M")
        {
            Dir("Game", pack);
            Dir("Logs", "server", pack);
            Dir("Backup-world", pack);
            int gamePort = FreePort(), rconPort;
            do rconPort = FreePort(); while (rconPort == gamePort);
            var psi = new ProcessStartInfo("bash", $"\"{Stub("minecraft-server", "layout.sh")}\" \"{App.AppDirectory}\" {pack} {gamePort} {rconPort}") { UseShellExecute = false };
            using (var process = Process.Start(psi))
            {
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception("layout.sh failed");
            }
            App.GetModpackConfig(pack).JvmArgs = jvmArgs;
            return (gamePort, rconPort);
        }

        public static string Stub(params string[] parts)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            return Path.Combine(root, "stubs", Path.Combine(parts));
        }

        /// <summary>Starts a Python stand-in from stubs/ and waits until it listens on the port.</summary>
        public static Process StartStub(string script, int port, string args)
        {
            var process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"\"{Stub(script)}\" {port} {args}") { UseShellExecute = false });
            WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
            return process;
        }

        /// <summary>The server output as App writes it for LogMonitorService.</summary>
        public static string ServerLog(string pack) =>
            ReadShared(Path.Combine(App.LogsDirectory, "server", pack, DateTime.Now.ToString("yyyy-MM-dd") + ".log"));

        /// <summary>A file the program may be writing at the moment.</summary>
        public static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not met in " + seconds + "s");
                Thread.Sleep(200);
            }
        }

        public static string Dir(params string[] parts)
        {
            var path = Path.Combine(App.AppDirectory, Path.Combine(parts));
            if (Directory.Exists(path)) Directory.Delete(path, true);
            return path;
        }
    }
}
