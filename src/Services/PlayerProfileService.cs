/*
 * Keeps one JSON profile and one downloaded avatar per player under a folder in the application
 * directory, and serves them from two in-memory caches keyed by name and by UUID. The constructor
 * loads every saved profile, then passes each PlayerProfileUpdated event from the tracker to
 * GetOrCreateProfile. That method updates a known player, takes a new name whose UUID is known as
 * a rename, or else creates a profile. Each of these paths refreshes the avatar and writes the
 * profile back. GetAllProfiles rebuilds both caches from disk before returning them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace MinecraftServerManager.Services
{
    public class PlayerProfileService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Root for the player folders; each folder is named by the UUID without dashes and holds
        /// profile.json and avatar.png.
        /// </summary>
        private readonly string _profilesRoot;
        /// <summary>
        /// Both caches hold the same profile objects. Name lookups ignore case, so "Steve" and
        /// "steve" share one profile.
        /// </summary>
        private readonly Dictionary<string, PlayerProfile> _profileCacheByName = new Dictionary<string, PlayerProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lets a player who comes back under a new name be matched to the old profile by UUID.
        /// </summary>
        private readonly Dictionary<string, PlayerProfile> _profileCacheByUUID = new Dictionary<string, PlayerProfile>(StringComparer.OrdinalIgnoreCase);

        public PlayerProfileService(PlayerTrackerService playerTracker)
        {
            _profilesRoot = System.IO.Path.Combine(App.AppDirectory, "playuesr");
            System.IO.Directory.CreateDirectory(_profilesRoot);

            LoadAllProfiles();
            // Each event waits while the network lookups, the avatar download and the file write
            // run.
            playerTracker.PlayerProfileUpdated += (name, ip) => GetOrCreateProfile(name, ip);
        }

        public PlayerProfile GetOrCreateProfile(string playerName, string ip)
        {
            // A known name skips the UUID lookup; a null ip keeps the stored address.
            if (_profileCacheByName.TryGetValue(playerName, out var existing))
            {
                existing.LastKnownIP = ip ?? existing.LastKnownIP;
                existing.LastSeen = DateTime.Now;
                existing.LoginCount++;
                DownloadSkin(existing);
                SaveProfile(existing);
                return existing;
            }

            // The remote lookup comes first. If it fails or finds no account, a UUID derived from
            // the name is used, so the same name always gives the same offline UUID.
            var uuid = TryGetMojangUUID(playerName) ?? GenerateOfflineUUID(playerName);

            if (_profileCacheByUUID.TryGetValue(uuid, out var existingByUUID))
            {
                Logger.Info($"检测到玩家改名: {existingByUUID.PlayerName} -> {playerName} (UUID: {uuid})");
                // The old name key is removed before the profile is stored under the new name, so
                // each profile keeps one name key.
                _profileCacheByName.Remove(existingByUUID.PlayerName);
                existingByUUID.PlayerName = playerName;
                existingByUUID.LastKnownIP = ip ?? existingByUUID.LastKnownIP;
                existingByUUID.LastSeen = DateTime.Now;
                existingByUUID.LoginCount++;
                _profileCacheByName[playerName] = existingByUUID;
                DownloadSkin(existingByUUID);
                SaveProfile(existingByUUID);
                return existingByUUID;
            }

            var profile = new PlayerProfile
            {
                PlayerName = playerName,
                UUID = uuid,
                LastKnownIP = ip ?? "未知",
                FirstSeen = DateTime.Now,
                LastSeen = DateTime.Now,
                LoginCount = 1,
                TotalPlayTime = TimeSpan.Zero
            };
            // Run before the first save so a successful download's avatar path goes into the
            // written profile.
            DownloadSkin(profile);
            _profileCacheByName[playerName] = profile;
            _profileCacheByUUID[uuid] = profile;
            SaveProfile(profile);
            Logger.Info($"创建玩家档案: {playerName} UUID:{uuid}");
            return profile;
        }

        public PlayerProfile GetProfile(string playerName)
        {
            // Also counts as a sighting: a found profile gets LastSeen set to now and is saved; an
            // unknown name returns null.
            _profileCacheByName.TryGetValue(playerName, out var profile);
            if (profile != null)
            {
                profile.LastSeen = DateTime.Now;
                SaveProfile(profile);
            }
            return profile;
        }

        public List<PlayerProfile> GetAllProfiles()
        {
            // Each reload replaces the cached objects, so profiles returned earlier are no longer
            // the ones held in the caches.
            ReloadFromDisk();
            return _profileCacheByName.Values.OrderByDescending(p => p.LastSeen).ToList();
        }

        private string TryGetMojangUUID(string playerName)
        {
            try
            {
                // The name is escaped into the URL, and the 3-second timeout bounds the wait when
                // the service does not answer.
                var request = (HttpWebRequest)WebRequest.Create($"https://api.mojang.com/users/profiles/minecraft/{Uri.EscapeDataString(playerName)}");
                request.Timeout = 3000;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    var json = reader.ReadToEnd();
                    var result = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                    if (result != null && result.ContainsKey("id"))
                    {
                        var id = result["id"];
                        // Expects a 32-character id and inserts dashes in the 8-4-4-4-12 pattern;
                        // a shorter id makes Substring throw.
                        return $"{id.Substring(0, 8)}-{id.Substring(8, 4)}-{id.Substring(12, 4)}-{id.Substring(16, 4)}-{id.Substring(20, 12)}";
                    }
                }
            }
            catch { }
            // Any failure, including a timeout, an error status or a bad id, ends here as null.
            return null;
        }

        private string GenerateOfflineUUID(string name)
        {
            var md5 = MD5.Create();
            // MD5 of the UTF-8 text "OfflinePlayer:" plus the name gives 16 bytes.
            var hash = md5.ComputeHash(Encoding.UTF8.GetBytes($"OfflinePlayer:{name}"));
            // BitConverter writes dash-separated uppercase hex pairs; dropping the dashes and
            // lowering gives 32 hex digits, which the next line splits 8-4-4-4-12.
            var hashStr = BitConverter.ToString(hash).Replace("-", "").ToLower();
            return $"{hashStr.Substring(0, 8)}-{hashStr.Substring(8, 4)}-{hashStr.Substring(12, 4)}-{hashStr.Substring(16, 4)}-{hashStr.Substring(20, 12)}";
        }

        private void DownloadSkin(PlayerProfile profile)
        {
            try
            {
                // Same folder naming as SaveProfile, so the avatar lands next to profile.json.
                var playerFolder = System.IO.Path.Combine(_profilesRoot, profile.UUID.Replace("-", ""));
                System.IO.Directory.CreateDirectory(playerFolder);
                var avatarPath = System.IO.Path.Combine(playerFolder, "avatar.png");

                // A dashed 36-character UUID selects the avatar lookup by UUID; any other form
                // falls back to a lookup by player name.
                if (profile.UUID.Length == 36 && profile.UUID.Contains("-"))
                {
                    var cleanUuid = profile.UUID.Replace("-", "");
                    using (var client = new WebClient())
                    {
                        client.DownloadFile($"https://crafatar.com/avatars/{cleanUuid}?size=64&overlay", avatarPath);
                    }
                }
                else
                {
                    using (var client = new WebClient())
                    {
                        client.DownloadFile($"https://minotar.net/avatar/{Uri.EscapeDataString(profile.PlayerName)}/64", avatarPath);
                    }
                }

                // Reached only when the download finished; a failed download keeps the earlier
                // avatar path and time, and the empty catch hides the error.
                profile.LocalAvatarPath = avatarPath;
                profile.SkinLastUpdated = DateTime.Now;
                Logger.Info($"皮肤已更新: {profile.PlayerName}");
            }
            catch { }
        }

        private void SaveProfile(PlayerProfile profile)
        {
            try
            {
                var playerFolder = System.IO.Path.Combine(_profilesRoot, profile.UUID.Replace("-", ""));
                System.IO.Directory.CreateDirectory(playerFolder);

                // Serializes every property not marked JsonIgnore, then replaces the time values
                // with fixed text formats that TryParseDateTime and TryParseTimeSpan read back.
                var profileData = JObject.FromObject(profile);
                // Days appear only from one day up: 1 day 2 h 3 min 4 s becomes "1.02:03:04", and
                // 5 minutes becomes "00:05:00".
                profileData["TotalPlayTime"] = profile.TotalPlayTime.TotalDays >= 1
                    ? profile.TotalPlayTime.ToString(@"d\.hh\:mm\:ss")
                    : profile.TotalPlayTime.ToString(@"hh\:mm\:ss");
                profileData["FirstSeen"] = profile.FirstSeen.ToString("yyyy-MM-dd HH:mm:ss");
                profileData["LastSeen"] = profile.LastSeen.ToString("yyyy-MM-dd HH:mm:ss");
                // A skin time never set stays DateTime.MinValue and keeps its default serialized
                // form.
                if (profile.SkinLastUpdated != DateTime.MinValue)
                    profileData["SkinLastUpdated"] = profile.SkinLastUpdated.ToString("yyyy-MM-dd HH:mm:ss");

                var json = profileData.ToString(Formatting.Indented);
                // Overwrites the whole file on each save; errors are logged and not rethrown.
                System.IO.File.WriteAllText(System.IO.Path.Combine(playerFolder, "profile.json"), json, Encoding.UTF8);
            }
            catch (Exception ex) { Logger.Error(ex, $"保存玩家档案失败: {profile.PlayerName}"); }
        }

        private void LoadAllProfiles()
        {
            try
            {
                // Both caches are emptied first, so a reload drops any profile whose file is gone.
                _profileCacheByName.Clear();
                _profileCacheByUUID.Clear();

                if (!System.IO.Directory.Exists(_profilesRoot))
                    return;

                var playerFolders = System.IO.Directory.GetDirectories(_profilesRoot);

                foreach (var folder in playerFolders)
                {
                    var profilePath = System.IO.Path.Combine(folder, "profile.json");
                    // Folders without profile.json are skipped.
                    if (!System.IO.File.Exists(profilePath)) continue;

                    try
                    {
                        var json = System.IO.File.ReadAllText(profilePath, Encoding.UTF8);
                        var data = JObject.Parse(json);

                        // Missing fields fall back: the name to the folder name, the UUID to an
                        // offline UUID from the folder name, and counts and times to zero or
                        // DateTime.MinValue.
                        var profile = new PlayerProfile
                        {
                            PlayerName = data["PlayerName"]?.ToString() ?? System.IO.Path.GetFileName(folder),
                            UUID = data["UUID"]?.ToString() ?? GenerateOfflineUUID(System.IO.Path.GetFileName(folder)),
                            LastKnownIP = data["LastKnownIP"]?.ToString() ?? "未知",
                            FirstSeen = TryParseDateTime(data["FirstSeen"]),
                            LastSeen = TryParseDateTime(data["LastSeen"]),
                            LoginCount = data["LoginCount"]?.Value<int>() ?? 0,
                            TotalPlayTime = TryParseTimeSpan(data["TotalPlayTime"]?.ToString()),
                            LocalAvatarPath = System.IO.Path.Combine(folder, "avatar.png"),
                            SkinLastUpdated = TryParseDateTime(data["SkinLastUpdated"])
                        };

                        // The avatar path is always rebuilt from the folder, not read from the
                        // JSON, and is blanked when the image file is absent.
                        if (!System.IO.File.Exists(profile.LocalAvatarPath))
                            profile.LocalAvatarPath = "";

                        // If two folders hold the same name, the folder read later takes the name
                        // key, while both profiles stay in the UUID cache under their own UUIDs.
                        _profileCacheByName[profile.PlayerName] = profile;
                        if (!string.IsNullOrEmpty(profile.UUID))
                            _profileCacheByUUID[profile.UUID] = profile;
                    }
                    catch { }
                }

                Logger.Info($"已加载 {_profileCacheByName.Count} 个玩家档案");
            }
            catch { }
        }

        private void ReloadFromDisk()
        {
            LoadAllProfiles();
        }

        private DateTime TryParseDateTime(JToken token)
        {
            if (token == null) return DateTime.MinValue;
            var str = token.ToString();

            // Tries the format SaveProfile writes, then a T-separated form, then a general parse
            // with the current culture. Anything else gives DateTime.MinValue, which the Formatted
            // properties show as unknown.
            if (DateTime.TryParseExact(str, "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out DateTime parsed))
                return parsed;
            if (DateTime.TryParseExact(str, "yyyy-MM-ddTHH:mm:ss", null, System.Globalization.DateTimeStyles.None, out parsed))
                return parsed;
            if (DateTime.TryParse(str, out parsed))
                return parsed;

            return DateTime.MinValue;
        }

        private TimeSpan TryParseTimeSpan(string value)
        {
            if (string.IsNullOrEmpty(value)) return TimeSpan.Zero;
            // The form without days goes first, then the one with days: "1.02:03:04" fails the
            // first and matches the second.
            if (TimeSpan.TryParseExact(value, @"hh\:mm\:ss", null, out var ts)) return ts;
            if (TimeSpan.TryParseExact(value, @"d\.hh\:mm\:ss", null, out ts)) return ts;
            if (TimeSpan.TryParse(value, out ts)) return ts;
            // The last tries parse with the current culture and then the invariant culture; if
            // both fail the result is zero.
            if (TimeSpan.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out ts)) return ts;
            return TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Profile data written to profile.json; the JsonIgnore properties are display text only and
    /// are not saved.
    /// </summary>
    public class PlayerProfile
    {
        public string PlayerName { get; set; }
        public string UUID { get; set; }
        public string LastKnownIP { get; set; }
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
        public int LoginCount { get; set; }
        public TimeSpan TotalPlayTime { get; set; }
        public string LocalAvatarPath { get; set; }
        public DateTime SkinLastUpdated { get; set; }

        [JsonIgnore]
        public string TotalPlayTimeFormatted
        {
            get
            {
                // Counts whole total hours, so days are folded in: 26 hours shows as "26h 0m", 90
                // minutes as "1h 30m" and 75 seconds as "1m 15s".
                if (TotalPlayTime.TotalHours >= 1)
                    return $"{(int)TotalPlayTime.TotalHours}h {TotalPlayTime.Minutes}m";
                if (TotalPlayTime.TotalMinutes >= 1)
                    return $"{(int)TotalPlayTime.TotalMinutes}m {TotalPlayTime.Seconds}s";
                return $"{TotalPlayTime.Seconds}s";
            }
        }

        [JsonIgnore]
        public string FirstSeenFormatted
        {
            get
            {
                // MinValue marks a time that was missing or could not be parsed.
                if (FirstSeen == DateTime.MinValue) return "未知";
                return FirstSeen.ToString("yyyy-MM-dd HH:mm");
            }
        }

        [JsonIgnore]
        public string LastSeenFormatted
        {
            get
            {
                if (LastSeen == DateTime.MinValue) return "未知";
                return LastSeen.ToString("yyyy-MM-dd HH:mm");
            }
        }
    }
}
