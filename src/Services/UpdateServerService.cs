/*
 * Keeps update settings in steup.json in the application folder and uses them to poll an update
 * server, download newer packages and install them. StartAutoCheck starts an hourly timer plus an
 * immediate CheckForUpdates. A newer version is downloaded into Steup-EXE\<version> and recorded,
 * and the user is asked whether to install. InstallUpdate saves and stops the game server, takes a
 * backup, unpacks the package, and hands copying and restarting to a batch script before shutting
 * the application down. One in-memory _config is shared by the dialog, checks, downloads and
 * installs, and each change is written back through SaveConfig.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MinecraftServerManager.Models;
using Newtonsoft.Json;
using NLog;
using Application = System.Windows.Application;

namespace MinecraftServerManager.Services
{
    /// <summary>
    /// Owns the HttpClient and the check timer; Dispose releases both.
    /// </summary>
    public class UpdateServerService : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly ServerProcessService _serverService;
        private readonly BackupService _backupService;
        private readonly string _configPath;
        private readonly string _setupExeDir;
        private readonly string _setupBackupDir;
        private readonly string _worldBackupDir;
        /// <summary>
        /// Replaced only by LoadConfig; the static helpers read and write the file on their own and
        /// never touch this copy.
        /// </summary>
        private UpdateServerConfig _config;
        /// <summary>
        /// Null whenever automatic checking is off; StartAutoCheck creates a new one each time.
        /// </summary>
        private System.Timers.Timer _checkTimer;
        private readonly Action<string> _logCallback;
        /// <summary>
        /// May be null; ShowConfigDialog then falls back to the application's main window.
        /// </summary>
        private Window _owner;

        public UpdateServerService(
            ServerProcessService serverService,
            BackupService backupService,
            Action<string> logCallback,
            Window owner)
        {
            _serverService = serverService;
            _backupService = backupService;
            _logCallback = logCallback;
            _owner = owner;
            // The 30-second timeout covers every request, including the package download, because
            // GetAsync buffers the whole response before returning.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "MinecraftServerManager-UpdateChecker");
            // Every path is built from the application folder; the static helpers rebuild this
            // same steup.json path independently.
            _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steup.json");
            _setupExeDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Steup-EXE");
            _setupBackupDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Steup-EXE", "Backup");
            _worldBackupDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Steup-Backup-World");
            // LoadConfig runs first so _config is never null for any later member.
            LoadConfig();
            CreateDirectories();
        }

        /// <summary>
        /// Unlike SaveConfig, this rethrows after logging. A live instance does not reload the
        /// file, so its next SaveConfig writes its own _config over what was saved here.
        /// </summary>
        public static void SaveConfigStatic(UpdateServerConfig config)
        {
            try
            {
                var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steup.json");
                var json = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(configPath, json, Encoding.UTF8);
                Logger.Info($"更新服务器配置已保存: {config.UpdateServerUrl}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "静态保存更新配置失败");
                throw;
            }
        }

        /// <summary>
        /// Never throws: a missing file, JSON that deserializes to null, or any read or parse error
        /// all return a default config.
        /// </summary>
        public static UpdateServerConfig LoadConfigStatic()
        {
            try
            {
                var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steup.json");
                if (File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath, Encoding.UTF8);
                    var config = JsonConvert.DeserializeObject<UpdateServerConfig>(json);
                    if (config != null)
                    {
                        Logger.Info($"更新服务器配置已加载: {config.UpdateServerUrl}");
                        return config;
                    }
                }
                return new UpdateServerConfig();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "静态加载更新配置失败");
                return new UpdateServerConfig();
            }
        }

        /// <summary>
        /// True only when the file parses and holds a non-empty address; Enabled is not considered.
        /// </summary>
        public static bool ConfigExists()
        {
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steup.json");
            if (!File.Exists(configPath)) return false;
            try
            {
                var json = File.ReadAllText(configPath, Encoding.UTF8);
                var config = JsonConvert.DeserializeObject<UpdateServerConfig>(json);
                return config != null && !string.IsNullOrEmpty(config.UpdateServerUrl);
            }
            catch { return false; }
        }

        /// <summary>
        /// Falls back to a default config on a missing file, null result or any error, so _config
        /// is never null afterwards.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    var json = File.ReadAllText(_configPath, Encoding.UTF8);
                    _config = JsonConvert.DeserializeObject<UpdateServerConfig>(json) ?? new UpdateServerConfig();
                }
                else { _config = new UpdateServerConfig(); }
            }
            catch (Exception ex) { Logger.Error(ex, "加载更新配置失败"); _config = new UpdateServerConfig(); }
        }

        /// <summary>
        /// Failures are logged and swallowed, so callers cannot tell whether the write succeeded.
        /// </summary>
        public void SaveConfig()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_config, Formatting.Indented);
                File.WriteAllText(_configPath, json, Encoding.UTF8);
                Logger.Info($"更新服务器配置已保存: {_config.UpdateServerUrl}");
            }
            catch (Exception ex) { Logger.Error(ex, "保存更新配置失败"); }
        }

        private void CreateDirectories()
        {
            foreach (var dir in new[] { _setupExeDir, _setupBackupDir, _worldBackupDir })
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Returns true only when the user answers Yes and then saves a non-empty address in the
        /// config dialog.
        /// </summary>
        public bool ShowFirstRunDialog()
        {
            var result = System.Windows.MessageBox.Show(
                "是否配置在线更新服务器？\n\n配置后，软件将自动检查并下载更新。\n您也可以稍后在设置中手动配置。",
                "更新服务器配置",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            return result == System.Windows.MessageBoxResult.Yes && ShowConfigDialog();
        }

        /// <summary>
        /// Builds a modal six-row form in code. It returns true only if Save was pressed with a
        /// non-empty address; Cancel, closing the window or an empty address leave the config
        /// untouched.
        /// </summary>
        public bool ShowConfigDialog()
        {
            var dialog = new Window
            {
                Title = "更新服务器配置",
                Width = 450, Height = 280,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                Owner = _owner ?? System.Windows.Application.Current.MainWindow
            };
            var grid = new Grid { Margin = new System.Windows.Thickness(15) };
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

            var titleBlock = new TextBlock { Text = "配置更新服务器地址", FontWeight = System.Windows.FontWeights.Bold, FontSize = 14, Margin = new System.Windows.Thickness(0,0,0,15) };
            System.Windows.Controls.Grid.SetRow(titleBlock, 0); grid.Children.Add(titleBlock);

            var protocolPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0,0,0,10) };
            // Both radio buttons share a parent panel and have no group name, so WPF treats them
            // as one group and checking one clears the other.
            var httpRadio = new System.Windows.Controls.RadioButton { Content = "HTTP", IsChecked = !_config.UseHttps, Margin = new System.Windows.Thickness(0,0,20,0) };
            var httpsRadio = new System.Windows.Controls.RadioButton { Content = "HTTPS", IsChecked = _config.UseHttps };
            protocolPanel.Children.Add(httpRadio); protocolPanel.Children.Add(httpsRadio);
            System.Windows.Controls.Grid.SetRow(protocolPanel, 1); grid.Children.Add(protocolPanel);

            var urlLabel = new TextBlock { Text = "服务器地址（域名或IP，不含协议前缀）:", Margin = new System.Windows.Thickness(0,0,0,5) };
            System.Windows.Controls.Grid.SetRow(urlLabel, 2); grid.Children.Add(urlLabel);

            var urlBox = new System.Windows.Controls.TextBox { Text = _config.UpdateServerUrl, Height = 26, Margin = new System.Windows.Thickness(0,0,0,10) };
            System.Windows.Controls.Grid.SetRow(urlBox, 3); grid.Children.Add(urlBox);

            var hint = new TextBlock { Text = "示例: example.com 或 192.168.1.100:8080\n软件将自动拼接为完整地址检测更新", FontSize = 11, Foreground = System.Windows.Media.Brushes.Gray, Margin = new System.Windows.Thickness(0,0,0,15), TextWrapping = System.Windows.TextWrapping.Wrap };
            System.Windows.Controls.Grid.SetRow(hint, 4); grid.Children.Add(hint);

            var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var saveBtn = new Button { Content = "保存", Width = 80, Height = 28, Background = System.Windows.Media.Brushes.DodgerBlue, Foreground = System.Windows.Media.Brushes.White };
            var cancelBtn = new Button { Content = "取消", Width = 80, Height = 28, Margin = new System.Windows.Thickness(10,0,0,0) };
            btnPanel.Children.Add(saveBtn); btnPanel.Children.Add(cancelBtn);
            System.Windows.Controls.Grid.SetRow(btnPanel, 5); grid.Children.Add(btnPanel);

            // Captured by the Save handler and read after ShowDialog returns, which happens only
            // once the window has closed.
            var saved = false;
            saveBtn.Click += (s, e) =>
            {
                // Input is trimmed, so "  example.com " is stored as "example.com"; blank input
                // just closes the window.
                var input = urlBox.Text.Trim();
                if (!string.IsNullOrEmpty(input))
                {
                    _config.UpdateServerUrl = input;
                    _config.UseHttps = httpsRadio.IsChecked == true;
                    // A successful save always turns automatic checking on and persists
                    // immediately.
                    _config.Enabled = true;
                    SaveConfig();
                    saved = true;
                }
                dialog.Close();
            };
            cancelBtn.Click += (s, e) => dialog.Close();
            dialog.Content = grid;
            dialog.ShowDialog();
            return saved;
        }

        public void StartAutoCheck()
        {
            // Stopping first keeps repeated calls from leaving more than one timer running.
            StopAutoCheck();
            // Checking is off when the first-run window saved it off, even with an address kept.
            if (!_config.Enabled || string.IsNullOrEmpty(_config.UpdateServerUrl)) return;
            // 1 × 60 × 60 × 1000 = 3,600,000 ms, one hour.
            _checkTimer = new System.Timers.Timer(1 * 60 * 60 * 1000);
            // Elapsed fires on a thread-pool thread. CheckForUpdates catches its own exceptions,
            // so a failed check is logged rather than surfacing from the handler.
            _checkTimer.Elapsed += async (s, e) => await CheckForUpdates();
            _checkTimer.AutoReset = true; _checkTimer.Start();
            // The timer's first tick comes only after an hour, so one check is started now.
            Task.Run(async () => await CheckForUpdates());
        }

        public void StopAutoCheck() { _checkTimer?.Stop(); _checkTimer?.Dispose(); _checkTimer = null; }

        /// <summary>
        /// LastCheckTime is saved only when the request, parsing and any download all succeed; any
        /// failure is logged and leaves it unchanged.
        /// </summary>
        public async Task CheckForUpdates()
        {
            if (string.IsNullOrEmpty(_config.UpdateServerUrl)) return;
            var protocol = _config.UseHttps ? "https" : "http";
            var url = $"{protocol}://{_config.UpdateServerUrl}/api/update/check?current={_config.CurrentVersion}";
            try
            {
                var response = await _httpClient.GetStringAsync(url);
                var updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(response);
                if (updateInfo != null && !string.IsNullOrEmpty(updateInfo.Version) && IsNewerVersion(updateInfo.Version, _config.CurrentVersion))
                    await DownloadUpdate(updateInfo);
                _config.LastCheckTime = DateTime.Now; SaveConfig();
            }
            catch (Exception ex) { Logger.Error(ex, "检查更新失败"); }
        }

        /// <summary>
        /// Throws on an invalid path, a failed request or a write error; CheckForUpdates catches
        /// and logs these.
        /// </summary>
        private async Task DownloadUpdate(Models.UpdateInfo updateInfo)
        {
            // Version and file name come from the server response, so both are resolved inside
            // their parent folders; a value such as "..\x" throws before anything is written.
            var versionDir = ResolveInsideDirectory(_setupExeDir, updateInfo.Version);
            var filePath = ResolveInsideDirectory(versionDir, updateInfo.FileName);
            Directory.CreateDirectory(versionDir);
            var downloadUrl = updateInfo.DownloadUrl;
            if (!downloadUrl.StartsWith("http"))
            {
                var protocol = _config.UseHttps ? "https" : "http";
                downloadUrl = $"{protocol}://{_config.UpdateServerUrl}/{downloadUrl.TrimStart('/')}";
            }
            // An error status (404, 500) fails the download; its body is never saved as the update.
            using (var response = await _httpClient.GetAsync(downloadUrl))
            using (var stream = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
            using (var fileStream = new FileStream(filePath, FileMode.Create))
                await stream.CopyToAsync(fileStream);
            // Recorded only after the file has been written in full.
            _config.DownloadedUpdates.Add(new Models.DownloadedUpdate { Version = updateInfo.Version, FilePath = filePath, DownloadTime = DateTime.Now, Installed = false });
            SaveConfig();
            // The message box must run on the UI thread. Invoke blocks this check until the user
            // answers, so LastCheckTime is saved afterwards.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var result = System.Windows.MessageBox.Show($"发现新版本: {updateInfo.Version}\n是否立即安装？", "更新", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
                // Installation runs off the UI thread so its delays and server shutdown do not
                // freeze the window.
                if (result == System.Windows.MessageBoxResult.Yes) Task.Run(async () => await InstallUpdate(updateInfo.Version, filePath));
            });
        }

        /// <summary>
        /// The order matters: save-all, wait 3 s, stop the server, wait 2 s, then back up, all
        /// before any application file is replaced.
        /// </summary>
        public async Task InstallUpdate(string version, string filePath)
        {
            if (_serverService.IsRunning)
            { _serverService.SendCommand("save-all"); await Task.Delay(3000); await _serverService.StopServer(); await Task.Delay(2000); }
            await _backupService.PerformBackup();
            // The running executable's folder is where the batch copies the new files, and the
            // executable itself is restarted from there.
            var currentExe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            // A fixed name in the temp folder; each install overwrites the previous script.
            var updateScript = Path.Combine(Path.GetTempPath(), "update_install.bat");
            // The download is a .zip: unpacked beside it, and the batch copies the unpacked files.
            var unpacked = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath));
            Utils.ZipHelper.ExtractFolder(filePath, unpacked);
            // Paths go inside a batch file, where % starts a variable; doubling it keeps
            // "C:\100%\x" literal as "C:\100%%\x".
            var scriptSource = EscapeForBatch(unpacked);
            var scriptTarget = EscapeForBatch(Path.GetDirectoryName(currentExe));
            var scriptExe = EscapeForBatch(currentExe);
            // The script waits 3 s for this process to exit, then copies subfolders, hidden and
            // read-only files without prompting, restarts the executable and deletes itself
            // through %~f0. It is written in the system ANSI code page, which cmd reads.
            File.WriteAllText(updateScript, "@echo off\r\n"
                + "timeout /t 3 /nobreak >nul\r\n"
                + "xcopy \"" + scriptSource + "\" \"" + scriptTarget + "\" /E /I /H /R /Y /Q\r\n"
                + "start \"\" \"" + scriptExe + "\"\r\n"
                + "del \"%~f0\"", Encoding.Default);
            // Shell execution lets Windows run the .bat through cmd.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = updateScript, UseShellExecute = true, CreateNoWindow = true });
            // The new version is saved before shutdown because this process ends next and the
            // script replaces the files afterwards.
            _config.CurrentVersion = version; SaveConfig();
            // Runs on a thread-pool thread (Task.Run in DownloadUpdate); Shutdown belongs to the UI thread.
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }

        /// <summary>
        /// Null passes through as null.
        /// </summary>
        private static string EscapeForBatch(string value) => value?.Replace("%", "%%");

        /// <summary>
        /// Root is normalized to end with exactly one separator, so "C:\app\Steup-EXE" does not
        /// accept the sibling "C:\app\Steup-EXE2\x". Comparison ignores case, as Windows paths do.
        /// A rooted relative replaces the root in Path.Combine and is accepted only if it still
        /// lands inside.
        /// </summary>
        private static string ResolveInsideDirectory(string baseDir, string relative)
        {
            var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"更新路径无效: {relative}");
            return full;
        }

        /// <summary>
        /// Version parsing orders "1.10.0" above "1.9.0". If either value does not parse (for
        /// example "2" or "1.2-beta"), an ordinal case-insensitive string comparison decides
        /// instead.
        /// </summary>
        private bool IsNewerVersion(string v1, string v2) { try { return new Version(v1) > new Version(v2); } catch { return string.Compare(v1, v2, StringComparison.OrdinalIgnoreCase) > 0; } }

        /// <summary>
        /// The timer is stopped first so no tick can use the client after it is disposed.
        /// </summary>
        public void Dispose() { StopAutoCheck(); _httpClient?.Dispose(); }
        /// <summary>
        /// Shared by the static helpers and every instance.
        /// </summary>
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
