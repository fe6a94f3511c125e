/*
 * Reads server.properties to decide whether the whitelist is on, and only then opens a modal WPF
 * dialog, built in code, that lists the names in whitelist.json. Add and remove change one
 * in-memory list shared by the click handlers, write the whole list back to the file, then send
 * the matching console command through sendCommand when one is given. Refresh sends a reload and
 * rereads the file. LoadWhitelist rethrows its failures, while SaveWhitelist only logs them, so a
 * failed save shows up only in the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace MinecraftServerManager.Services
{
    public class WhitelistService
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public class WhitelistPlayer
        {
            public string Name { get; set; }
            public string UUID { get; set; }
        }

        public bool IsWhitelistEnabled(string modpackPath)
        {
            string propertiesPath = Path.Combine(modpackPath, "server.properties");
            if (!File.Exists(propertiesPath))
            {
                return false;
            }

            string[] lines = File.ReadAllLines(propertiesPath);
            foreach (var line in lines)
            {
                string trimmed = line.TrimStart();
                // Only a line that starts with the exact key and "=" matches, after leading
                // whitespace is dropped. A line beginning with "#" or written as "white-list =" is
                // skipped, and the first matching line decides.
                if (trimmed.StartsWith("white-list="))
                {
                    // This takes the text between the first and second "=". For example,
                    // "white-list= TRUE " becomes "true".
                    string value = trimmed.Split('=')[1].Trim().ToLower();
                    return value == "true";
                }
            }

            return false; // default white-list=false
        }

        /// <summary>
        /// Same test as IsWhitelistEnabled, so managing is allowed exactly when the whitelist is
        /// on.
        /// </summary>
        public bool CanManage(string modpackPath)
        {
            return IsWhitelistEnabled(modpackPath);
        }

        /// <summary>
        /// Blocks until the dialog closes. sendCommand may be null, and then only whitelist.json
        /// changes.
        /// </summary>
        public void OpenWhitelistManager(string modpackPath, Window owner, Action<string> sendCommand)
        {
            if (!IsWhitelistEnabled(modpackPath))
            {
                MessageBox.Show(
                    "白名单功能未开启。\n\n请在 server.properties 中将 white-list 设置为 true，\n或使用 AI 智能配置助手开启白名单功能。",
                    "白名单未启用",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            string wlPath = Path.Combine(modpackPath, "whitelist.json");
            // Null, after telling the user, when the file can't be read: the dialog then changes
            // nothing.
            List<WhitelistPlayer> LoadOrTell()
            {
                try { return LoadWhitelist(wlPath); }
                catch (Exception ex) { MessageBox.Show($"读取白名单失败: {ex.Message}", "错误"); return null; }
            }
            List<WhitelistPlayer> players = LoadOrTell();
            if (players == null) return;

            var win = new Window
            {
                Title = "白名单管理",
                Width = 500,
                Height = 450,
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            var grid = new Grid { Margin = new Thickness(10) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var header = new TextBlock
            {
                Text = $"白名单玩家 ({players.Count} 人)",
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 8)
            };
            grid.Children.Add(header);
            // Reads players.Count at the moment it is called, so each handler calls it after
            // changing the list.
            void ShowCount() => header.Text = $"白名单玩家 ({players.Count} 人)";

            // Rows hold plain name strings in the same order as players. Removal finds the player
            // by the row text, not by position.
            var listBox = new ListBox { Height = 280 };
            foreach (var p in players)
            {
                listBox.Items.Add(p.Name);
            }
            Grid.SetRow(listBox, 1);
            grid.Children.Add(listBox);

            var actionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0)
            };

            var nameBox = new TextBox
            {
                Width = 200,
                Height = 26,
                Margin = new Thickness(0, 0, 8, 0)
            };

            var addBtn = new Button
            {
                Content = "添加玩家",
                Width = 80,
                Height = 26,
                Background = System.Windows.Media.Brushes.Green,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.Bold
            };

            var removeBtn = new Button
            {
                Content = "移除选中",
                Width = 80,
                Height = 26,
                Margin = new Thickness(8, 0, 0, 0),
                Background = System.Windows.Media.Brushes.Red,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.Bold
            };

            var refreshBtn = new Button
            {
                Content = "刷新",
                Width = 60,
                Height = 26,
                Margin = new Thickness(8, 0, 0, 0),
                Background = System.Windows.Media.Brushes.DodgerBlue,
                Foreground = System.Windows.Media.Brushes.White
            };

            actionPanel.Children.Add(nameBox);
            actionPanel.Children.Add(addBtn);
            actionPanel.Children.Add(removeBtn);
            actionPanel.Children.Add(refreshBtn);
            Grid.SetRow(actionPanel, 2);
            grid.Children.Add(actionPanel);

            addBtn.Click += (s, e) =>
            {
                string name = nameBox.Text.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    MessageBox.Show("请输入玩家名称", "提示");
                    return;
                }

                // The duplicate test ignores case, but removal at the list below matches the exact
                // name.
                if (players.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("该玩家已在白名单中", "提示");
                    return;
                }

                // The new entry has no UUID, and SaveWhitelist writes it as an empty string.
                players.Add(new WhitelistPlayer { Name = name });
                // A failed save is only logged, so the command is still sent and the list view
                // still updated afterwards.
                SaveWhitelist(wlPath, players);
                sendCommand?.Invoke($"whitelist add {name}");
                listBox.Items.Add(name);
                ShowCount();
                nameBox.Clear();
                MessageBox.Show($"玩家 {name} 已添加到白名单", "成功");
            };

            removeBtn.Click += (s, e) =>
            {
                if (listBox.SelectedIndex < 0)
                {
                    MessageBox.Show("请先选择要移除的玩家", "提示");
                    return;
                }

                string name = listBox.SelectedItem.ToString();
                if (MessageBox.Show($"确定要将 {name} 移出白名单吗？", "确认移除",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Removes every entry whose name matches exactly, including duplicates.
                    players.RemoveAll(p => p.Name == name);
                    SaveWhitelist(wlPath, players);
                    sendCommand?.Invoke($"whitelist remove {name}");
                    // The selection cannot change while the modal confirmation is open, so this
                    // removes the row that was just confirmed.
                    listBox.Items.RemoveAt(listBox.SelectedIndex);
                    ShowCount();
                }
            };

            refreshBtn.Click += (s, e) =>
            {
                // The reload command goes out before the file is read, so the list shows what is
                // on disk at that moment.
                sendCommand?.Invoke("whitelist reload");
                var reloaded = LoadOrTell();
                if (reloaded == null) return;
                // Refilling the list instead of assigning a new one keeps the object that the add
                // and remove handlers captured.
                players.Clear();
                players.AddRange(reloaded);
                listBox.Items.Clear();
                foreach (var p in players)
                {
                    listBox.Items.Add(p.Name);
                }
                ShowCount();
                MessageBox.Show("白名单已刷新", "提示");
            };

            win.Content = grid;
            win.ShowDialog();
        }

        /// <summary>
        /// A missing file or JSON null yield an empty list. A read or parse failure is logged and
        /// rethrown, so a corrupt file is never taken for an empty whitelist and saved over.
        /// </summary>
        public List<WhitelistPlayer> LoadWhitelist(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    var result = JsonConvert.DeserializeObject<List<WhitelistPlayer>>(json);
                    if (result != null)
                        return result;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "加载白名单失败");
                throw;
            }
            return new List<WhitelistPlayer>();
        }

        /// <summary>
        /// Writes anonymous objects with lowercase "name" and "uuid" keys. Newtonsoft matches
        /// property names case-insensitively when reading, so LoadWhitelist maps them back to Name
        /// and UUID.
        /// </summary>
        public void SaveWhitelist(string path, List<WhitelistPlayer> players)
        {
            try
            {
                var data = players.Select(p => new { name = p.Name, uuid = p.UUID ?? "" }).ToList();
                string json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                // Not rethrown, so callers carry on as if the write succeeded.
                Logger.Error(ex, "保存白名单失败");
            }
        }
    }
}
