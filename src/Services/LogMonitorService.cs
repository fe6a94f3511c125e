/*
 * Tails the newest .log file in one modpack's server log directory and reacts to crash-like lines.
 * StartMonitoring picks the file, starts reading at its current end and hooks up a
 * FileSystemWatcher. Each Changed event reads the new bytes from _lastPosition under _readLock and
 * passes every line to ProcessLogLine, which keeps the last 200 lines, raises OnNewLogLine and
 * calls CheckForCrash. A flagged line whose fingerprint is outside the quiet period is diagnosed
 * together with the recent lines, saved as a bug log, mailed and raised through OnCrashDetected.
 * An optional patrol timer from SetPatrolConfig handles runs of flagged lines.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MinecraftServerManager.Models;
using NLog;

namespace MinecraftServerManager.Services
{
    /// <summary>
    /// 日志监控服务 - 检测崩溃并触发通知
    /// </summary>
    public class LogMonitorService : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private string _logDirectory;
        private FileSystemWatcher _fileWatcher;
        private readonly DiagnosticService _diagnosticService;
        private readonly EmailAlertService _emailService;
        
        /// <summary>
        /// Path of the file being tailed and the byte offset just past the last bytes handed on;
        /// UpdateCurrentLogFile replaces both together.
        /// </summary>
        private string? _currentLogFile;
        private long _lastPosition;
        /// <summary>
        /// Change events can be raised at the same time; one read at a time keeps a line from
        /// being read, and alerted, twice.
        /// </summary>
        private readonly object _readLock = new object();
        
        /// <summary>
        /// Both events fire on the watcher's thread; OnNewLogLine fires while _readLock is held, so
        /// a slow handler delays reading.
        /// </summary>
        public event Action<string>? OnNewLogLine;
        public event Action<string, string>? OnCrashDetected;

        // 滚动日志缓冲区（保存最近的日志行）
        private readonly ConcurrentQueue<string> _logBuffer = new();
        /// <summary>
        /// Oldest lines are dropped past this count, so GetRecentLogs never returns more than this.
        /// </summary>
        private readonly int _maxBufferSize = 200;

        private System.Timers.Timer? _patrolTimer;
        private int _errorThreshold = 5;
        /// <summary>
        /// Length of the current run of flagged lines; CheckForCrash raises or clears it, and
        /// PatrolCheck clears it after acting on it.
        /// </summary>
        private int _consecutiveErrors;

        public LogMonitorService(DiagnosticService ds, EmailAlertService es)
        {
            _diagnosticService = ds;
            _emailService = es;
        }

        /// <summary>
        /// 开始监控日志目录
        /// </summary>
        public void StartMonitoring(string modpackName = "default")
        {
            // The directory is App.LogsDirectory/server/<modpackName>, created when absent so the
            // watcher has a directory to watch.
            _logDirectory = Path.Combine(App.LogsDirectory, "server", modpackName);
            Directory.CreateDirectory(_logDirectory);

            // 找到最新的日志文件
            UpdateCurrentLogFile();

            // 监控文件变化
            _fileWatcher = new FileSystemWatcher(_logDirectory, "*.log")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };

            // Changed events read only the tailed file; Created events switch to whichever .log
            // file now sorts newest.
            _fileWatcher.Changed += OnLogFileChanged;
            _fileWatcher.Created += OnLogFileCreated;
        }

        public void SetPatrolConfig(int intervalMinutes, int errorThreshold)
        {
            // The threshold is set even when intervalMinutes is 0 or less, which leaves no timer
            // running at all.
            _errorThreshold = errorThreshold;
            _patrolTimer?.Dispose();
            if (intervalMinutes > 0)
            {
                // Minutes to milliseconds, for example 5 -> 300000. The old timer is disposed
                // above, which also stops it.
                _patrolTimer = new System.Timers.Timer(intervalMinutes * 60000);
                // The handler is async void; PatrolCheck catches everything, so no exception
                // reaches the timer thread.
                _patrolTimer.Elapsed += async (s, e) => await PatrolCheck();
                _patrolTimer.AutoReset = true;
                _patrolTimer.Start();
            }
        }

        private async Task PatrolCheck()
        {
            try
            {
                // Only a run of at least ErrorThreshold flagged lines in a row is diagnosed and
                // alerted; on a healthy server every plain line ends such a run.
                if (_consecutiveErrors < _errorThreshold) return;
                // Cleared before the diagnosis awaits, so the next tick needs a fresh run of
                // flagged lines. Unlike CheckForCrash, this path makes no quiet-period check and
                // does not raise OnCrashDetected.
                _consecutiveErrors = 0;
                var ctx = GetCrashContext();
                if (!string.IsNullOrEmpty(ctx))
                {
                    var diag = await _diagnosticService.DiagnoseCrash(ctx);
                    SaveBugLog("[Patrol]", ctx, diag);
                    try
                    {
                        await _emailService.SendCrashAlert("[Patrol]", ctx, new SettingsModel.ServerStatus(),
                            diag.Source, string.Join("\n", diag.Diagnoses));
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// 更新当前日志文件
        /// </summary>
        private void UpdateCurrentLogFile()
        {
            try
            {
                // Names are sorted in descending string order, so with yyyy-MM-dd names the latest
                // day comes first.
                var logFiles = Directory.GetFiles(_logDirectory, "*.log")
                    .OrderByDescending(f => f)
                    .ToList();

                if (logFiles.Any())
                {
                    _currentLogFile = logFiles.First();
                    // Reading starts at the file's current end: lines already in the file when it
                    // is picked are not processed, only what is appended later.
                    _lastPosition = new FileInfo(_currentLogFile).Length;
                }
                else
                {
                    // 创建新日志文件
                    _currentLogFile = Path.Combine(_logDirectory, $"{DateTime.Now:yyyy-MM-dd}.log");
                    File.Create(_currentLogFile).Close();
                    // A newly created empty file is read from its start.
                    _lastPosition = 0;
                }
            }
            catch { }
        }

        private async void OnLogFileChanged(object? sender, FileSystemEventArgs e)
        {
            // Exact path comparison: events for other .log files in the directory are ignored
            // until a Created event makes one of them current.
            if (e.FullPath != _currentLogFile)
                return;

            try
            {
                lock (_readLock)
                using (var fs = new FileStream(_currentLogFile!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Reading resumes at the saved offset. The reader detects byte order marks,
                    // and leaveOpen keeps fs usable for the Position read after the reader is
                    // disposed.
                    fs.Seek(_lastPosition, SeekOrigin.Begin);
                    using (var reader = new StreamReader(fs, System.Text.Encoding.UTF8, true, 1024, true))
                    {
                        string? line;
                        while ((line = reader.ReadLine()) != null)
                            ProcessLogLine(line);
                    }
                    // ReadLine has run to the end, so the position is the end of the file. A last
                    // line still missing its newline is handed on as it stands, and the offset
                    // moves past it.
                    _lastPosition = fs.Position;
                }
            }
            catch (FileNotFoundException)
            {
                // FileNotFoundException derives from IOException, so it must be caught first. When
                // the tailed file is gone, the newest .log file is chosen instead.
                UpdateCurrentLogFile();
            }
            catch (IOException)
            {
                // Another process may hold the file. One retry is made after 100 ms; if it also
                // fails, the offset stays where it was and those bytes are read on the next change
                // event.
                await Task.Delay(100);
                try
                {
                    lock (_readLock)
                    using (var fs = new FileStream(_currentLogFile!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        fs.Seek(_lastPosition, SeekOrigin.Begin);
                        using (var reader = new StreamReader(fs, System.Text.Encoding.UTF8, true, 1024, true))
                        {
                            string? line;
                            while ((line = reader.ReadLine()) != null)
                                ProcessLogLine(line);
                        }
                        _lastPosition = fs.Position;
                    }
                }
                catch { }
            }
        }

        private void OnLogFileCreated(object? sender, FileSystemEventArgs e)
        {
            UpdateCurrentLogFile();
        }

        private void ProcessLogLine(string line)
        {
            // 保存到缓冲区
            _logBuffer.Enqueue(line);
            // Trims from the front until at most 200 lines remain.
            while (_logBuffer.Count > _maxBufferSize)
                _logBuffer.TryDequeue(out _);

            OnNewLogLine?.Invoke(line);

            // 检测崩溃指示符
            CheckForCrash(line);
        }

        private async void CheckForCrash(string line)
        {
            var crashIndicators = new[]
            {
                "SEVERE", "FATAL", "CRASH", "Exception",
                "OutOfMemoryError", "NullPointerException",
                "Can't keep up"
            };

            // Case-insensitive substring test, so an indicator such as "exception" anywhere in the
            // line, even inside a word, flags it.
            bool crashDetected = crashIndicators.Any(p => line.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);

            if (!crashDetected)
            {
                // Any plain line ends the run that PatrolCheck counts.
                _consecutiveErrors = 0;
                return;
            }

            _consecutiveErrors++;

            // 生成错误指纹（前100字符）, without a time stamp in front such as "[10:00:01] " or
            // "[14Dec2026 10:00:01.123] ", so a repeat of the same error gets the same key.
            var keyLine = System.Text.RegularExpressions.Regex.Replace(line, @"^\[[^\]]*\d{1,2}:\d{2}:\d{2}[^\]]*\]\s*", "");
            // For example, "[10:00:01] [Server thread/ERROR]: X" becomes "[Server thread/ERROR]:
            // X", which is then cut to its first 100 characters.
            var errorKey = keyLine.Length > 100 ? keyLine.Substring(0, 100) : keyLine;

            // 检查静默期: a line with the same fingerprint alerts at most once in
            // LogConfig.AlertQuietMinutes. Checked before the await, so a line that repeats right
            // away is held back even while the diagnosis is still running.
            if (!_diagnosticService.ShouldSendAlert(errorKey))
                return;

            // 获取上下文日志（最近60行）
            var ctx = GetCrashContext();

            // 使用诊断服务分析; a failing diagnosis is logged, and nothing escapes this async void.
            DiagnosticService.DiagnosticResult diag;
            // Everything up to here runs synchronously inside ProcessLogLine, and so under
            // _readLock. This await hands control back to the reader, and the rest of the method
            // runs later.
            try { diag = await _diagnosticService.DiagnoseCrash(ctx); }
            catch (Exception ex) { Logger.Error(ex, "崩溃诊断失败"); return; }
            SaveBugLog(line, ctx, diag);


            // 发送邮件（失败时忽略）
            try
            {
                // A ServerStatus built with its defaults is sent, so the snapshot figures in the
                // mail are not read from the running server.
                await _emailService.SendCrashAlert(line, ctx,
                    new SettingsModel.ServerStatus(), diag.Source,
                    string.Join("\n", diag.Diagnoses));
            }
            catch { }

            // Raised only when the line passed the quiet-period check and the diagnosis succeeded;
            // a failed mail does not stop it.
            OnCrashDetected?.Invoke(line, string.Join("\n", diag.Diagnoses));
        }

        private void SaveBugLog(string err, string ctx, DiagnosticService.DiagnosticResult diag)
        {
            try
            {
                // Files go to App.LogsDirectory/bug-log/<yyyy-MM-dd>/<HHmmss_fff>.log. Write
                // errors are dropped, so a failed save never stops the alert.
                var dir = Path.Combine(App.LogsDirectory, "bug-log", DateTime.Now.ToString("yyyy-MM-dd"));
                Directory.CreateDirectory(dir);
                // Milliseconds in the name, so two lines handled within one second keep both logs.
                var path = Path.Combine(dir, DateTime.Now.ToString("HHmmss_fff") + ".log");
                var content = "Time: " + DateTime.Now.ToString() + "\nSeverity: " + diag.Severity + "\n\nError:\n" + err + "\n\nContext:\n" + ctx + "\n\nDiagnosis:\n" + string.Join("\n", diag.Diagnoses);
                File.WriteAllText(path, content);
            }
            catch { }
        }

        /// <summary>
        /// 获取崩溃前的日志上下文（最近60行）
        /// </summary>
        private string GetCrashContext()
        {
            if (_logBuffer.IsEmpty)
                return string.Empty;

            var allLines = _logBuffer.Reverse().Take(60).Reverse();
            return string.Join("\n", allLines);
        }

        /// <summary>
        /// 获取最近的服务器日志
        /// </summary>
        public string[] GetRecentLogs(int count = 200)
        {
            // Same scheme for any count: a count above the buffer size returns every line, and 0
            // or less returns an empty array.
            return _logBuffer.Reverse().Take(count).Reverse().ToArray();
        }

        public void Dispose()
        {
            // Disposing the watcher stops its events, and disposing the timer stops patrols; the
            // handlers themselves stay attached.
            _fileWatcher?.Dispose();
            _patrolTimer?.Dispose();
        }
    }
}
