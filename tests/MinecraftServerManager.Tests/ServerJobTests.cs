/*
 * Runs real jobs against a pack laid out under Game by TestApp.LayOutPack: starting and stopping
 * the server, player tracking over the game port, RCON, backups and rollback, timed commands, the
 * memory guard and ban expiry at startup. Each test starts fresh services, lays out the pack, then
 * drives App and reads the day's server log through TestApp.ServerLog. Log lines and files on disk
 * are how results are observed. xUnit builds a new instance per test and disposes it afterwards,
 * so Dispose stops any server a test leaves running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MinecraftServerManager.Models;
using MinecraftServerManager.Services;
using Newtonsoft.Json;
using Xunit;

namespace MinecraftServerManager.Tests
{
    /// <summary>The jobs that run through a running pack, on the stand-in server.</summary>
    public class ServerJobTests : IDisposable
    {
        /// <summary>
        /// Folder name of the pack under Game, and of its log and backup folders.
        /// </summary>
        private const string Pack = "standin";

        /// <summary>
        /// Runs after each test, so a server left running does not carry into the next test.
        /// </summary>
        public void Dispose() => App.StopServices();

        [Fact]
        public async Task RunPack_StartDetectsStartup_CommandAnswerInOutput_StopEndsProcess()
        {
            TestApp.Start();
            TestApp.LayOutPack(Pack);
            bool started = false;
            // Subscribed before StartServer, so the startup event cannot fire before the handler
            // exists.
            App.Server.OnServerStarted += () => started = true;

            await App.StartServer(Pack);
            // The await returns only after the startup event has fired.
            Assert.True(started);
            Assert.True(App.Server.IsRunning);
            App.Server.SendCommand("list");
            // The server's answer to "list" shows up in the captured log; WaitFor polls every 200
            // ms for up to 20 s.
            TestApp.WaitFor(() => TestApp.ServerLog(Pack).Contains("There are 0 of a max of 20 players online"));

            await App.StopServer();
            Assert.False(App.Server.IsRunning);
            // The log shows the server saved its worlds on the way down.
            Assert.Contains("Saving worlds", TestApp.ServerLog(Pack));

            // A stop issued 100 ms into a start may land before or after startup.
            var start = App.StartServer(Pack);
            await Task.Delay(100);
            await App.StopServer();
            // Ended by the stop (or, had the startup line come first, started and then stopped).
            Assert.False(await Record.ExceptionAsync(() => start) is NullReferenceException);
        }

        [Fact]
        public async Task RunPack_MissingPackOrJavaFails()
        {
            TestApp.Start();
            TestApp.LayOutPack(Pack);
            // An unknown pack name fails before any process is started.
            await Assert.ThrowsAsync<DirectoryNotFoundException>(() => App.StartServer("no-such-pack"));

            var runtime = Path.Combine(App.AppDirectory, "runtime");
            // Hiding the runtime folder makes the Java lookup fail; the finally block moves it
            // back so later tests still find Java.
            Directory.Move(runtime, runtime + ".away");
            try
            {
                var error = await Assert.ThrowsAsync<FileNotFoundException>(() => App.StartServer(Pack));
                // The error names the Java runtime it looked for.
                Assert.Contains("java17", error.Message);
            }
            finally { Directory.Move(runtime + ".away", runtime); }
        }

        [Fact]
        public async Task RunPack_RefusedStartLeavesRunningPackAndItsLog()
        {
            TestApp.Start();
            TestApp.LayOutPack(Pack);
            await App.StartServer(Pack);

            // A second start while one pack runs is refused and leaves the running pack as
            // current.
            await Assert.ThrowsAsync<InvalidOperationException>(() => App.StartServer("nope"));
            Assert.Equal(Pack, App.CurrentPack);
            App.Server.SendCommand("list");
            // The running server still takes commands after the refused start.
            TestApp.WaitFor(() => TestApp.ServerLog(Pack).Contains("There are 0 of a max of 20 players online"));
        }

        [Fact]
        public async Task Players_JoinAndLeave_OnlineListHistoryAndProfile()
        {
            TestApp.Start();
            var ports = TestApp.LayOutPack(Pack);
            // Deletes the profile folder, and the restart makes the services start without any
            // saved profiles.
            TestApp.Dir("playuesr");
            TestApp.Restart();
            await App.StartServer(Pack);

            // Each name line written to the game port counts as one player joining from that
            // client's address.
            using (var client = new TcpClient("127.0.0.1", ports.GamePort))
            {
                var writer = new StreamWriter(client.GetStream());
                writer.WriteLine("Steve");
                writer.Flush();
                TestApp.WaitFor(() => App.Tracker.OnlineCount == 1);
                Assert.Equal("127.0.0.1", App.Tracker.GetOnlinePlayers().Single().IPAddress);
                // Staying over a second lets the assert below see at least one second of play
                // time.
                await Task.Delay(1100);
            }
            // Closing the connection counts as leaving.
            TestApp.WaitFor(() => App.Tracker.OnlineCount == 0);
            var history = App.Tracker.GetPlayerHistory().Single(h => h.PlayerName == "Steve");
            Assert.Equal(1, history.TotalJoins);
            Assert.True(history.TotalPlayTime >= TimeSpan.FromSeconds(1));

            // The profile folder is the lowercase hex of MD5("OfflinePlayer:" + name), 32
            // characters with the dashes removed.
            var hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:Steve"));
            var uuid = BitConverter.ToString(hash).Replace("-", "").ToLower();
            var profile = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(Path.Combine(App.AppDirectory, "playuesr", uuid, "profile.json")));
            Assert.Equal("Steve", profile["PlayerName"]);
            Assert.Equal("127.0.0.1", profile["LastKnownIP"]);
            // Only one profile exists, so the join wrote no duplicate.
            Assert.Single(App.Profiles.GetAllProfiles());
        }

        [Fact]
        public async Task Rcon_RightAndWrongPassword_ListsJoinedPlayer()
        {
            TestApp.Start();
            // A listener that accepts connections but never answers, to check that ConnectAsync
            // gives up.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using (var rcon = new RconService())
            {
                var connect = rcon.ConnectAsync("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port, "standin-rcon");
                // The connect must finish within 15 s and report failure rather than hang.
                Assert.Same(connect, await Task.WhenAny(connect, Task.Delay(15000)));
                Assert.False(await connect);
            }
            silent.Stop();

            var ports = TestApp.LayOutPack(Pack);
            await App.StartServer(Pack);
            using (var client = new TcpClient("127.0.0.1", ports.GamePort))
            using (var wrong = new RconService())
            using (var rcon = new RconService())
            {
                var writer = new StreamWriter(client.GetStream());
                writer.WriteLine("Alex");
                writer.Flush();
                TestApp.WaitFor(() => App.Tracker.OnlineCount == 1);

                // A wrong password fails; the right one, set when the pack was laid out, succeeds.
                Assert.False(await wrong.ConnectAsync("127.0.0.1", ports.RconPort, "wrong"));
                Assert.True(await rcon.ConnectAsync("127.0.0.1", ports.RconPort, "standin-rcon"));
                var players = await rcon.GetOnlinePlayersAsync();
                // The RCON player list shows the player who joined over the game port.
                Assert.Equal("Alex", players.Single().PlayerName);
                Assert.Contains("Automatic saving is now enabled", await rcon.SendCommandAsync("save-on"));
            }
        }

        [Fact]
        public async Task Backup_OfRunningPack_ThenRollbackRestoresWorldAndRestarts()
        {
            TestApp.Start();
            TestApp.LayOutPack(Pack);
            await App.StartServer(Pack);
            var levelDat = Path.Combine(App.AppDirectory, "Game", Pack, "world", "level.dat");
            var original = File.ReadAllText(levelDat);

            // Backing up a running pack must first save, then turn off automatic saving, and
            // finally turn it back on, as the log checks below expect.
            await App.Backup.PerformBackup();
            TestApp.WaitFor(() => TestApp.ServerLog(Pack).Contains("Automatic saving is now enabled"));
            var log = TestApp.ServerLog(Pack);
            // "Saved the game" must come before saving is turned off, so the copy holds the saved
            // world.
            Assert.True(log.IndexOf("Saved the game") < log.IndexOf("Automatic saving is now disabled"));
            var zip = App.Backup.GetBackupList(Pack).Single();
            // The zip holds exactly the three world folders' level.dat, with backslash names
            // normalised to slashes.
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "world/level.dat", "world_nether/level.dat", "world_the_end/level.dat" },
                    archive.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n).ToArray());

            File.WriteAllText(levelDat, "changed");
            // Rollback restores the backed-up world over the change and leaves the server running
            // again.
            await App.Backup.Rollback(zip, Pack);
            Assert.Equal(original, File.ReadAllText(levelDat));
            Assert.True(App.Server.IsRunning);
            // Two "Done (" lines mean two startups: the first start and the restart after
            // rollback.
            Assert.Equal(2, TestApp.ServerLog(Pack).Split('\n').Count(l => l.Contains("Done (")));
        }

        [Fact]
        public async Task Backup_WorldThatCannotBeCopiedGivesNoZip_RollbackFromBrokenZipKeepsWorld()
        {
            TestApp.Start();
            // Clears any backups left by an earlier run, so an empty list below means this backup
            // made none.
            TestApp.Dir("Backup-world", "locked");
            var world = Path.Combine(TestApp.Dir("Game", "locked"), "world");
            Directory.CreateDirectory(world);
            var levelDat = Path.Combine(world, "level.dat");
            File.WriteAllText(levelDat, "level");
            // FileShare.None keeps session.lock locked while the backup runs, so the world cannot
            // be fully copied.
            using (new FileStream(Path.Combine(world, "session.lock"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                await App.Backup.PerformBackup();
            // A copy that fails leaves no zip behind.
            Assert.Empty(App.Backup.GetBackupList("locked"));

            var broken = Path.Combine(App.AppDirectory, "Backup-world", "locked", "broken.zip");
            File.WriteAllText(broken, "not a zip");
            // A file that is not a zip fails with InvalidDataException before the world is
            // touched.
            await Assert.ThrowsAsync<InvalidDataException>(() => App.Backup.Rollback(broken, "locked"));
            Assert.Equal("level", File.ReadAllText(levelDat));
            // Deletes the locked pack's Game folder so later tests do not find it.
            TestApp.Dir("Game", "locked");
        }

        [Fact]
        public async Task Backup_SavedMaxBackupsReachesBackupService_PruningKeepsNewest()
        {
            // MaxBackups is set through the saved settings, so this checks that the value reaches
            // the backup service.
            TestApp.Start(s => s.BackupConfig.MaxBackups = 1);
            TestApp.Dir("Backup-world", "saved");
            Directory.CreateDirectory(Path.Combine(TestApp.Dir("Game", "saved"), "world"));
            File.WriteAllText(Path.Combine(App.AppDirectory, "Game", "saved", "world", "level.dat"), "level");

            await App.Backup.PerformBackup();
            var first = App.Backup.GetBackupList("saved").Single();
            // Waits over a second so the second backup is made at a later time than the first.
            await Task.Delay(1100);
            await App.Backup.PerformBackup();
            var kept = App.Backup.GetBackupList("saved").Single();
            // With a limit of one, the older zip is pruned and the newer one kept.
            Assert.NotEqual(first, kept);
        }

        [Fact]
        public async Task TimedCommands_CommandReachesServer_RestartTaskRestarts()
        {
            TestApp.Start();
            TestApp.LayOutPack(Pack);
            await App.StartServer(Pack);
            // Two Once tasks with no Id, set 2 s and 4 s ahead; the second is the restart task.
            App.TimedCommands.LoadTasks(new List<TimedCommandConfig>
            {
                new TimedCommandConfig { Command = "say 定时消息", ScheduleType = "Once", DailyTime = DateTime.Now.AddSeconds(2).ToString("yyyy-MM-dd HH:mm:ss") },
                new TimedCommandConfig { Command = "restart", ScheduleType = "Once", DailyTime = DateTime.Now.AddSeconds(4).ToString("yyyy-MM-dd HH:mm:ss") },
            });

            // A second "Done (" line shows the restart task stopped and started the server again.
            TestApp.WaitFor(() => TestApp.ServerLog(Pack).Split('\n').Count(l => l.Contains("Done (")) == 2);
            TestApp.WaitFor(() => App.Server.IsRunning);
            Assert.Contains("[Server] 定时消息", TestApp.ServerLog(Pack));
            // Each Once task ran exactly once, the restart included.
            Assert.All(App.TimedCommands.GetTasks(), t => Assert.Equal(1, t.ExecutedCount));
        }

        [Fact]
        public async Task MemoryGuard_WarnsPastEightyPercentOfXmx_OfTheServersOwnJava()
        {
            TestApp.Start();
            TestApp.Dir("Warning-log");
            // The warning log is named after today's date.
            var warningLog = Path.Combine(App.AppDirectory, "Warning-log", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // Another java, started first and with its whole 600 MB heap touched: over 80% of the pack's -Xmx512M.
            TestApp.LayOutPack("other");
            // AlwaysPreTouch touches the whole 600 MB heap, which is over 80% of 512 MB (409.6
            // MB). A warning here would mean the guard measured the wrong java process.
            using (var other = Process.Start(new ProcessStartInfo("java", "-Xms600M -XX:+AlwaysPreTouch -jar server.jar nogui")
                { WorkingDirectory = Path.Combine(App.AppDirectory, "Game", "other"), UseShellExecute = false, RedirectStandardInput = true }))
            {
                TestApp.LayOutPack(Pack, "-Xmx512M");
                await App.StartServer(Pack);
                // Twelve seconds gives the guard time to check memory while the other java is
                // still running.
                await Task.Delay(12000);
                other.Kill();
                Assert.False(File.Exists(warningLog));
            }
            TestApp.Dir("Game", "other");
            await App.StopServer();

            // With -Xmx16M the server's own java soon passes 80% of 16 MB (12.8 MB), so the first
            // warning should appear within 25 s.
            TestApp.LayOutPack(Pack, "-Xmx16M");
            await App.StartServer(Pack);
            TestApp.WaitFor(() => File.Exists(warningLog) && TestApp.ReadShared(warningLog).Contains("内存警告 #1"), 25);
        }

        [Fact]
        public async Task Ban_ExpiredWhileStopped_IsPardonedWhenServerStarts()
        {
            TestApp.Start();
            TestApp.LayOutPack(Pack);
            var bannedPlayers = Path.Combine(App.AppDirectory, "Game", Pack, "banned-players.json");
            // The server's own ban file lists both players as banned forever.
            File.WriteAllText(bannedPlayers, "[{\"name\": \"Griefer\", \"reason\": \"griefing\", \"expires\": \"forever\"}, {\"name\": \"Timed\", \"reason\": \"x\", \"expires\": \"forever\"}]");
            var timedExpiry = DateTime.Now.AddSeconds(8);
            // In banuser.json, Griefer's ban ended five minutes ago and Timed's ends in eight
            // seconds.
            File.WriteAllText(Path.Combine(App.AppDirectory, "banuser.json"), JsonConvert.SerializeObject(new[]
            {
                new BanlistService.BanUserEntry { PlayerName = "Griefer", Reason = "griefing", Created = "2020-01-01 00:00:00", Expires = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss") },
                new BanlistService.BanUserEntry { PlayerName = "Timed", Reason = "x", Created = "2020-01-01 00:00:00", Expires = timedExpiry.ToString("yyyy-MM-dd HH:mm:ss") }
            }));
            TestApp.Restart();
            // Re-adding Timed as permanent replaces its timed entry, so its ban must not end.
            App.Banlist.AddBan("Timed", "x", "forever");
            App.GetModpackConfig(Pack).JvmArgs = "-Xmx256M";

            // Starting the server should process the expired ban and pardon Griefer through a
            // command the log records.
            await App.StartServer(Pack);
            TestApp.WaitFor(() => TestApp.ServerLog(Pack).Contains("Unbanned Griefer"));
            // Waits until two seconds past Timed's former expiry before checking it was not
            // pardoned.
            await Task.Delay(timedExpiry.AddSeconds(2) - DateTime.Now);
            Assert.DoesNotContain("Unbanned Timed", TestApp.ServerLog(Pack));
            // The pardon reaches the server's ban file, the banlist and banuser.json.
            Assert.DoesNotContain("Griefer", File.ReadAllText(bannedPlayers));
            Assert.DoesNotContain(App.Banlist.GetBanEntries(), b => b.PlayerName == "Griefer");
            Assert.DoesNotContain("Griefer", File.ReadAllText(Path.Combine(App.AppDirectory, "banuser.json")));
        }
    }
}
