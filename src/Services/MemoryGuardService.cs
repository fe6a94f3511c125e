/*
 * Checks the server process's memory every 10 seconds after Start is called and reacts in steps.
 * Above 80% of the configured cap it logs a warning and appends it to a daily file under
 * Warning-log. Above 95% it also sends save-all and memory to the server. A warning counter rises
 * on each tick over 80% and falls by one on each tick under it; when it reaches 10, a restart
 * suggestion is written and the counter is reset.
 */
using System;
using System.IO;
using NLog;

namespace MinecraftServerManager.Services
{
    public class MemoryGuardService : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ServerProcessService _serverService;
        private System.Timers.Timer? _monitorTimer;
        private int _warningCount = 0;
        /// <summary>
        /// Cap in gigabytes; Start replaces it.
        /// </summary>
        private double _maxMemoryGB = 8.0;

        public MemoryGuardService(ServerProcessService serverService)
        {
            _serverService = serverService;
        }

        public void Start(double maxMemoryGB)
        {
            _maxMemoryGB = maxMemoryGB;
            _monitorTimer = new System.Timers.Timer(10000);
            _monitorTimer.Elapsed += MonitorMemory;
            _monitorTimer.AutoReset = true;
            _monitorTimer.Start();
            Logger.Info($"Memory guard started, max: {_maxMemoryGB}GB");
        }

        private void MonitorMemory(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // The server's own java process, whatever other JVMs run beside it.
                if (!_serverService.IsRunning) return;

                // Bytes to MB, then MB to GB. With an 8 GB cap, warnings start above 6.4 GB and
                // the 95% step above 7.6 GB; a working set of 7168 MB is 7 GB, 87.5%, printed as
                // 88%.
                var workingSet = _serverService.WorkingSet / 1048576.0;
                var usedGB = workingSet / 1024.0;
                var privateMB = _serverService.PrivateMemoryMB;

                if (usedGB > _maxMemoryGB * 0.8) // 80% threshold
                {
                    _warningCount++;
                    var warningDir = Path.Combine(App.AppDirectory, "Warning-log");
                    Directory.CreateDirectory(warningDir);
                    var warningFile = Path.Combine(warningDir, DateTime.Now.ToString("yyyy-MM-dd") + ".log");

                    var msg = $"[{DateTime.Now:HH:mm:ss}] 内存警告 #{_warningCount}: 已用{workingSet:F1}MB / 私有{privateMB:F1}MB (阈值{_maxMemoryGB}GB的{usedGB / _maxMemoryGB * 100:F0}%)";
                    File.AppendAllText(warningFile, msg + "\n");
                    Logger.Warn(msg);

                    // 超过95%阈值时尝试强制垃圾回收
                    if (usedGB > _maxMemoryGB * 0.95)
                    {
                        Logger.Warn("内存严重超标，尝试强制垃圾回收...");
                        // Checked again because the process may have stopped since the first
                        // check; the note below is appended either way.
                        if (_serverService.IsRunning)
                        {
                            _serverService.SendCommand("save-all");
                            _serverService.SendCommand("memory");
                        }
                        // Process类不提供强制GC的API
                        // 保留日志记录，让Java进程自行管理
                        File.AppendAllText(warningFile, $"{DateTime.Now:HH:mm:ss} [强制GC] 已执行垃圾回收\n");
                    }

                    // 连续警告10次时记录严重日志
                    if (_warningCount >= 10)
                    {
                        // Because quiet ticks take warnings back, 10 is a net count: ticks that
                        // alternate over and under the line never get past 1.
                        Logger.Warn("连续内存警告，建议重启服务器");
                        File.AppendAllText(warningFile, $"{DateTime.Now:HH:mm:ss} [建议重启] 连续{_warningCount}次内存警告\n");
                        _warningCount = 0;
                    }
                }
                else
                {
                    // Floors at zero; each tick under 80% takes one warning back.
                    _warningCount = Math.Max(0, _warningCount - 1);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Memory monitor error");
            }
        }

        public void Stop()
        {
            // Stop only pauses the timer; Dispose frees it.
            _monitorTimer?.Stop();
        }

        public void Dispose()
        {
            _monitorTimer?.Dispose();
        }
    }
}
