/*
 * Keeps this manager's own ban records in banuser.json beside the executable, lifts timed bans
 * when they expire, and offers a window for banning and unbanning players by hand. The constructor
 * loads the records, arms a timer for each timed ban still running and marks the ones already past
 * as pending. SetCallbacks then supplies the server check, the command sender and the log sink
 * that ExecuteUnban and ProcessPendingUnbans use to send pardon commands. Each change to the list
 * is written back through SaveBanUsers, and the manager window also edits the server's
 * banned-players.json in the modpack folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using NLog;

namespace MinecraftServerManager.Services
{
    public class BanlistService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly string _banUserPath;
        /// <summary>
        /// One running unban timer per player, keyed by the lowercased name, so CancelTimer can
        /// find it whatever case the caller uses.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Timers.Timer> _timers = new System.Collections.Generic.Dictionary<string, System.Timers.Timer>();
        /// <summary>
        /// Entries whose Expires is "forever" are permanent; any other value is read as a local
        /// time stamp.
        /// </summary>
        private List<BanUserEntry> _banEntries;
        /// <summary>
        /// These three callbacks stay null until SetCallbacks runs; a null server check counts as a
        /// stopped server, and a null sender counts as a pardon that was not sent.
        /// </summary>
        private Func<bool> _isServerRunning;
        private Func<string, bool> _sendCommand;
        private Action<string> _onUnbanLog;
        /// <summary>
        /// Set when banuser.json exists but could not be read; the file is then never written, so
        /// the bans it holds are not replaced by the empty list used in their place.
        /// </summary>
        private bool _fileUnreadable;

        /// <summary>
        /// One ban as stored in banuser.json; PendingUnban marks a ban whose expiry has passed but
        /// whose pardon command has not gone through yet.
        /// </summary>
        public class BanUserEntry
        {
            public string PlayerName { get; set; }
            public string Reason { get; set; }
            public string Created { get; set; }
            public string Expires { get; set; }
            public bool PendingUnban { get; set; }
        }

        /// <summary>
        /// Mirrors one entry of the server's banned-players.json, which the manager window reads
        /// and rewrites.
        /// </summary>
        public class BanlistPlayer
        {
            public string Name { get; set; }
            public string Created { get; set; }
            public string Source { get; set; }
            public string Expires { get; set; }
            public string Reason { get; set; }
        }

        public BanlistService()
        {
            _banUserPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "banuser.json");
            _banEntries = LoadBanUsers();

            foreach (var entry in _banEntries)
            {
                // Permanent bans and expiries that do not parse get no timer and stay banned until
                // someone lifts them by hand.
                if (entry.Expires != "forever" && DateTime.TryParse(entry.Expires, out DateTime expiresDT))
                {
                    var remaining = (expiresDT - DateTime.Now).TotalMilliseconds;
                    if (remaining > 0)
                    {
                        ScheduleUnban(entry);
                    }
                    else
                    {
                        // Already expired while the program was not running; the pardon is left
                        // for ProcessPendingUnbans, because no command sender exists yet at this
                        // point.
                        entry.PendingUnban = true;
                    }
                }
            }
            // Writes the list back so the new PendingUnban flags are kept on disk.
            SaveBanUsers();
        }

        /// <summary>
        /// Until this runs, any timer that fires finds no server check and marks its entry pending
        /// instead of pardoning.
        /// </summary>
        public void SetCallbacks(Func<bool> isServerRunning, Func<string, bool> sendCommand, Action<string> onUnbanLog)
        {
            _isServerRunning = isServerRunning;
            _sendCommand = sendCommand;
            _onUnbanLog = onUnbanLog;
        }

        /// <summary>
        /// Sends a pardon for each pending entry in list order and drops each one that succeeds.
        /// For example, with three pending entries where the second send fails, the first is
        /// removed and the second and third stay pending for a later call.
        /// </summary>
        public void ProcessPendingUnbans()
        {
            var pending = _banEntries.Where(b => b.PendingUnban).ToList();
            foreach (var entry in pending)
            {
                if (_sendCommand != null && _sendCommand($"pardon {entry.PlayerName}"))
                {
                    // Lifted like a timed unban: the entry leaves the list once the pardon is sent.
                    _banEntries.Remove(entry);
                    _onUnbanLog?.Invoke($"[自动解封] {entry.PlayerName} 的封禁已到期，已自动解除（延迟执行）\n");
                }
                else
                {
                    // A failed send stops the loop, so no further pardons are tried while commands
                    // are not getting through.
                    break;
                }
            }
            // Saves whenever there were pending entries at all, even if none was lifted.
            if (pending.Count > 0)
            {
                SaveBanUsers();
            }
        }

        public List<BanUserEntry> GetBanEntries() => _banEntries;

        /// <summary>
        /// Records a ban from a duration text, saves it, arms its timer if it is timed, then sends
        /// the ban command. An empty duration, "forever", or text that does not match gives a
        /// permanent ban.
        /// </summary>
        public void AddBan(string playerName, string reason, string duration)
        {
            if (string.IsNullOrEmpty(playerName)) return;

            string expires = "forever";
            int seconds = 0;

            if (!string.IsNullOrEmpty(duration) && duration.ToLower() != "forever")
            {
                // A number with an optional unit: "2h" gives 7200 seconds, "3d" gives 259200, and
                // a bare "90" is read as minutes, giving 5400.
                var regex = new System.Text.RegularExpressions.Regex(@"^(\d+)\s*(h|m|d)?$");
                var match = regex.Match(duration.ToLower().Trim());
                if (match.Success)
                {
                    int value = int.Parse(match.Groups[1].Value);
                    string unit = match.Groups[2].Value;
                    if (unit == "h") seconds = value * 3600;
                    else if (unit == "d") seconds = value * 86400;
                    else seconds = value * 60;

                    // A value of zero, such as "0h", leaves the ban permanent.
                    if (seconds > 0)
                    {
                        DateTime expiryDT = DateTime.Now.AddSeconds(seconds);
                        expires = expiryDT.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                }
            }

            // Any earlier ban for this name is dropped first, whatever its case, with its timer, so
            // a player never has two entries and an old timer never lifts the new ban.
            _banEntries.RemoveAll(b => b.PlayerName.Equals(playerName, StringComparison.OrdinalIgnoreCase));
            CancelTimer(playerName);

            var entry = new BanUserEntry
            {
                PlayerName = playerName,
                Reason = reason ?? "违反服务器规则",
                Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Expires = expires
            };
            _banEntries.Add(entry);
            SaveBanUsers();

            if (seconds > 0) ScheduleUnban(entry);

            _sendCommand?.Invoke($"ban {playerName} {reason}");
        }

        /// <summary>
        /// Drops every entry for the name, whatever its case, stops its timer, saves, and then
        /// sends the pardon.
        /// </summary>
        public void Unban(string playerName)
        {
            _banEntries.RemoveAll(b => b.PlayerName.Equals(playerName, StringComparison.OrdinalIgnoreCase));
            CancelTimer(playerName);
            SaveBanUsers();
            _sendCommand?.Invoke($"pardon {playerName}");
        }

        /// <summary>
        /// Arms a one-shot timer for the entry's expiry, or unbans at once when that time has
        /// already passed. Any timer already held for the same name is replaced.
        /// </summary>
        private void ScheduleUnban(BanUserEntry entry)
        {
            if (!DateTime.TryParse(entry.Expires, out DateTime expiresDT)) return;
            var remaining = expiresDT - DateTime.Now;
            if (remaining.TotalMilliseconds <= 0)
            {
                ExecuteUnban(entry);
                return;
            }

            CancelTimer(entry.PlayerName);
            // A timer waits at most int.MaxValue ms (about 24.8 days); a later expiry, such as a
            // 30-day ban, is reached in steps, each one scheduling the rest.
            var timer = new Timer(Math.Min(remaining.TotalMilliseconds, int.MaxValue));
            timer.AutoReset = false;
            // remaining is the span measured when this timer was armed. A 30-day ban
            // (2,592,000,000 ms) first waits int.MaxValue ms, and the handler then calls
            // ScheduleUnban again for the rest.
            timer.Elapsed += (s, e) => { if (remaining.TotalMilliseconds > int.MaxValue) ScheduleUnban(entry); else ExecuteUnban(entry); };
            timer.Start();
            // Stored under the lowercased name, which is the key CancelTimer and ExecuteUnban look
            // up.
            _timers[entry.PlayerName.ToLower()] = timer;
        }

        /// <summary>
        /// With the server running and the pardon sent, the entry is removed. If the send fails, or
        /// the server is stopped, the entry is kept as pending for ProcessPendingUnbans. The change
        /// is saved in each case.
        /// </summary>
        private void ExecuteUnban(BanUserEntry entry)
        {
            if (_isServerRunning != null && _isServerRunning())
            {
                if (_sendCommand != null && _sendCommand($"pardon {entry.PlayerName}"))
                {
                    _onUnbanLog?.Invoke($"[自动解封] {entry.PlayerName} 的封禁已到期，已自动解除\n");
                    _banEntries.Remove(entry);
                    SaveBanUsers();
                }
                else
                {
                    entry.PendingUnban = true;
                    SaveBanUsers();
                }
            }
            else
            {
                entry.PendingUnban = true;
                SaveBanUsers();
                _onUnbanLog?.Invoke($"[自动解封] {entry.PlayerName} 的封禁已到期，等待服务器启动后解封\n");
            }
            // The timer has fired, so its slot is cleared whichever way the unban went.
            _timers.Remove(entry.PlayerName.ToLower());
        }

        /// <summary>
        /// Stops, disposes and forgets the timer for a name; a name with no timer is ignored.
        /// </summary>
        private void CancelTimer(string playerName)
        {
            var key = playerName.ToLower();
            if (_timers.TryGetValue(key, out Timer timer))
            {
                timer.Stop();
                timer.Dispose();
                _timers.Remove(key);
            }
        }

        /// <summary>
        /// A missing file gives an empty list and leaves _fileUnreadable unset, so the first save
        /// creates the file.
        /// </summary>
        private List<BanUserEntry> LoadBanUsers()
        {
            try
            {
                if (File.Exists(_banUserPath))
                {
                    string json = File.ReadAllText(_banUserPath);
                    // A file that holds "null" gives null from the deserializer, so an empty list
                    // is used instead; a read or parse error also gives an empty list, and the
                    // file is left as it is.
                    return JsonConvert.DeserializeObject<List<BanUserEntry>>(json) ?? new List<BanUserEntry>();
                }
            }
            catch (Exception ex)
            {
                _fileUnreadable = true;
                Logger.Error(ex, "读取封禁列表失败，banuser.json 将不会被覆盖");
            }
            return new List<BanUserEntry>();
        }

        private void SaveBanUsers()
        {
            // Once the file has failed to load, nothing is written for the rest of this instance's
            // life.
            if (_fileUnreadable) return;
            try
            {
                string json = JsonConvert.SerializeObject(_banEntries, Formatting.Indented);
                File.WriteAllText(_banUserPath, json);
            }
            catch { }
        }

        /// <summary>
        /// Reads the server's ban file at the given path. A missing file, a file holding "null", or
        /// any read or parse error gives an empty list.
        /// </summary>
        private List<BanlistPlayer> LoadBanlist(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    return JsonConvert.DeserializeObject<List<BanlistPlayer>>(File.ReadAllText(path)) ?? new List<BanlistPlayer>();
                }
            }
            catch { }
            return new List<BanlistPlayer>();
        }

        private void SaveBanlist(string path, List<BanlistPlayer> players)
        {
            try
            {
                string json = JsonConvert.SerializeObject(players, Formatting.Indented);
                File.WriteAllText(path, json);
            }
            catch { }
        }

        /// <summary>
        /// Builds the ban manager window in code and shows it modally, so this call returns only
        /// when the window closes. The buttons edit both banuser.json and the server's
        /// banned-players.json, and they send commands through the sendCommand passed in, not
        /// through the one given to SetCallbacks.
        /// </summary>
        public void OpenBanlistManager(string modpackPath, Window owner, Action<string> sendCommand)
        {
            string blPath = Path.Combine(modpackPath, "banned-players.json");
            var win = new Window
            {
                Title = "黑名单管理",
                Width = 650,
                Height = 550,
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var mainGrid = new Grid { Margin = new Thickness(10) };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The middle row takes the remaining height, between the header row and the input row,
            // which are both sized to their content.
            mainGrid.RowDefinitions.Add(new RowDefinition());
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // RefreshList redraws the list and its count together, at opening and after each button.
            var header = new TextBlock { FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) };
            mainGrid.Children.Add(header);

            var listBox = new ListBox { Height = 220 };
            // Local function, so every button handler refreshes the same list box and header.
            void RefreshList()
            {
                RefreshBanListFromEntries(listBox);
                header.Text = $"黑名单玩家 ({_banEntries.Count} 人)";
            }
            RefreshList();
            Grid.SetRow(listBox, 1);
            mainGrid.Children.Add(listBox);

            var inputPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };

            var namePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            namePanel.Children.Add(new TextBlock { Text = "玩家ID:", Width = 60, VerticalAlignment = VerticalAlignment.Center });
            var nameBox = new TextBox { Width = 180, Height = 26, Margin = new Thickness(0, 0, 10, 0) };
            namePanel.Children.Add(nameBox);
            inputPanel.Children.Add(namePanel);

            var reasonPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            reasonPanel.Children.Add(new TextBlock { Text = "封禁原因:", Width = 60, VerticalAlignment = VerticalAlignment.Center });
            var reasonBox = new TextBox { Width = 500, Height = 26, Text = "违反服务器规则" };
            reasonPanel.Children.Add(reasonBox);
            inputPanel.Children.Add(reasonPanel);

            var durationPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            durationPanel.Children.Add(new TextBlock { Text = "封禁时长:", Width = 60, VerticalAlignment = VerticalAlignment.Center });
            var durationCombo = new ComboBox { Width = 130, Height = 26, Margin = new Thickness(0, 0, 10, 0) };
            durationCombo.Items.Add("永久封禁");
            durationCombo.Items.Add("1 小时");
            durationCombo.Items.Add("6 小时");
            durationCombo.Items.Add("1 天");
            durationCombo.Items.Add("3 天");
            durationCombo.Items.Add("7 天");
            durationCombo.Items.Add("30 天");
            durationCombo.Items.Add("自定义");
            durationCombo.SelectedIndex = 0;
            durationPanel.Children.Add(durationCombo);

            var customPanel = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
            var customValueBox = new TextBox { Width = 60, Height = 26, Margin = new Thickness(0, 0, 5, 0), Text = "1" };
            customPanel.Children.Add(customValueBox);
            var customUnitCombo = new ComboBox { Width = 70, Height = 26 };
            customUnitCombo.Items.Add("分钟");
            customUnitCombo.Items.Add("小时");
            customUnitCombo.Items.Add("天");
            customUnitCombo.SelectedIndex = 1;
            customPanel.Children.Add(customUnitCombo);
            durationPanel.Children.Add(customPanel);

            durationCombo.SelectionChanged += (s, e) =>
            {
                // Index 7 is the custom entry, the last of the eight items added above; only that
                // choice shows the value and unit boxes.
                customPanel.Visibility = durationCombo.SelectedIndex == 7 ? Visibility.Visible : Visibility.Collapsed;
            };

            inputPanel.Children.Add(durationPanel);

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(60, 8, 0, 0) };
            var addBtn = new Button { Content = "封禁玩家", Width = 90, Height = 30, Background = Brushes.DarkRed, Foreground = Brushes.White, FontWeight = FontWeights.Bold };
            var unbanBtn = new Button { Content = "解除封禁", Width = 90, Height = 30, Margin = new Thickness(10, 0, 0, 0), Background = Brushes.Green, Foreground = Brushes.White, FontWeight = FontWeights.Bold };
            var refreshBtn = new Button { Content = "刷新列表", Width = 90, Height = 30, Margin = new Thickness(10, 0, 0, 0), Background = Brushes.DodgerBlue, Foreground = Brushes.White };
            btnPanel.Children.Add(addBtn);
            btnPanel.Children.Add(unbanBtn);
            btnPanel.Children.Add(refreshBtn);
            inputPanel.Children.Add(btnPanel);

            Grid.SetRow(inputPanel, 2);
            mainGrid.Children.Add(inputPanel);

            addBtn.Click += (s, e) =>
            {
                string name = nameBox.Text.Trim();
                if (string.IsNullOrEmpty(name)) { MessageBox.Show("请输入玩家 ID", "提示"); return; }
                // A name already listed is refused here, compared without regard to case.
                if (_banEntries.Any(p => p.PlayerName.Equals(name, StringComparison.OrdinalIgnoreCase))) { MessageBox.Show("该玩家已在黑名单中", "提示"); return; }

                string reason = reasonBox.Text.Trim();
                if (string.IsNullOrEmpty(reason)) reason = "违反服务器规则";

                string expires = "forever";
                int seconds = 0;
                if (durationCombo.SelectedIndex != 0)
                {
                    if (durationCombo.SelectedIndex == 7)
                    {
                        // The custom value must be a positive whole number; for example, 2 with
                        // the hour unit (index 1) gives 7200 seconds.
                        if (!int.TryParse(customValueBox.Text, out int val) || val <= 0) { MessageBox.Show("请输入有效的时间数值", "输入错误"); return; }
                        switch (customUnitCombo.SelectedIndex)
                        {
                            case 0: seconds = val * 60; break;
                            case 1: seconds = val * 3600; break;
                            case 2: seconds = val * 86400; break;
                        }
                    }
                    else
                    {
                        switch (durationCombo.SelectedIndex)
                        {
                            case 1: seconds = 3600; break;
                            case 2: seconds = 21600; break;
                            case 3: seconds = 86400; break;
                            case 4: seconds = 259200; break;
                            case 5: seconds = 604800; break;
                            // Fixed lengths in seconds, from 1 hour (3600) up to 30 days (2592000
                            // = 30 × 86400).
                            case 6: seconds = 2592000; break;
                        }
                    }

                    if (seconds > 0)
                    {
                        DateTime expiryDT = DateTime.Now.AddSeconds(seconds);
                        expires = expiryDT.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                }

                var banEntry = new BanUserEntry { PlayerName = name, Reason = reason, Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Expires = expires };
                _banEntries.Add(banEntry);
                SaveBanUsers();
                // Only timed bans get a timer; ScheduleUnban gives each one the same treatment as
                // a ban added through AddBan.
                if (expires != "forever") ScheduleUnban(banEntry);

                // The server's file is read again on each click and the new player is appended, so
                // entries written by other sources stay in it.
                var banlist = LoadBanlist(blPath);
                var bannedPlayer = new BanlistPlayer { Name = name, Reason = reason, Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Source = "Server Manager", Expires = expires };
                banlist.Add(bannedPlayer);
                SaveBanlist(blPath, banlist);

                sendCommand?.Invoke($"ban {name} {reason}");
                RefreshList();
                nameBox.Clear();
                reasonBox.Text = "违反服务器规则";
            };

            unbanBtn.Click += (s, e) =>
            {
                if (listBox.SelectedIndex < 0) { MessageBox.Show("请先选择要解封的玩家", "提示"); return; }
                string selected = listBox.SelectedItem.ToString();
                // Gets the name back from the displayed text: the expired marker is removed, and
                // the name is the text before the first '-'. "Steve - griefing (永久)" gives
                // "Steve".
                string name = selected.Replace("[已过期] ", "").Split('-')[0].Trim();

                if (MessageBox.Show($"确定要解除 {name} 的封禁吗？", "确认解封", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _banEntries.RemoveAll(b => b.PlayerName.Equals(name, StringComparison.OrdinalIgnoreCase));
                    CancelTimer(name);
                    SaveBanUsers();

                    var banlist = LoadBanlist(blPath);
                    // In the server file the name is matched exactly, with case, while
                    // banuser.json entries above are matched without regard to case.
                    banlist.RemoveAll(p => p.Name == name);
                    SaveBanlist(blPath, banlist);

                    sendCommand?.Invoke($"pardon {name}");
                    RefreshList();
                }
            };

            refreshBtn.Click += (s, e) => RefreshList();

            win.Content = mainGrid;
            win.ShowDialog();
        }

        /// <summary>
        /// Shows each entry as status, name, reason and expiry. An empty or "forever" expiry is
        /// shown as permanent.
        /// </summary>
        private void RefreshBanListFromEntries(ListBox listBox)
        {
            listBox.Items.Clear();
            foreach (var entry in _banEntries)
            {
                string expiry = entry.Expires == "forever" || string.IsNullOrEmpty(entry.Expires) ? "永久" : $"至 {entry.Expires}";
                string status = "";
                // An expired ban that is still in the list, such as one waiting on a pending
                // pardon, is shown with the expired marker in front.
                if (entry.Expires != "forever" && !string.IsNullOrEmpty(entry.Expires) && DateTime.TryParse(entry.Expires, out DateTime expDT) && expDT < DateTime.Now)
                {
                    status = "[已过期] ";
                }
                listBox.Items.Add($"{status}{entry.PlayerName} - {entry.Reason} ({expiry})");
            }
        }
    }
}
