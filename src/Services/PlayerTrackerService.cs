/*
 * Tracks which players are online, and keeps a per-name history, by reading server console log
 * lines passed to ProcessLogLine one at a time. Each line is tried against four patterns in order
 * (login, join, lost connection, left), and only the first match acts. Login and join add a
 * PlayerInfo to the online map and a record to the history map, then raise events; the two leave
 * patterns go through RemovePlayer, which closes the session and adds its length to the history.
 * Both maps are keyed by the exact player name, and history entries are never removed.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace MinecraftServerManager.Services
{
    public class PlayerTrackerService
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Current sessions by player name; an entry exists only between a join or login line and
        /// the matching leave line, or until ClearOnlinePlayers.
        /// </summary>
        private readonly ConcurrentDictionary<string, PlayerInfo> _onlinePlayers = new ConcurrentDictionary<string, PlayerInfo>();
        /// <summary>
        /// Lifetime records by player name, created on first join and then updated in place;
        /// nothing here removes them.
        /// </summary>
        private readonly ConcurrentDictionary<string, PlayerHistory> _playerHistory = new ConcurrentDictionary<string, PlayerHistory>();

        public event Action<PlayerInfo> OnPlayerJoined;
        public event Action<PlayerInfo> OnPlayerLeft;
        public event Action OnPlayerListChanged;
        public event Action<string, string> PlayerProfileUpdated;

        /// <summary>
        /// Captures the name and a dotted-digit address; a login line whose address has other
        /// characters fails this pattern, so that player is picked up only by the join line.
        /// </summary>
        private static readonly Regex LoginRegex = new Regex(
            @"\[.*?\]\s*\[.*?INFO\]:\s*(\w+)\[/([\d\.]+):\d+\]\s*logged in with entity id",
            RegexOptions.Compiled);
        private static readonly Regex JoinRegex = new Regex(
            @"\[.*?\]\s*\[.*?INFO\]:\s*(\w+)\s*joined the game",
            RegexOptions.Compiled);
        private static readonly Regex DisconnectRegex = new Regex(
            @"\[.*?\]\s*\[.*?INFO\]:\s*(\w+)\s*lost connection",
            RegexOptions.Compiled);
        private static readonly Regex LeaveRegex = new Regex(
            @"\[.*?\]\s*\[.*?INFO\]:\s*(\w+)\s*left the game",
            RegexOptions.Compiled);

        public List<PlayerInfo> GetOnlinePlayers()
        {
            // Returns a sorted snapshot list, so callers can iterate it while the map keeps
            // changing.
            return _onlinePlayers.Values.OrderBy(p => p.PlayerName).ToList();
        }

        public int OnlineCount => _onlinePlayers.Count;

        public List<PlayerHistory> GetPlayerHistory()
        {
            return _playerHistory.Values.OrderByDescending(p => p.LastSeen).ToList();
        }

        public void ProcessLogLine(string logLine)
        {
            // Null or empty lines are ignored before any pattern is tried.
            if (string.IsNullOrEmpty(logLine)) return;

            try
            {
                var loginMatch = LoginRegex.Match(logLine);
                if (loginMatch.Success)
                {
                    string playerName = loginMatch.Groups[1].Value;
                    string ip = loginMatch.Groups[2].Value;

                    var playerInfo = new PlayerInfo
                    {
                        PlayerName = playerName,
                        IPAddress = ip,
                        JoinTime = DateTime.Now,
                        IsOnline = true,
                        SkinUrl = GetSkinUrl(playerName),
                        UUID = null
                    };

                    // The indexer overwrites any session already stored for this name, which
                    // resets JoinTime without raising OnPlayerLeft.
                    _onlinePlayers[playerName] = playerInfo;

                    // A first sighting creates a record with TotalJoins 1; later logins keep
                    // FirstSeen and TotalPlayTime and bump the count, so a third login gives
                    // TotalJoins 3.
                    _playerHistory.AddOrUpdate(playerName,
                        new PlayerHistory
                        {
                            PlayerName = playerName,
                            FirstSeen = DateTime.Now,
                            LastSeen = DateTime.Now,
                            LastIP = ip,
                            TotalJoins = 1
                        },
                        (key, old) =>
                        {
                            old.LastSeen = DateTime.Now;
                            old.LastIP = ip;
                            old.TotalJoins++;
                            return old;
                        });

                    Logger.Info("玩家上线: " + playerName + " IP: " + ip);
                    OnPlayerJoined?.Invoke(playerInfo);
                    OnPlayerListChanged?.Invoke();
                    // Only the login path raises this event, because only it knows the address.
                    PlayerProfileUpdated?.Invoke(playerName, ip);
                    return;
                }

                var joinMatch = JoinRegex.Match(logLine);
                if (joinMatch.Success)
                {
                    string playerName = joinMatch.Groups[1].Value;
                    // When the name is already online from a login line, the join line adds
                    // nothing, so one session is not counted twice.
                    if (!_onlinePlayers.ContainsKey(playerName))
                    {
                        var playerInfo = new PlayerInfo
                        {
                            PlayerName = playerName,
                            IPAddress = "未知",
                            JoinTime = DateTime.Now,
                            IsOnline = true,
                            SkinUrl = GetSkinUrl(playerName),
                            UUID = null
                        };

                        _onlinePlayers[playerName] = playerInfo;
                        // No LastIP is given here: a new record has LastIP null, and an existing
                        // one keeps its last known address.
                        _playerHistory.AddOrUpdate(playerName,
                            new PlayerHistory
                            {
                                PlayerName = playerName,
                                FirstSeen = DateTime.Now,
                                LastSeen = DateTime.Now,
                                TotalJoins = 1
                            },
                            (key, old) =>
                            {
                                old.LastSeen = DateTime.Now;
                                old.TotalJoins++;
                                return old;
                            });
                        Logger.Info("玩家上线（无IP）: " + playerName);
                        OnPlayerJoined?.Invoke(playerInfo);
                        OnPlayerListChanged?.Invoke();
                    }
                    return;
                }

                var disconnectMatch = DisconnectRegex.Match(logLine);
                if (disconnectMatch.Success)
                {
                    // The two leave patterns share RemovePlayer, which acts only if the name is
                    // still online, so two leave lines for one session raise only one
                    // OnPlayerLeft.
                    RemovePlayer(disconnectMatch.Groups[1].Value);
                    return;
                }

                var leaveMatch = LeaveRegex.Match(logLine);
                if (leaveMatch.Success)
                {
                    RemovePlayer(leaveMatch.Groups[1].Value);
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure while handling one line is logged and swallowed, so the caller can go
                // on feeding later lines.
                Logger.Error(ex, "处理玩家日志失败");
            }
        }

        /// <summary>
        /// Marks the removed session as ended and adds its length to the history; for example, a
        /// join at 10:00 and a leave at 10:45 add 45 minutes to TotalPlayTime.
        /// </summary>
        private void RemovePlayer(string playerName)
        {
            if (_onlinePlayers.TryRemove(playerName, out var playerInfo))
            {
                // Setting IsOnline false with LeaveTime freezes OnlineDuration for anyone still
                // holding this object, such as an OnPlayerLeft handler.
                playerInfo.IsOnline = false;
                playerInfo.LeaveTime = DateTime.Now;

                if (_playerHistory.TryGetValue(playerName, out var history))
                {
                    history.LastSeen = DateTime.Now;
                    history.TotalPlayTime += DateTime.Now - playerInfo.JoinTime;
                }

                Logger.Info("玩家离线: " + playerName);
                OnPlayerLeft?.Invoke(playerInfo);
                OnPlayerListChanged?.Invoke();
            }
        }

        private string GetSkinUrl(string playerName)
        {
            // Built from the name alone, with no network request.
            return "https://minotar.net/avatar/" + playerName + "/32";
        }

        /// <summary>
        /// Blocking lookup of the name's id with a 5-second timeout, returning an avatar URL keyed
        /// by that id; any exception, an empty body or a missing id gives null.
        /// </summary>
        public static string GetMojangSkinUrl(string playerName)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("https://api.mojang.com/users/profiles/minecraft/" + playerName);
                request.Timeout = 5000;

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var json = reader.ReadToEnd();
                    if (!string.IsNullOrEmpty(json))
                    {
                        var data = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(json);
                        string uuid = data?.id?.ToString();
                        if (!string.IsNullOrEmpty(uuid))
                        {
                            return "https://crafatar.com/avatars/" + uuid + "?size=32&overlay";
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Drops all sessions at once without raising OnPlayerLeft or adding play time to the
        /// history.
        /// </summary>
        public void ClearOnlinePlayers()
        {
            _onlinePlayers.Clear();
            OnPlayerListChanged?.Invoke();
            Logger.Info("已清除在线玩家列表");
        }
    }

    public class PlayerInfo
    {
        public string PlayerName { get; set; }
        public string IPAddress { get; set; }
        public DateTime JoinTime { get; set; }
        public DateTime? LeaveTime { get; set; }
        public bool IsOnline { get; set; }
        public string SkinUrl { get; set; }
        public string UUID { get; set; }

        /// <summary>
        /// A session that has ended reports its fixed length, and an open one reports the time
        /// since JoinTime.
        /// </summary>
        public string OnlineDuration
        {
            get
            {
                if (!IsOnline && LeaveTime.HasValue)
                    return FormatDuration(LeaveTime.Value - JoinTime);
                return FormatDuration(DateTime.Now - JoinTime);
            }
        }

        /// <summary>
        /// Picks the largest unit that fits, for example 3725 s gives "1h 2m", 125 s gives "2m 5s"
        /// and 42 s gives "42s".
        /// </summary>
        private string FormatDuration(TimeSpan duration)
        {
            if (duration.TotalHours >= 1)
                return string.Format("{0}h {1}m", (int)duration.TotalHours, duration.Minutes);
            if (duration.TotalMinutes >= 1)
                return string.Format("{0}m {1}s", (int)duration.TotalMinutes, duration.Seconds);
            return string.Format("{0}s", duration.Seconds);
        }
    }

    public class PlayerHistory
    {
        public string PlayerName { get; set; }
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
        public string LastIP { get; set; }
        public int TotalJoins { get; set; }
        /// <summary>
        /// Grows only in RemovePlayer, so a session still open adds nothing yet.
        /// </summary>
        public TimeSpan TotalPlayTime { get; set; }
    }
}
