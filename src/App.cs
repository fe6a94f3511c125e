/*
 * Builds the manager's services in a fixed order, wires them to each other and to the web panel
 * through delegates, and owns the one path that starts, stops and restarts the game server. Main
 * shows a first-run settings dialog when config/settings.json is missing, calls StartServices,
 * then runs the main window with the update checker; StartServices can also be called without any
 * window. ApplySettings pushes the loaded settings into the services, both at start and whenever
 * SaveSettings replaces them. Server output goes through OnServerOutput into the player tracker
 * and a per-pack daily log file, and _runningPack names the pack that both this file and
 * CurrentPack refer to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MinecraftServerManager.Models;
using MinecraftServerManager.Services;

namespace MinecraftServerManager
{
    /// <summary>
    /// 程序入口：目录、设置与各服务的创建和连接。
    /// A static class, not an Application subclass, so the services that read its directories also
    /// load where WPF is absent; Main does the window part around StartServices.
    /// </summary>
    public static class App
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Serialises appends to the day's server log, so two output callbacks never open and write
        /// the same file at once.
        /// </summary>
        private static readonly object ServerLogLock = new object();
        /// <summary>
        /// Pack given to the last StartServer. It is set before the process starts and is never
        /// cleared on stop, which is why CurrentPack also checks IsRunning.
        /// </summary>
        private static string _runningPack;
        /// <summary>
        /// Pack that LogMonitor is already watching. StartServer calls StartMonitoring only when
        /// this differs, and StopServices resets it to null so a fresh set of services starts
        /// monitoring again.
        /// </summary>
        private static string _monitoredPack;

        /// <summary>
        /// Base directory of the program; config, Logs and Game all sit under it.
        /// </summary>
        public static string AppDirectory => AppDomain.CurrentDomain.BaseDirectory;
        public static string ConfigDirectory => Path.Combine(AppDirectory, "config");
        public static string LogsDirectory => Path.Combine(AppDirectory, "Logs");
        public static string SettingsPath => Path.Combine(ConfigDirectory, "settings.json");

        /// <summary>
        /// Replaced as a whole by SaveSettings. The delegates below read App.Settings on each call,
        /// so they see the new object.
        /// </summary>
        public static SettingsModel Settings { get; private set; }
        public static ServerProcessService Server { get; private set; }
        public static PlayerTrackerService Tracker { get; private set; }
        public static PlayerProfileService Profiles { get; private set; }
        public static DiagnosticService Diagnostics { get; private set; }
        public static EmailAlertService Mail { get; private set; }
        public static LogMonitorService LogMonitor { get; private set; }
        public static DailyAnalysisService Reports { get; private set; }
        public static BackupService Backup { get; private set; }
        public static TimedCommandService TimedCommands { get; private set; }
        public static MemoryGuardService MemoryGuard { get; private set; }
        public static BanlistService Banlist { get; private set; }
        public static WhitelistService Whitelist { get; private set; }
        public static ModManagerService Mods { get; private set; }
        public static AIServerConfigService AIConfig { get; private set; }
        public static WebServerService Web { get; private set; }

        [STAThread]
        public static void Main()
        {
            // OnExplicitShutdown keeps the application alive when the first-run dialog closes
            // before any main window exists. It is switched to OnMainWindowClose once the real
            // window is created.
            var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
            Directory.CreateDirectory(ConfigDirectory);
            // First run only: the dialog fills a new SettingsModel, and it is saved only when the
            // dialog returns true. If the dialog is cancelled, StartServices loads from a path
            // that still has no file.
            if (!File.Exists(SettingsPath))
            {
                var firstRunSettings = new SettingsModel();
                if (new Views.FirstRunWindow(firstRunSettings).ShowDialog() == true)
                    firstRunSettings.Save(SettingsPath);
            }
            StartServices();

            var mainWindow = new MainWindow();
            // The update service needs Server and Backup, which exist only after StartServices, so
            // it is built after that call.
            var updater = new UpdateServerService(Server, Backup, msg => Logger.Info(msg), mainWindow);
            mainWindow.Updater = updater;
            updater.StartAutoCheck();
            app.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            // On exit the updater is disposed before StopServices stops the server and releases
            // the services.
            app.Exit += (s, e) => { updater.Dispose(); StopServices(); };
            app.Run(mainWindow);
        }

        /// <summary>
        /// Creates and joins every service that needs no window.
        /// </summary>
        public static void StartServices()
        {
            // StartServices can run without Main, so it creates both directories itself before the
            // settings are loaded.
            Directory.CreateDirectory(ConfigDirectory);
            Directory.CreateDirectory(LogsDirectory);
            Settings = SettingsModel.Load(SettingsPath);

            Server = new ServerProcessService();
            Tracker = new PlayerTrackerService();
            Profiles = new PlayerProfileService(Tracker);
            // Every output line goes to OnServerOutput, which feeds Tracker and writes the daily
            // log file that LogMonitor reads.
            Server.OnOutputReceived += OnServerOutput;

            Diagnostics = new DiagnosticService();
            Mail = new EmailAlertService();
            // LogMonitor and Reports share the same Diagnostics and Mail instances.
            LogMonitor = new LogMonitorService(Diagnostics, Mail);
            Reports = new DailyAnalysisService(Diagnostics, Mail);

            Backup = new BackupService(Server);
            // The second argument is null. The restart callback discards the Task so the restart
            // runs without being awaited; RestartServer logs its own failures.
            TimedCommands = new TimedCommandService(Server, null, () => _ = RestartServer());
            MemoryGuard = new MemoryGuardService(Server);

            Banlist = new BanlistService();
            // Banlist checks the running state and sends commands only through SendIfRunning,
            // which returns false instead of sending while the server is down.
            // ProcessPendingUnbans is hooked to every server start.
            Banlist.SetCallbacks(() => Server.IsRunning, SendIfRunning, msg => Logger.Info(msg.TrimEnd()));
            Server.OnServerStarted += Banlist.ProcessPendingUnbans;

            Whitelist = new WhitelistService();
            Mods = new ModManagerService();
            AIConfig = new AIServerConfigService();

            // ApplySettings needs Mail, LogMonitor, Reports, TimedCommands and Backup to exist, so
            // it comes after all of them. The web panel comes last because its delegates reach
            // every service.
            ApplySettings();
            StartWebPanel();
            Logger.Info("服务已启动");
        }

        /// <summary>
        /// The web management panel on WebConfig.Port, for the devices listed in adminuser/admin.json.
        /// </summary>
        private static void StartWebPanel()
        {
            Web = new WebServerService(Settings.WebConfig.Port, DeviceAuthService.LoadDeviceList(), msg => Logger.Info(msg));
            // In public mode a non-empty domain wins over the public IP. Outside public mode
            // PublicIpOrDomain is left unset.
            if (Settings.Network.IsPublicMode)
                Web.PublicIpOrDomain = string.IsNullOrEmpty(Settings.Network.Domain) ? Settings.Network.PublicIP : Settings.Network.Domain;
            Web.IsServerRunningFunc = () => Server.IsRunning;
            Web.GetMemoryUsageFunc = () => $"{Server.PrivateMemoryMB:F0} MB";
            // Returns "0" while the server is stopped. Otherwise it gives days, hours, minutes and
            // seconds since StartTime, with days uncapped; 26 hours running gives 1天 2时 0分 0秒.
            Web.GetUptimeFunc = () =>
            {
                if (!Server.IsRunning) return "0";
                var uptime = DateTime.Now - Server.StartTime;
                return $"{uptime.Days}天 {uptime.Hours}时 {uptime.Minutes}分 {uptime.Seconds}秒";
            };
            Web.GetOnlinePlayersFunc = Tracker.GetOnlinePlayers;
            Web.SendServerCommandFunc = Server.SendCommand;
            // A null pack falls back to CurrentPack. Succeeds turns any exception into false for
            // the web caller and logs it.
            Web.StartServerFunc = pack => Succeeds(() => StartServer(pack ?? CurrentPack));
            Web.StopServerFunc = () => Succeeds(StopServer);
            Web.GetTimedCommandsFunc = TimedCommands.GetTasks;
            // The list is read back from TimedCommands after UpdateTasks, so what gets saved is
            // what the service actually keeps. The whole settings file is then rewritten.
            Web.SaveTimedCommandsFunc = tasks =>
            {
                TimedCommands.UpdateTasks(tasks);
                Settings.TimedCommands = TimedCommands.GetTasks();
                Settings.Save(SettingsPath);
            };
            // Each backup is paired with its file's last write time, formatted yyyy-MM-dd
            // HH:mm:ss, as its creation stamp.
            Web.GetBackupListFunc = () => Backup.GetBackupList()
                .Select(f => new BackupEntry { FileName = f, Created = File.GetLastWriteTime(f).ToString("yyyy-MM-dd HH:mm:ss") }).ToList();
            Web.BackupNowFunc = Backup.PerformBackup;
            // An empty pack name also falls back to CurrentPack here, whereas StartServerFunc
            // checks only for null.
            Web.RollbackBackupFunc = (file, pack) => Succeeds(() => Backup.Rollback(file, string.IsNullOrEmpty(pack) ? CurrentPack : pack));
            // Reads whitelist.json of whichever pack CurrentPack names at the moment of the call.
            Web.GetWhitelistFunc = () => Whitelist.LoadWhitelist(Path.Combine(PathSecurityService.GetModpackPath(CurrentPack), "whitelist.json"));
            Web.AddWhitelistFunc = name => EditWhitelist(name, true);
            Web.RemoveWhitelistFunc = name => EditWhitelist(name, false);
            Web.GetBanlistFunc = Banlist.GetBanEntries;
            Web.AddBanFunc = Banlist.AddBan;
            Web.UnbanFunc = Banlist.Unban;
            Web.GetModsFunc = () => Mods.GetMods(Path.Combine(PathSecurityService.GetModpackPath(CurrentPack), "mods"));
            // Finds the mod by exact file name in the current pack's mods folder. It changes the
            // mod only when its state differs, so an unknown name or a request that changes
            // nothing does nothing.
            Web.SetModEnabledFunc = (fileName, enabled) =>
            {
                var mod = Web.GetModsFunc().FirstOrDefault(m => m.FileName == fileName);
                if (mod != null && mod.IsEnabled != enabled) Mods.SetModEnabled(mod, enabled);
            };
            Web.GetAllProfilesFunc = Profiles.GetAllProfiles;
            // A pack with no saved config shows the defaults of a new ModpackConfig. Unlike
            // GetModpackConfig, this lookup does not add the pack to Settings.
            Web.GetModpackListFunc = () => GetModpackNames().Select(name =>
            {
                Settings.ModpackConfigs.TryGetValue(name, out var config);
                config = config ?? new SettingsModel.ModpackConfig();
                return new ModpackItem { Name = name, Path = PathSecurityService.GetModpackPath(name), JavaVersion = config.JavaVersion, JvmArgs = config.JvmArgs };
            }).ToList();
            Web.GetSettingsFunc = () => Settings;
            Web.SaveSettingsFunc = SaveSettings;
            // The device id is not used here; the answer depends only on the question.
            Web.AskAIFunc = (deviceId, question) => AskConfigAssistant(question);
            Web.Start();
        }

        /// <summary>
        /// AI 智能配置助手: asks the AI to turn the question into server.properties changes and applies
        /// them to the current pack's file; comments and the order of the other lines stay.
        /// </summary>
        private static async Task<string> AskConfigAssistant(string question)
        {
            // Changes always go to the current pack's server.properties. A missing file is treated
            // as empty and is created on the first change.
            var path = Path.Combine(PathSecurityService.GetModpackPath(CurrentPack), "server.properties");
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            // keyOf returns null for comments and for lines without '='; otherwise it returns the
            // trimmed text before the first '='. For example, " motd = Hi" gives "motd".
            Func<string, string> keyOf = line => line.TrimStart().StartsWith("#") || !line.Contains("=") ? null : line.Substring(0, line.IndexOf('=')).Trim();
            // Maps each key to its trimmed value, with a repeated key keeping its last value. This
            // map is the context passed to the AI.
            var current = new Dictionary<string, string>();
            foreach (var line in lines.Where(l => keyOf(l) != null))
                current[keyOf(line)] = line.Substring(line.IndexOf('=') + 1).Trim();

            var ai = Settings.AIConfig;
            var changes = await AIConfig.ParseNaturalLanguageAsync(question, current, ai.ApiUrl, ai.ApiKey, ai.Model);
            // Readable names for keys, used only to label the report lines.
            var names = AIServerConfigService.GetAllTranslationsStatic();
            var done = new List<string>();
            foreach (var change in changes)
            {
                var label = names.TryGetValue(change.Key, out var name) ? $"{name}({change.Key})" : change.Key;
                // FindIndex finds the first line with that key, so only that line is replaced or
                // removed.
                int index = lines.FindIndex(l => keyOf(l) == change.Key);
                // The value __DELETE__ removes the key's line. Deleting a key that is not in the
                // file is skipped and does not appear in the report.
                if (change.Value == "__DELETE__")
                {
                    if (index < 0) continue;
                    lines.RemoveAt(index);
                    done.Add("已删除 " + label);
                }
                else if (index >= 0)
                {
                    lines[index] = change.Key + "=" + change.Value;
                    done.Add($"已修改 {label} = {change.Value}");
                }
                else
                {
                    // New keys are appended after every existing line, comments included.
                    lines.Add(change.Key + "=" + change.Value);
                    done.Add($"已添加 {label} = {change.Value}");
                }
            }
            // When nothing changed, the file is not rewritten.
            if (done.Count == 0) return "没有修改任何配置";
            // The edited list still holds the original comments and line order, with changes made
            // in place.
            File.WriteAllLines(path, lines);
            Logger.Info("AI 配置助手修改了 server.properties: " + string.Join("; ", done));
            return "server.properties 已更新（重启服务器后生效）：\n" + string.Join("\n", done);
        }

        /// <summary>
        /// Saves the settings to config/settings.json and hands them to the services as the start does.
        /// </summary>
        public static void SaveSettings(SettingsModel settings)
        {
            // A null settings object is ignored, and the current settings stay.
            if (settings == null) return;
            Settings = settings;
            Settings.Save(SettingsPath);
            // ApplySettings reloads each service's configuration and calls Start on Reports and
            // Backup again with the new values.
            ApplySettings();
        }

        /// <summary>
        /// Awaits the action and reports success as a bool. Any exception is logged as a failed web
        /// operation and becomes false, so the web panel never sees it thrown.
        /// </summary>
        private static async Task<bool> Succeeds(Func<Task> action)
        {
            try { await action(); return true; }
            catch (Exception ex) { Logger.Error(ex, "Web 操作失败"); return false; }
        }

        /// <summary>
        /// What the whitelist dialog does: whitelist.json first, then the server command; only while
        /// the pack's whitelist is on.
        /// </summary>
        private static void EditWhitelist(string name, bool add)
        {
            var packPath = PathSecurityService.GetModpackPath(CurrentPack);
            // Does nothing for an empty name, or when CanManage rejects the pack folder.
            if (string.IsNullOrEmpty(name) || !Whitelist.CanManage(packPath)) return;
            var path = Path.Combine(packPath, "whitelist.json");
            var players = Whitelist.LoadWhitelist(path);
            // The listed test ignores case. Adding a name already listed, or removing one that is
            // not, returns without writing the file or sending a command.
            bool listed = players.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (add == listed) return;
            if (add) players.Add(new WhitelistService.WhitelistPlayer { Name = name });
            else players.RemoveAll(p => p.Name == name);
            Whitelist.SaveWhitelist(path, players);
            Server.SendCommand($"whitelist {(add ? "add" : "remove")} {name}");
        }

        /// <summary>
        /// Hands the loaded settings to the services that read them; used at start and after a save.
        /// </summary>
        private static void ApplySettings()
        {
            // Every call reads the current Settings. Reports.Start and Backup.Start run after
            // their LoadConfig calls, so they use the new values.
            Mail.Initialize(Settings.EmailConfig);
            LogMonitor.SetPatrolConfig(Settings.AIConfig.PatrolIntervalMinutes, Settings.AIConfig.ErrorThreshold);
            Reports.LoadConfig(Settings.DailyReport.Enabled, Settings.DailyReport.IntervalHours,
                Settings.DailyReport.IncludeServerLogs, Settings.DailyReport.IncludeSoftwareLogs);
            Reports.Start();
            TimedCommands.LoadTasks(Settings.TimedCommands);
            Backup.LoadConfig(Settings.BackupConfig.IntervalMinutes, Settings.BackupConfig.MaxBackups);
            Backup.Start();
        }

        /// <summary>
        /// Stops the server and releases every service; StartServices may be called again after it.
        /// </summary>
        public static void StopServices()
        {
            // Task.Run starts StopServer without the caller's synchronisation context, so Wait
            // does not block continuations that would need the calling thread. A failure is logged
            // and the services are still disposed.
            try { Task.Run(() => StopServer()).Wait(); } catch (Exception ex) { Logger.Error(ex, "停止服务器失败"); }
            Backup.Dispose();
            TimedCommands.Dispose();
            MemoryGuard.Dispose();
            LogMonitor.Dispose();
            Reports.Dispose();
            Diagnostics.Dispose();
            Mail.Dispose();
            AIConfig.Dispose();
            Web.Dispose();
            // Cleared so that the next StartServices and StartServer begin monitoring again.
            _monitoredPack = null;
            Logger.Info("服务已停止");
        }

        private static bool SendIfRunning(string command)
        {
            // Returns false without sending while the server is not running.
            if (!Server.IsRunning) return false;
            Server.SendCommand(command);
            return true;
        }

        private static void OnServerOutput(string line)
        {
            // Tracker sees each line before the file write, so a failed write does not stop player
            // tracking.
            Tracker.ProcessLogLine(line);
            // The file LogMonitorService watches: Logs/server/<pack>/<date>.log.
            try
            {
                // Before any pack has been started _runningPack is null and Path.Combine throws.
                // The catch below logs that, and the line is only tracked.
                var dir = Path.Combine(LogsDirectory, "server", _runningPack);
                lock (ServerLogLock)
                {
                    // Each line opens, appends to and closes the file, so the first line after
                    // midnight starts a new date's file.
                    Directory.CreateDirectory(dir);
                    // Shared for reading, because LogMonitorService reads the file as it grows.
                    using (var file = new FileStream(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    using (var writer = new StreamWriter(file))
                        writer.WriteLine(line);
                }
            }
            catch (Exception ex) { Logger.Error(ex, "写入服务器日志失败"); }
        }

        /// <summary>
        /// Pack names are the folder names under Game, sorted without regard to case. A missing
        /// Game folder gives an empty list.
        /// </summary>
        public static List<string> GetModpackNames()
        {
            var gameDir = Path.Combine(AppDirectory, "Game");
            if (!Directory.Exists(gameDir)) return new List<string>();
            return Directory.GetDirectories(gameDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The running pack, else the default pack, else the first folder under Game.
        /// </summary>
        public static string CurrentPack
        {
            get
            {
                // _runningPack counts only while the server runs, because it is kept after a stop.
                if (Server.IsRunning && _runningPack != null) return _runningPack;
                if (!string.IsNullOrEmpty(Settings.General.DefaultModpack)) return Settings.General.DefaultModpack;
                // Null when Game has no folders and no default pack is set.
                return GetModpackNames().FirstOrDefault();
            }
        }

        /// <summary>
        /// An unknown pack gets a default config stored in Settings, so callers can set its fields.
        /// The new entry is written with the next Settings.Save.
        /// </summary>
        public static SettingsModel.ModpackConfig GetModpackConfig(string pack)
        {
            if (!Settings.ModpackConfigs.TryGetValue(pack, out var config))
                Settings.ModpackConfigs[pack] = config = new SettingsModel.ModpackConfig();
            return config;
        }

        /// <summary>
        /// 启动整合包：the one path used by the main window, the timed restart, the Mod dialog and the
        /// web panel.
        /// </summary>
        public static async Task StartServer(string pack)
        {
            // ServerProcessService's own refusals, made before anything here changes.
            if (Server.IsRunning) throw new InvalidOperationException("Server already running");
            // ValidatePath is expected to throw for a rejected pack folder; it runs before
            // LastStarted or the log monitor change.
            PathSecurityService.ValidatePath(PathSecurityService.GetModpackPath(pack));
            var config = GetModpackConfig(pack);
            // LastStarted is saved before the process starts, so it is recorded even when the
            // start then fails.
            config.LastStarted = DateTime.Now;
            Settings.Save(SettingsPath);
            // Monitoring switches only when the pack changes, so restarting the same pack keeps
            // the monitor that is already running.
            if (_monitoredPack != pack)
            {
                LogMonitor.StartMonitoring(pack);
                _monitoredPack = pack;
            }
            // Set before Server.StartServer so the first output lines are filed under this pack.
            _runningPack = pack;
            await Server.StartServer(pack, config.JavaVersion, config.JvmArgs);
            // MemoryGuard starts only after the process start returns, with the -Xmx limit
            // converted to GB.
            MemoryGuard.Start(GetMaxMemoryGB(config.JvmArgs));
        }

        public static async Task StopServer()
        {
            // Players are cleared and MemoryGuard is stopped only after Server.StopServer
            // completes; if it throws, both steps are skipped.
            await Server.StopServer();
            Tracker.ClearOnlinePlayers();
            MemoryGuard.Stop();
        }

        public static async Task RestartServer()
        {
            // The pack is read before stopping, because once the server is down CurrentPack falls
            // back to the default pack.
            var pack = CurrentPack;
            try
            {
                // Any failure in stop or start is logged and not rethrown, so callers that discard
                // the Task never see it.
                await StopServer();
                await StartServer(pack);
            }
            catch (Exception ex) { Logger.Error(ex, "重启服务器失败"); }
        }

        /// <summary>
        /// The -Xmx of the JVM args in GB ("-Xmx4G" gives 4, "-Xmx512M" gives 0.5); 8 when there is none.
        /// </summary>
        private static double GetMaxMemoryGB(string jvmArgs)
        {
            // Only the first -Xmx match is used. For example, "-Xms1G -Xmx4G" gives 4, and
            // "-Xmx2048m" gives 2048 / 1024 = 2.
            var match = Regex.Match(jvmArgs ?? "", @"-Xmx(\d+)([kKmMgG]?)");
            if (!match.Success) return 8.0;
            double value = double.Parse(match.Groups[1].Value);
            switch (match.Groups[2].Value.ToLower())
            {
                case "g": return value;
                case "m": return value / 1024;
                case "k": return value / (1024 * 1024);
                // No suffix means bytes: "-Xmx1073741824" gives 1.
                default: return value / (1024 * 1024 * 1024);
            }
        }
    }
}
