/*
 * Lets the user switch server mods on and off in a modal WPF window by renaming files in the
 * modpack's mods folder between a .jar and a .off name. OpenModManager builds the window in code
 * and keeps a ModEntry list in the same order as the list box rows, so the selected row index
 * picks the entry to change. Each button press goes through SetModEnabled, and then RefreshModList
 * rereads the folder through GetMods. A flag shared by the click handlers records each successful
 * rename. When the window closes with that flag set and the server running, a prompt offers a
 * restart through the supplied callback.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MinecraftServerManager.Services
{
    /// <summary>
    /// Mod管理服务
    /// </summary>
    public class ModManagerService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Mod条目
        /// </summary>
        public class ModEntry
        {
            /// <summary>
            /// Full path of the mod file as it sits on disk now; SetModEnabled moves the file and
            /// rewrites this value.
            /// </summary>
            public string FilePath { get; set; }
            public string FileName { get; set; }
            /// <summary>
            /// True for a .jar file and false for a .off file, as GetMods sorts them.
            /// </summary>
            public bool IsEnabled { get; set; }
        }

        /// <summary>
        /// 打开Mod管理窗口
        /// </summary>
        public void OpenModManager(string modpackPath, Window owner, bool isServerRunning, Action restartServer)
        {
            var modsPath = Path.Combine(modpackPath, "mods");
            // Makes sure the mods folder exists before the first listing; a folder that already
            // exists is left as is.
            Directory.CreateDirectory(modsPath);

            var modManagerWindow = new Window
            {
                Title = "Mod 管理",
                Width = 650,
                Height = 520,
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // Four rows: the title, the list taking the remaining height, the status line, and the
            // buttons.
            var rootGrid = new Grid { Margin = new Thickness(10) };
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition());
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var titleText = new TextBlock
            {
                Text = "Mod 管理（启用/禁用）",
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 8)
            };
            rootGrid.Children.Add(titleText);

            // Mod列表
            var listBox = new ListBox { Height = 320 };
            // Shared with the click handlers. RefreshModList refills it in the same order as the
            // list box items, so SelectedIndex also indexes this list.
            var modFiles = new List<ModEntry>();
            RefreshModList(listBox, modsPath, modFiles);
            Grid.SetRow(listBox, 1);
            rootGrid.Children.Add(listBox);

            // 状态提示
            var statusText = new TextBlock
            {
                Text = "",
                Margin = new Thickness(0, 5, 0, 5),
                FontSize = 11
            };
            Grid.SetRow(statusText, 2);
            rootGrid.Children.Add(statusText);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 0)
            };

            var enableButton = new Button
            {
                Content = "启用选中Mod",
                Width = 100,
                Height = 30,
                Background = Brushes.Green,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold
            };

            var disableButton = new Button
            {
                Content = "禁用选中Mod",
                Width = 100,
                Height = 30,
                Margin = new Thickness(10, 0, 0, 0),
                Background = Brushes.Orange,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold
            };

            var refreshButton = new Button
            {
                Content = "刷新列表",
                Width = 80,
                Height = 30,
                Margin = new Thickness(10, 0, 0, 0),
                Background = Brushes.DodgerBlue,
                Foreground = Brushes.White
            };

            buttonPanel.Children.Add(enableButton);
            buttonPanel.Children.Add(disableButton);
            buttonPanel.Children.Add(refreshButton);
            Grid.SetRow(buttonPanel, 3);
            rootGrid.Children.Add(buttonPanel);

            // 标记是否有修改
            bool hasModifications = false;

            // 启用按钮
            enableButton.Click += (s, e) =>
            {
                // SelectedIndex is -1 when no row is picked, which would fall outside modFiles.
                if (listBox.SelectedIndex < 0)
                {
                    statusText.Text = "请先选择一个Mod";
                    statusText.Foreground = Brushes.Red;
                    return;
                }

                var selectedMod = modFiles[listBox.SelectedIndex];
                if (selectedMod.IsEnabled)
                {
                    statusText.Text = "该Mod已经是启用状态";
                    statusText.Foreground = Brushes.Gray;
                    return;
                }

                try
                {
                    // If the rename throws, the flag and the list stay as they were and the catch
                    // shows the error.
                    SetModEnabled(selectedMod, true);
                    hasModifications = true;
                    RefreshModList(listBox, modsPath, modFiles);

                    // selectedMod is the entry from before the refresh, but SetModEnabled already
                    // updated its FileName, so the new name is shown; e.g. enabling "foo.jar.off"
                    // shows "foo.jar".
                    statusText.Text = $"Mod 已启用: {selectedMod.FileName.Replace(".off", "")}";
                    statusText.Foreground = Brushes.Green;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "启用Mod失败");
                    statusText.Text = $"操作失败: {ex.Message}";
                    statusText.Foreground = Brushes.Red;
                }
            };

            // 禁用按钮
            disableButton.Click += (s, e) =>
            {
                if (listBox.SelectedIndex < 0)
                {
                    statusText.Text = "请先选择一个Mod";
                    statusText.Foreground = Brushes.Red;
                    return;
                }

                var selectedMod = modFiles[listBox.SelectedIndex];
                if (!selectedMod.IsEnabled)
                {
                    statusText.Text = "该Mod已经是禁用状态";
                    statusText.Foreground = Brushes.Gray;
                    return;
                }

                try
                {
                    SetModEnabled(selectedMod, false);
                    hasModifications = true;
                    RefreshModList(listBox, modsPath, modFiles);

                    // After disabling, FileName ends in ".off", which is stripped again here, so
                    // disabling "foo.jar" still shows "foo.jar".
                    statusText.Text = $"Mod 已禁用: {selectedMod.FileName.Replace(".off", "")}";
                    statusText.Foreground = Brushes.Green;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "禁用Mod失败");
                    statusText.Text = $"操作失败: {ex.Message}";
                    statusText.Foreground = Brushes.Red;
                }
            };

            // 刷新按钮
            refreshButton.Click += (s, e) =>
            {
                RefreshModList(listBox, modsPath, modFiles);
                // The change flag stays: mods renamed before a refresh still need the restart that
                // the prompt offers when the window closes.
                statusText.Text = "列表已刷新";
                statusText.Foreground = Brushes.Gray;
            };

            // 窗口关闭时提示
            modManagerWindow.Closing += (s, e) =>
            {
                // isServerRunning is the value passed in when the window opened and is not checked
                // again here. The prompt appears only after at least one rename succeeded.
                if (hasModifications && isServerRunning)
                {
                    var result = MessageBox.Show(
                        "Mod 配置已更改，需要重启服务器才能生效。\n\n是否现在重启服务器？\n\n【是】立即重启服务器\n【否】稍后自行重启",
                        "重启服务器",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question
                    );
                    if (result == MessageBoxResult.Yes)
                    {
                        // The callback may be null, and then answering Yes does nothing.
                        restartServer?.Invoke();
                    }
                }
            };

            modManagerWindow.Content = rootGrid;
            // ShowDialog blocks until the window closes, so a restart chosen in the Closing
            // handler runs before this method returns.
            modManagerWindow.ShowDialog();
        }

        /// <summary>
        /// Mod列表：the mods folder's *.jar (enabled) and *.off (disabled) files.
        /// </summary>
        public List<ModEntry> GetMods(string modsPath)
        {
            // A missing folder gives an empty list. Enabled and disabled files are gathered
            // separately and then sorted together.
            var modFiles = new List<ModEntry>();
            if (Directory.Exists(modsPath))
            {
                // 启用的Mod
                foreach (var filePath in Directory.GetFiles(modsPath, "*.jar"))
                {
                    modFiles.Add(new ModEntry
                    {
                        FilePath = filePath,
                        FileName = Path.GetFileName(filePath),
                        IsEnabled = true
                    });
                }

                // 禁用的Mod
                foreach (var filePath in Directory.GetFiles(modsPath, "*.off"))
                {
                    modFiles.Add(new ModEntry
                    {
                        FilePath = filePath,
                        FileName = Path.GetFileName(filePath),
                        IsEnabled = false
                    });
                }
            }

            // Ordinal, case-insensitive sort on the whole file name, so disabled mods sit among
            // the enabled ones; e.g. "Alpha.jar", "beta.jar.off", "Gamma.jar".
            modFiles.Sort((a, b) => string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase));
            return modFiles;
        }

        /// <summary>
        /// 启用/禁用Mod by renaming its file; the entry follows the new name.
        /// </summary>
        public void SetModEnabled(ModEntry mod, bool enable)
        {
            var sourcePath = mod.FilePath;
            // Disabling only appends ".off", so enabling can later strip it back off to the exact
            // original name. A name ending in ".jar.off" just loses its last four characters, e.g.
            // "foo.jar.off" becomes "foo.jar". Any other ".off" name has each ".off" swapped for
            // ".jar", e.g. "foo.off" becomes "foo.jar".
            var targetPath = !enable ? sourcePath + ".off"
                : sourcePath.EndsWith(".jar.off", StringComparison.OrdinalIgnoreCase)
                    ? sourcePath.Substring(0, sourcePath.Length - ".off".Length)
                    : sourcePath.Replace(".off", ".jar");

            // File.Move throws if the target name already exists, so an enabled and a disabled
            // copy of the same mod leave both files untouched and the caller sees the exception.
            File.Move(sourcePath, targetPath);
            // The entry is updated only after the move succeeds, so a failed move leaves it
            // describing the old file.
            mod.FilePath = targetPath;
            mod.IsEnabled = enable;
            mod.FileName = Path.GetFileName(targetPath);
        }

        /// <summary>
        /// 刷新Mod列表
        /// </summary>
        private void RefreshModList(ListBox listBox, string modsPath, List<ModEntry> modFiles)
        {
            // The selection is saved by position because clearing the items resets it. The same
            // row index is reselected afterwards, and if the order shifted that row can hold a
            // different mod.
            var selectedIndex = listBox.SelectedIndex;
            listBox.Items.Clear();
            modFiles.Clear();
            modFiles.AddRange(GetMods(modsPath));

            foreach (var mod in modFiles)
            {
                // Replace removes every ".off" in the name, not only the one at the end; the tag
                // in front shows the state instead.
                var displayName = mod.FileName.Replace(".off", "");
                var statusTag = mod.IsEnabled ? "[启用] " : "[禁用] ";
                listBox.Items.Add(statusTag + displayName);
            }

            // 恢复选中状态
            if (selectedIndex >= 0 && selectedIndex < listBox.Items.Count)
            {
                // Skipped when the list shrank below the old position, and then no row is
                // selected.
                listBox.SelectedIndex = selectedIndex;
            }
        }
    }
}
