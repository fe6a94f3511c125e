/*
 * Defines the settings tree that is stored as indented JSON with Newtonsoft.Json. SettingsModel
 * holds one nested object per area, a dictionary of ModpackConfig entries and a list of
 * TimedCommandConfig entries. Load turns a path into a SettingsModel. When the file is missing it
 * first writes the defaults there, and on any exception it returns fresh defaults, so it never
 * returns null. Save serializes the whole tree and overwrites the file. The display properties of
 * TimedCommandConfig carry JsonIgnore, so they are computed on each read and never stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace MinecraftServerManager.Models
{
    public class TimedCommandConfig
    {
        /// <summary>
        /// A "N"-format Guid is 32 hex digits, and the first 8 are kept. Each new instance gets its
        /// own value, and a value read from JSON replaces it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
        public string Command { get; set; } = "";
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// DisplaySchedule recognises "Interval", "Daily", "Weekly" and "Once". Any other string
        /// displays as "-".
        /// </summary>
        public string ScheduleType { get; set; } = "Interval";
        public int IntervalMinutes { get; set; } = 60;
        public string DailyTime { get; set; } = "08:00";
        public string WeeklyDay { get; set; } = "Monday";
        public string WeeklyTime { get; set; } = "08:00";
        /// <summary>
        /// ExecutionDisplay shows 0 here as the infinity sign.
        /// </summary>
        public int MaxExecutions { get; set; } = 0;
        public int ExecutedCount { get; set; } = 0;
        /// <summary>
        /// Stays null until set. CountdownDisplay shows "-" for null.
        /// </summary>
        public DateTime? NextExecutionTime { get; set; }

        [JsonIgnore]
        public string DisplaySchedule
        {
            get
            {
                // The "Once" case reuses DailyTime, because there is no separate time field for a
                // single run.
                switch (ScheduleType)
                {
                    case "Interval": return $"每 {IntervalMinutes} 分钟";
                    case "Daily": return $"每天 {DailyTime}";
                    case "Weekly": return $"每周{WeeklyDay} {WeeklyTime}";
                    case "Once": return $"单次 {DailyTime}";
                    default: return "-";
                }
            }
        }

        [JsonIgnore]
        public string ExecutionDisplay
        {
            // For example, ExecutedCount 3 with MaxExecutions 0 gives "3/∞", and with
            // MaxExecutions 5 it gives "3/5".
            get => $"{ExecutedCount}/{(MaxExecutions > 0 ? MaxExecutions.ToString() : "∞")}";
        }

        [JsonIgnore]
        public string CountdownDisplay
        {
            get
            {
                if (!NextExecutionTime.HasValue) return "-";
                // This is measured against the local clock on every read, so a bound view must
                // re-read the property to tick.
                var remaining = NextExecutionTime.Value - DateTime.Now;
                if (remaining.TotalSeconds <= 0) return "即将执行";
                // Each branch drops the smallest unit. For 1 day, 2 h, 5 min and 30 s, TotalDays
                // is about 1.08, so the result is "1天2时5分" with the seconds left out. 90 seconds
                // falls through to the minutes branch and gives "1分30秒".
                if (remaining.TotalDays >= 1) return $"{(int)remaining.TotalDays}天{remaining.Hours}时{remaining.Minutes}分";
                if (remaining.TotalHours >= 1) return $"{(int)remaining.TotalHours}时{remaining.Minutes}分{remaining.Seconds}秒";
                if (remaining.TotalMinutes >= 1) return $"{(int)remaining.TotalMinutes}分{remaining.Seconds}秒";
                return $"{(int)remaining.TotalSeconds}秒";
            }
        }
    }

    public class SettingsModel
    {
        public string Version { get; set; } = "1.0.0";
        public GeneralSettings General { get; set; } = new GeneralSettings();
        public NetworkSettings Network { get; set; } = new NetworkSettings();
        public DownloadSourcesSettings DownloadSources { get; set; } = new DownloadSourcesSettings();
        public EmailConfigSettings EmailConfig { get; set; } = new EmailConfigSettings();
        public LogConfigSettings LogConfig { get; set; } = new LogConfigSettings();
        public UpdateConfigSettings UpdateConfig { get; set; } = new UpdateConfigSettings();
        public WebConfigSettings WebConfig { get; set; } = new WebConfigSettings();
        public JavaEnvironmentConfig EnvironmentConfig { get; set; } = new JavaEnvironmentConfig();
        public AIConfigSettings AIConfig { get; set; } = new AIConfigSettings();
        public DailyReportSettings DailyReport { get; set; } = new DailyReportSettings();
        public BackupConfigSettings BackupConfig { get; set; } = new BackupConfigSettings();
        /// <summary>
        /// Starts empty. The meaning of its keys is set by the code that fills it.
        /// </summary>
        public Dictionary<string, ModpackConfig> ModpackConfigs { get; set; } = new Dictionary<string, ModpackConfig>();
        public List<TimedCommandConfig> TimedCommands { get; set; } = new List<TimedCommandConfig>();

        public class GeneralSettings
        {
            public bool AutoStartOnBoot { get; set; } = false;
            public bool MinimizeToTrayOnStart { get; set; } = false;
            public string DefaultModpack { get; set; } = "";
        }

        public class NetworkSettings
        {
            public bool IsPublicMode { get; set; } = false;
            public string PublicIP { get; set; } = "";
            public string Domain { get; set; } = "";
            public string LastDetectedIP { get; set; } = "";
        }

        public class DownloadSourcesSettings
        {
            public string JavaRuntime { get; set; } = "https://mirrors.cloud.tencent.com/";
            public string ModResources { get; set; } = "https://bmclapi2.bangbang93.com/";
            public string CustomURL { get; set; } = "";
        }

        public class EmailConfigSettings
        {
            public string SenderEmail { get; set; } = "";
            public string SmtpServer { get; set; } = "smtp.qq.com";
            public int SmtpPort { get; set; } = 465;
            public string Encryption { get; set; } = "SSL";
            public List<string> Receivers { get; set; } = new List<string>();
            public string SmtpPassword { get; set; } = "";
        }

        public class LogConfigSettings
        {
            public int CrashLines { get; set; } = 30;
            public int AlertQuietMinutes { get; set; } = 5;
            public int RetentionDays { get; set; } = 30;
            public int MaxFileSizeMB { get; set; } = 100;
        }

        public class UpdateConfigSettings
        {
            public bool AutoCheckUpdate { get; set; } = true;
            public bool OfflineMode { get; set; } = false;
            public DateTime LastCheckTime { get; set; } = DateTime.MinValue;
            public string UpdateChannel { get; set; } = "stable";
        }

        public class WebConfigSettings
        {
            public bool EnableHTTPS { get; set; } = false;
            public int Port { get; set; } = 8080;
            public string CertificatePath { get; set; } = "";
            public List<string> DeviceWhitelist { get; set; } = new List<string>();
        }

        public class JavaEnvironmentConfig
        {
            /// <summary>
            /// Under Newtonsoft's default object-creation handling, entries read from the file are
            /// merged into this pre-filled dictionary. A key present in the file overwrites the
            /// default, and the three default keys stay even if the file omits them.
            /// </summary>
            public Dictionary<string, string> JavaPaths { get; set; } = 
                new Dictionary<string, string>
                {
                    { "java8", "runtime\\java\\java8\\bin\\java.exe" },
                    { "java17", "runtime\\java17\\bin\\java.exe" },
                    { "java21", "runtime\\java21\\bin\\java.exe" }
                };
        }

        public class AIConfigSettings
        {
            public bool Enabled { get; set; } = false;
            public string ApiUrl { get; set; } = "";
            public string ApiKey { get; set; } = "";
            public string Model { get; set; } = "gpt-3.5-turbo";
            public int ErrorThreshold { get; set; } = 5;
            public int PatrolIntervalMinutes { get; set; } = 0;
        }

        public class DailyReportSettings
        {
            public bool Enabled { get; set; } = false;
            public int IntervalHours { get; set; } = 6;
            public bool IncludeServerLogs { get; set; } = true;
            public bool IncludeSoftwareLogs { get; set; } = true;
        }

        public class BackupConfigSettings
        {
            public int IntervalMinutes { get; set; } = 60;
            public int MaxBackups { get; set; } = 50;
        }

        public class ModpackConfig
        {
            /// <summary>
            /// Matches one of the default JavaPaths keys.
            /// </summary>
            public string JavaVersion { get; set; } = "java17";
            public string JvmArgs { get; set; } = "-Xmx4G -Xms2G";
            public int Port { get; set; } = 25565;
            public bool IsDefault { get; set; } = false;
            public DateTime? LastStarted { get; set; } = null;
        }

        public class ServerStatus
        {
            public long MemoryUsage { get; set; }
            public double CpuUsage { get; set; }
            public int OnlinePlayers { get; set; }
            public TimeSpan Uptime { get; set; }
        }

        /// <summary>
        /// Produces the same indented JSON that Load writes when the file is missing.
        /// </summary>
        public static string GetDefaultSettings()
        {
            var defaultSettings = new SettingsModel();
            return Newtonsoft.Json.JsonConvert.SerializeObject(defaultSettings, Newtonsoft.Json.Formatting.Indented);
        }

        public static SettingsModel Load(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    // A file whose whole content is the JSON literal null deserializes to null,
                    // and the next line replaces that with defaults.
                    var result = Newtonsoft.Json.JsonConvert.DeserializeObject<SettingsModel>(json);
                    return result ?? new SettingsModel();
                }
                else
                {
                    var defaultSettings = new SettingsModel();
                    string defaultJson = Newtonsoft.Json.JsonConvert.SerializeObject(defaultSettings, Newtonsoft.Json.Formatting.Indented);
                    // The defaults are written out on first use, so later runs read this file.
                    File.WriteAllText(path, defaultJson);
                    return defaultSettings;
                }
            }
            catch (Exception)
            {
                // A read error, malformed JSON or a failed write of the defaults all land here.
                // The caller gets in-memory defaults and the file is left as it was.
                return new SettingsModel();
            }
        }

        /// <summary>
        /// Exceptions are not caught here, unlike in Load, so write failures reach the caller.
        /// </summary>
        public void Save(string path)
        {
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(path, json);
        }
    }

    /// <summary>
    /// Its default version has four parts, unlike the three-part default of SettingsModel.Version.
    /// </summary>
    public class VersionInfo
    {
        public string Version { get; set; } = "1.0.0.0";
        public string LastUpdate { get; set; } = "";
    }
}
