/*
 * Backs up each pack folder under Game by copying its three world folders into a temporary folder
 * and zipping that into Backup-world/pack/date/time.zip. A run starts from a repeating timer or on
 * demand and ends by trimming each pack to its newest zips. While the server runs, each pack's
 * backup flushes and pauses world saving through console commands and turns saving back on
 * afterwards. Rollback stops the server, replaces the worlds with a zip's contents and restarts
 * the server from the pack's saved Java settings. Copies try a shared-read file copy first and
 * fall back to xcopy, and a semaphore keeps backup runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using NLog;

namespace MinecraftServerManager.Services
{
    public class BackupService : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ServerProcessService _serverService;
        private System.Timers.Timer? _backupTimer;
        /// <summary>
        /// Set by LoadConfig and read only by Start, so a new interval takes effect at the next
        /// Start.
        /// </summary>
        private int _intervalMinutes = 60;
        /// <summary>
        /// How many zips per pack survive the cleanup at the end of each pack's backup.
        /// </summary>
        private int _maxBackups = 50;
        /// <summary>
        /// One run at a time: a timed run that outlasts the interval, or a manual run during a
        /// timed one, waits for the other, so one run's save-on never lands in another's copy.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _backupLock = new System.Threading.SemaphoreSlim(1, 1);

        public BackupService(ServerProcessService serverService)
        {
            _serverService = serverService;
        }

        public void LoadConfig(int intervalMinutes, int maxBackups)
        {
            // Zero or negative values fall back to the defaults: LoadConfig(0, 10) gives 60
            // minutes and 10 backups. The timer is not rebuilt here.
            _intervalMinutes = intervalMinutes > 0 ? intervalMinutes : 60;
            _maxBackups = maxBackups > 0 ? maxBackups : 50;
        }

        public void Start()
        {
            _backupTimer?.Stop();
            // Converts minutes to milliseconds: 60 minutes gives 3,600,000. The previous timer is
            // stopped first so two timers never tick together.
            _backupTimer = new System.Timers.Timer(_intervalMinutes * 60 * 1000);
            // Elapsed runs on a thread-pool thread; a backup that runs longer than the interval
            // makes the next one wait for it.
            _backupTimer.Elapsed += async (s, e) => await PerformBackup();
            // The timer repeats every interval until Stop. The first run comes one full interval
            // after Start, not at once.
            _backupTimer.AutoReset = true;
            _backupTimer.Start();
            Logger.Info($"自动备份已启动，间隔: {_intervalMinutes}分钟");
        }

        public void Stop()
        {
            // Stops only future ticks; a run already in progress goes on to its end.
            _backupTimer?.Stop();
        }

        public async Task PerformBackup()
        {
            // Taken before anything else and released in the outer finally, so the early return
            // when Game is missing still frees the lock.
            await _backupLock.WaitAsync();
            try
            {
                var gameDir = Path.Combine(App.AppDirectory, "Game");
                // With no Game folder, nothing is backed up and Backup-world is not created.
                if (!Directory.Exists(gameDir)) return;

                var backupBase = Path.Combine(App.AppDirectory, "Backup-world");
                Directory.CreateDirectory(backupBase);
                // One timestamp serves the whole run, so every pack's zip from this run uses the
                // same date folder and time name even if copying takes minutes.
                var now = DateTime.Now;

                foreach (var packDir in Directory.GetDirectories(gameDir))
                {
                    var packName = Path.GetFileName(packDir);
                    var packBackupDir = Path.Combine(backupBase, packName);
                    var dateDir = Path.Combine(packBackupDir, now.ToString("yyyy-MM-dd"));
                    Directory.CreateDirectory(dateDir);

                    // The name only has second precision. A second run within the same second
                    // finds the zip already there, CreateFromDirectory throws, and that pack's
                    // backup fails.
                    var zipName = $"{now.ToString("HH-mm-ss")}.zip";
                    var zipPath = Path.Combine(dateDir, zipName);

                    // Checked separately for each pack, so the running server is paused and
                    // resumed once per pack folder, whichever pack it is running.
                    bool wasRunning = _serverService.IsRunning;
                    if (wasRunning)
                    {
                        Logger.Info("备份: 执行 save-all...");
                        // The sequence is save-all, save-off, then save-all flush, with fixed
                        // waits of 3, 3 and 2 seconds. These waits are not tied to any reply, so
                        // copying starts eight seconds after the first command.
                        _serverService.SendCommand("save-all");
                        await Task.Delay(3000);

                        Logger.Info("备份: 执行 save-off（暂停写入）...");
                        _serverService.SendCommand("save-off");
                        await Task.Delay(3000);
                        _serverService.SendCommand("save-all flush");
                        await Task.Delay(2000);
                    }

                    // A new GUID-named folder per pack, so a leftover staging folder from an
                    // earlier run is never reused.
                    var tempDir = Path.Combine(Path.GetTempPath(), $"mc_backup_{Guid.NewGuid():N}");
                    try
                    {
                        Directory.CreateDirectory(tempDir);

                        // Only these three folders go into the zip; other files in the pack folder
                        // are not backed up.
                        var worldDirs = new[] { "world", "world_nether", "world_the_end" };
                        bool hasContent = false;
                        foreach (var wd in worldDirs)
                        {
                            var worldPath = Path.Combine(packDir, wd);
                            if (Directory.Exists(worldPath))
                            {
                                var destPath = Path.Combine(tempDir, wd);
                                Logger.Info($"备份: {wd}...");

                                // The copy opens source files with full sharing so that files the
                                // server holds open can still be read. If that fails partway,
                                // xcopy copies over the partial result; if that fails too, this
                                // pack gets no zip rather than one with a missing or partial world.
                                if (!CopyDirectorySafe(worldPath, destPath))
                                {
                                    // 文件被锁定，尝试使用 xcopy
                                    Logger.Warn($"CopyDirectorySafe失败，使用xcopy: {wd}");
                                    if (!CopyDirectoryFallback(worldPath, destPath))
                                        throw new IOException($"无法复制世界文件夹: {wd}");
                                }
                                hasContent = true;
                            }
                        }

                        // A pack with none of the three folders gets no zip, and the date folder
                        // created for it stays behind.
                        if (hasContent)
                        {
                            // 压缩
                            System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, zipPath, System.IO.Compression.CompressionLevel.Fastest, false);
                            Logger.Info($"备份完成: {packName} -> {zipPath}");
                        }
                        else
                        {
                            Logger.Warn($"没有世界文件夹需要备份");
                        }

                    }
                    catch (Exception ex)
                    {
                        // Only this pack's backup fails; the other packs are still backed up.
                        Logger.Error(ex, $"备份失败: {packName}");
                    }
                    finally
                    {
                        // 确保无论成功失败都恢复写入
                        if (wasRunning)
                        {
                            Logger.Info("备份完成: 执行 save-on（恢复写入）...");
                            _serverService.SendCommand("save-on");
                        }
                        // 清理临时目录
                        try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
                    }

                    // 清理旧备份
                    try
                    {
                        // Paths sort as strings, and with yyyy-MM-dd folders and HH-mm-ss names,
                        // string order is time order, newest first. Skip keeps the first
                        // _maxBackups: with 50 allowed and 53 zips, the three oldest are deleted.
                        // Folders emptied this way are left in place, and any cleanup error is
                        // ignored.
                        var allBackups = Directory.GetFiles(packBackupDir, "*.zip", SearchOption.AllDirectories)
                            .OrderByDescending(f => f);
                        var toDelete = allBackups.Skip(_maxBackups);
                        foreach (var f in toDelete) try { File.Delete(f); } catch { }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-pack work, such as listing Game or creating
                // Backup-world. The run ends and the lock is still released.
                Logger.Error(ex, "备份失败");
            }
            finally
            {
                _backupLock.Release();
            }
        }

        /// <summary>
        /// Copies the files, then recurses into subfolders. It stops at the first failure and
        /// returns false, leaving whatever was already copied in dest.
        /// </summary>
        private bool CopyDirectorySafe(string source, string dest)
        {
            try
            {
                Directory.CreateDirectory(dest);
                foreach (var file in Directory.GetFiles(source))
                {
                    var destFile = Path.Combine(dest, Path.GetFileName(file));
                    try
                    {
                        var fi = new FileInfo(file);
                        // Clears the read-only flag on the source file. A failure here is ignored
                        // and the copy is still tried.
                        if (fi.Exists && fi.IsReadOnly) fi.IsReadOnly = false;
                    }
                    catch { }
                    using var sourceFs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    // FileMode.Create truncates an existing file, so a retry over a partial copy
                    // overwrites it.
                    using var destFs = new FileStream(destFile, FileMode.Create, FileAccess.Write);
                    sourceFs.CopyTo(destFs);
                }
                foreach (var dir in Directory.GetDirectories(source))
                {
                    // A failure in any subfolder ends the whole copy with false.
                    if (!CopyDirectorySafe(dir, Path.Combine(dest, Path.GetFileName(dir))))
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"复制目录失败: {source}");
                return false;
            }
        }

        private bool CopyDirectoryFallback(string source, string dest)
        {
            try
            {
                Directory.CreateDirectory(dest);
                // /E copies subfolders including empty ones, /I treats dest as a folder, /H
                // includes hidden and system files, /R overwrites read-only files, /Y skips
                // overwrite prompts and /Q hides file names.
                var psi = new ProcessStartInfo
                {
                    FileName = "xcopy.exe",
                    Arguments = $"\"{source}\" \"{dest}\" /E /I /H /R /Y /Q",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var proc = Process.Start(psi);
                // Waits at most 60 seconds. An xcopy still running then is killed, so it writes
                // nothing more into a folder the caller goes on to zip or delete, and fails.
                if (!proc!.WaitForExit(60000))
                {
                    proc.Kill();
                    proc.WaitForExit();
                    return false;
                }
                // Exit code 0 counts as success; any other code is reported as failure.
                return proc.ExitCode == 0;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"xcopy 备用方案失败");
                return false;
            }
        }

        /// <summary>
        /// Lists one pack's zips, or every pack's when packName is null or empty, by descending
        /// path. With every pack, paths sort by pack name first, so packs come in reverse name
        /// order, each newest first.
        /// </summary>
        public string[] GetBackupList(string? packName = null)
        {
            var path = Path.Combine(App.AppDirectory, "Backup-world");
            if (!string.IsNullOrEmpty(packName)) path = Path.Combine(path, packName);
            if (!Directory.Exists(path)) return new string[0];
            return Directory.GetFiles(path, "*.zip", SearchOption.AllDirectories)
                .OrderByDescending(f => f).ToArray();
        }

        public async Task Rollback(string backupFile, string modpackName)
        {
            var packPath = Path.Combine(App.AppDirectory, "Game", modpackName);
            // Asks the server to stop through its console and waits 8 seconds. Only if it is still
            // running does it force StopServer and wait 3 more seconds.
            if (_serverService.IsRunning)
            {
                Logger.Info("回档: 停止服务器...");
                _serverService.SendCommand("stop");
                await Task.Delay(8000);
                if (_serverService.IsRunning) { await _serverService.StopServer(); await Task.Delay(3000); }
            }
            var tempDir = Path.Combine(Path.GetTempPath(), $"mc_rollback_{Guid.NewGuid():N}");
            try
            {
                // The zip is extracted before the current worlds are deleted, so a bad or missing
                // zip leaves the worlds as they are.
                Directory.CreateDirectory(tempDir);
                System.IO.Compression.ZipFile.ExtractToDirectory(backupFile, tempDir);
                Logger.Info("已解压备份");
                var worldDirs = new[] { "world", "world_nether", "world_the_end" };
                foreach (var wd in worldDirs)
                {
                    var wp = Path.Combine(packPath, wd);
                    // All three world folders are deleted even when the zip lacks one, so a world
                    // absent from the backup is gone after the rollback.
                    if (Directory.Exists(wp)) { Directory.Delete(wp, true); Logger.Info($"已删除: {wd}"); }
                }
                foreach (var wd in worldDirs)
                {
                    var src = Path.Combine(tempDir, wd);
                    if (Directory.Exists(src))
                    {
                        var dst = Path.Combine(packPath, wd);
                        Logger.Info($"恢复 {wd}...");
                        // When both copies fail the rollback fails, and the server is not
                        // restarted on a missing or partial world.
                        if (!CopyDirectorySafe(src, dst) && !CopyDirectoryFallback(src, dst))
                            throw new IOException($"无法恢复世界文件夹: {wd}");
                        Logger.Info($"已恢复: {wd}");
                    }
                }
                Directory.Delete(tempDir, true);
                Logger.Info($"回档完成: {modpackName}");

                // 尝试自动重启服务器
                if (!_serverService.IsRunning)
                {
                    Logger.Info("回档: 正在重启服务器...");
                    try
                    {
                        var settings = MinecraftServerManager.Models.SettingsModel.Load(Path.Combine(App.AppDirectory, "config", "settings.json"));
                        if (settings?.ModpackConfigs != null && settings.ModpackConfigs.TryGetValue(modpackName, out var packConfig) && !string.IsNullOrEmpty(packConfig.JavaVersion))
                        {
                            await _serverService.StartServer(modpackName, packConfig.JavaVersion, packConfig.JvmArgs);
                            Logger.Info("回档: 服务器已重启");
                        }
                        else
                        {
                            Logger.Warn("回档: 未找到Java配置，无法自动重启");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "回档: 自动重启失败");
                    }
                }
            }
            catch (Exception ex) { Logger.Error(ex, "回档失败"); throw; }
            finally { try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { } }
        }

        public void Dispose()
        {
            // Disposing the timer ends further ticks; a run already started still completes.
            _backupTimer?.Dispose();
        }
    }
}
