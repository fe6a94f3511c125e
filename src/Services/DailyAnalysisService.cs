/*
 * Builds a periodic HTML status report for the servers under the application's Game folder and
 * mails it, or saves it under the logs folder when mailing fails. LoadConfig sets the interval and
 * which logs to read. Start then arms a one-shot timer aligned to a multiple of the interval since
 * midnight, and each firing runs GenerateAndSendReport and re-arms that same timer. The report
 * either states from log file times whether a server seems to run, or passes the collected warning
 * lines to DiagnosticService.DiagnoseCrash and renders its diagnoses. Stop and Dispose release the
 * timer under a lock shared with the re-arming step.
 */
using MinecraftServerManager.Models;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace MinecraftServerManager.Services
{
    /// <summary>
    /// 每日/定时分析报告服务
    /// 定时收集服务器日志和软件日志，生成AI分析报告并发送邮件
    /// </summary>
    public class DailyAnalysisService : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly DiagnosticService _diagnosticService;
        private readonly EmailAlertService _emailService;
        /// <summary>
        /// The one live timer. It is null before Start, when the service is disabled, and after
        /// Stop, and it is replaced on every Start. The Elapsed handler compares its own timer
        /// against this field to learn whether it still owns the schedule.
        /// </summary>
        private Timer? _reportTimer;
        /// <summary>
        /// Held by Stop and by a finished report's re-arming, so a timer that Stop has released is
        /// never started again.
        /// </summary>
        private readonly object _timerLock = new object();
        /// <summary>
        /// These defaults hold until LoadConfig runs; with them, Start does nothing because the
        /// service is off.
        /// </summary>
        private bool _enabled = false;
        private int _intervalHours = 6;
        private bool _includeServerLogs = true;
        private bool _includeSoftwareLogs = true;

        public DailyAnalysisService(DiagnosticService diagnosticService, EmailAlertService emailService)
        {
            _diagnosticService = diagnosticService;
            _emailService = emailService;
        }

        public void LoadConfig(bool enabled, int intervalHours,
            bool includeServerLogs, bool includeSoftwareLogs)
        {
            _enabled = enabled;
            // A zero or negative interval falls back to 6 hours, since zero would make
            // GetNextReportTime divide by a zero-minute interval. A new interval set while running
            // is used at the next re-arm, but the alignment and the enabled flag change only when
            // Start runs again.
            _intervalHours = intervalHours > 0 ? intervalHours : 6;
            _includeServerLogs = includeServerLogs;
            _includeSoftwareLogs = includeSoftwareLogs;
        }

        public void Start()
        {
            // Stopping first means repeated Start calls never leave two timers running, and it
            // also releases the old timer when the service is now disabled.
            Stop();
            if (!_enabled)
            {
                Logger.Info("定时分析报告未启用");
                return;
            }

            // 计算距离下一个整点间隔的时间
            var now = DateTime.Now;
            var nextTime = GetNextReportTime(now);
            var initialDelay = (nextTime - now).TotalMilliseconds;

            // When now falls exactly on an interval boundary, GetNextReportTime returns now itself
            // and the delay would be zero; the one-second floor keeps the timer interval positive.
            if (initialDelay < 1000) initialDelay = 1000;

            Logger.Info($"定时分析报告已启用，下次执行: {nextTime:yyyy-MM-dd HH:mm:ss}");

            // 先设一次性的定时器（第一次对齐到下一个整点）. A timer waits at most int.MaxValue ms
            // (about 24.8 days); a longer wait, such as a 720-hour interval, is gone through in
            // steps toward the due time.
            var due = nextTime;
            // Worked example: 720 hours counted from a boundary is 2,592,000,000 ms. The first
            // step is therefore 2,147,483,647 ms, after which the handler re-arms for the
            // remaining 444,516,353 ms.
            _reportTimer = new Timer(Math.Min(initialDelay, int.MaxValue));
            // The handler works on the timer that raised it, not on the field, which Stop or
            // Dispose may clear while a report is being generated.
            _reportTimer.Elapsed += async (s, e) =>
            {
                var timer = (Timer)s;
                // Stopping before the await keeps the timer idle for the whole report, which can
                // include a 60-second AI request, so two reports never overlap on this timer.
                timer.Stop();
                try
                {
                    // A step that ends short of the due time only re-arms for the rest.
                    if (DateTime.Now < due.AddSeconds(-1)) return;
                    // Exceptions from the report, including a failed write of the local fallback
                    // file, end in the catch below and never reach the timer thread.
                    await GenerateAndSendReport();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "定时分析报告执行失败");
                }
                finally
                {
                    // 之后的执行改为固定间隔, unless Stop or Dispose has released this timer meanwhile.
                    lock (_timerLock)
                    {
                        if (_reportTimer == timer)
                        {
                            // After a real report, the next due time counts from the report's end
                            // rather than the aligned boundary, so the schedule drifts. With a
                            // 6-hour interval, a report due at 18:00 that takes 40 seconds sets
                            // the next one to 00:00:40. After a short step, due is kept and only
                            // the remainder is waited.
                            if (DateTime.Now >= due.AddSeconds(-1)) due = DateTime.Now.AddHours(_intervalHours);
                            timer.Interval = Math.Min((due - DateTime.Now).TotalMilliseconds, int.MaxValue);
                            timer.Start();
                        }
                    }
                }
            };
            // Without auto-reset each arming fires once, so the handler alone decides whether and
            // when the timer fires again.
            _reportTimer.AutoReset = false;
            _reportTimer.Start();
        }

        public void Stop()
        {
            // This takes the same lock as the re-arm. A handler finishing at the same moment
            // either re-arms first and is then stopped here, or sees the field cleared and leaves
            // its timer alone.
            lock (_timerLock)
            {
                _reportTimer?.Stop();
                _reportTimer?.Dispose();
                _reportTimer = null;
            }
        }

        /// <summary>
        /// 获取下一个报告执行时间（对齐到 N 小时的整点）
        /// </summary>
        private DateTime GetNextReportTime(DateTime now)
        {
            // Counts whole intervals from local midnight and rounds up. With 6 hours at 13:20, 800
            // minutes over 360 gives 2.22, ceiling 3, so 1080 minutes or 18:00. With 10 hours at
            // 21:00, 1260 over 600 gives ceiling 3, so 1800 minutes, 06:00 tomorrow. An interval
            // of 24 hours or more lands one interval after today's midnight, unless now is exactly
            // midnight.
            var today = now.Date;
            var totalMinutes = (now - today).TotalMinutes;
            var intervalMinutes = _intervalHours * 60;
            var nextInterval = Math.Ceiling(totalMinutes / intervalMinutes) * intervalMinutes;
            return today.AddMinutes(nextInterval);
        }

        /// <summary>
        /// 生成报告并发送邮件
        /// </summary>
        public async Task GenerateAndSendReport()
        {
            Logger.Info("===== 开始生成定时分析报告 =====");

            // This holds only the body markup; it is wrapped into a full HTML page just before
            // sending.
            var report = new StringBuilder();
            report.AppendLine($"<h1>服务器分析报告</h1><p>生成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p><hr>");

            // ---- 收集日志 ----
            var logSummary = new StringBuilder();

            // Each collector returns null when it finds nothing or fails, so a missing section
            // just leaves logSummary without its heading.
            if (_includeServerLogs)
            {
                var serverLog = CollectServerLogs();
                if (!string.IsNullOrEmpty(serverLog))
                {
                    logSummary.AppendLine("<h3>服务器日志摘要</h3>");
                    logSummary.AppendLine(serverLog);
                }
            }

            if (_includeSoftwareLogs)
            {
                var softLog = CollectSoftwareLogs();
                if (!string.IsNullOrEmpty(softLog))
                {
                    logSummary.AppendLine("<h3>软件日志摘要</h3>");
                    logSummary.AppendLine(softLog);
                }
            }

            var logText = logSummary.ToString();

            // ---- AI分析 ----
            if (string.IsNullOrWhiteSpace(logText) || logText.Length < 20)
            {
                // 检测服务器是否运行中
                var gameRoot = Path.Combine(App.AppDirectory, "Game");
                // This branch runs only when nothing was collected, because any returned section
                // brings its heading and at least one line, already over 20 characters. Whether a
                // server is running is then judged from log file times alone.
                var serverRunning = false;
                var lastLogTime = "";
                if (Directory.Exists(gameRoot))
                {
                    foreach (var dir in Directory.GetDirectories(gameRoot))
                    {
                        var latestLogCheck = Path.Combine(dir, "logs", "latest.log");
                        // A pack counts as running when its latest.log changed within the interval
                        // plus 30 minutes, which is 390 minutes for 6 hours. The first such pack
                        // found ends the search and supplies the time shown.
                        if (File.Exists(latestLogCheck))
                        {
                            // 如果latest.log在报告间隔加30分钟内有修改，认为服务器在运行
                            if ((DateTime.Now - File.GetLastWriteTime(latestLogCheck)).TotalMinutes < _intervalHours * 60 + 30)
                            {
                                serverRunning = true;
                                lastLogTime = File.GetLastWriteTime(latestLogCheck).ToString("yyyy-MM-dd HH:mm:ss");
                                break;
                            }
                        }
                    }
                }

                if (serverRunning)
                {
                    report.AppendLine("<div style='background:#e8f5e9;padding:15px;border-radius:5px;border-left:4px solid #4CAF50;'>");
                    report.AppendLine("<h3 style='color:#4CAF50;margin-top:0;'>服务器运行中</h3>");
                    report.AppendLine("<p><b>最后日志:</b> " + lastLogTime + "</p>");
                    // GetDiskFreeSpace yields 0 when the drive cannot be read, so 0 here may also
                    // mean unknown.
                    report.AppendLine($"<p><b>磁盘剩余:</b> {GetDiskFreeSpace()} MB</p>");
                    report.AppendLine("<p><b>运行时长:</b> " + GetSoftwareUptime() + "</p>");
                    report.AppendLine("</div>");
                }
                else
                {
                    report.AppendLine("<div style='background:#fff3e0;padding:15px;border-radius:5px;border-left:4px solid #FF9800;'>");
                    report.AppendLine("<h3 style='color:#FF9800;margin-top:0;'>服务器未运行</h3>");
                    report.AppendLine($"<p><b>检测时间:</b> {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");
                    report.AppendLine("<p>服务器可能已停止。如非手动关闭，请检查。</p>");
                    report.AppendLine($"<p><b>磁盘剩余:</b> {GetDiskFreeSpace()} MB</p>");
                    report.AppendLine("</div>");
                }
            }
            else
            {
                // 限制日志长度（AI分析厥量大需要截取关键部分）
                if (logText.Length > 8000)
                {
                    // Keeps the last 8000 characters. Server sections come first, so with 10,000
                    // characters the first 2,000 are dropped, starting with the server heading,
                    // while the software section survives whole. The cut can fall inside a line or
                    // a tag.
                    logText = logText.Substring(logText.Length - 8000);
                }

                report.AppendLine("<h2>AI 诊断分析</h2>");

                try
                {
                    // In the shown code DiagnoseCrash always returns a result. With no rule
                    // matched and no AI answer its list is empty, and the else branch reports the
                    // server as running.
                    var aiResult = await _diagnosticService.DiagnoseCrash(logText);
                    if (aiResult != null && aiResult.Diagnoses.Count > 0)
                    {
                        // Severity comes from the local rules only, so an AI-only result shows
                        // Unknown in orange; only Critical is shown in red.
                        report.AppendLine("<p><strong>严重程度:</strong> <span style='color:" +
                            (aiResult.Severity == "Critical" ? "red" : "orange") + ";'>" +
                            aiResult.Severity + "</span> | <strong>来源:</strong> " + aiResult.Source + "</p>");
                        foreach (var dx in aiResult.Diagnoses)
                        {
                            // Each diagnosis is encoded so rule text and AI replies appear as
                            // text, and pre-wrap keeps their line breaks.
                            report.AppendLine("<p style='white-space:pre-wrap;background:#f5f5f5;padding:10px;border-radius:5px;'>" +
                                System.Net.WebUtility.HtmlEncode(dx) + "</p>");
                        }
                    }
                    else
                    {
                        report.AppendLine("<div style='background:#e8f5e9;padding:15px;border-radius:5px;border-left:4px solid #4CAF50;'>");
                        report.AppendLine("<h3 style='color:#4CAF50;margin-top:0;'>服务器运行中</h3>");
                        report.AppendLine($"<p><b>磁盘剩余:</b> {GetDiskFreeSpace()} MB</p>");
                        report.AppendLine("<p><b>运行时长:</b> " + GetSoftwareUptime() + "</p>");
                        report.AppendLine("</div>");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "AI分析失败");
                    report.AppendLine("<p style='color:red;'>AI分析超时或失败，以下是日志摘要：</p>");
                    // Shows the first 2,000 characters of the already trimmed log. The collectors
                    // put encoded lines and tags into it, so encoding it again displays those tags
                    // as literal text.
                    report.AppendLine("<pre style='background:#1e1e1e;color:#d4d4d4;padding:10px;border-radius:5px;max-height:300px;overflow:auto;font-size:11px;white-space:pre-wrap;'>" + 
                        System.Net.WebUtility.HtmlEncode(logText.Substring(0, Math.Min(logText.Length, 2000))) + "</pre>");
                }
            }

            // ---- 状态信息 ----
            report.AppendLine("<hr>");
            report.AppendLine("<h2>系统状态</h2>");
            report.AppendLine($"<p>磁盘剩余空间: {GetDiskFreeSpace()} MB | 运行时长: {GetSoftwareUptime()}</p>");

            // ---- 发送邮件 ----
            var body = $"<html><head><style>body{{font-family:'Microsoft YaHei',sans-serif;font-size:14px;}}h1{{color:#2196F3;}}h2{{color:#333;border-bottom:2px solid #2196F3;padding-bottom:5px;}}hr{{border:1px solid #eee;}}</style></head><body>{report}<hr><p style='color:#999;font-size:11px;'>此报告由Minecraft服务器管理工具自动生成并发送。</p></body></html>";

            // 确保邮件配置已加载
            try
            {
                // Settings are reread from disk on every report, so mail changes apply without a
                // restart. Initialize is called only when a sender address is set.
                var settings = LoadSettings();
                if (settings?.EmailConfig != null && !string.IsNullOrEmpty(settings.EmailConfig.SenderEmail))
                {
                    _emailService.Initialize(settings.EmailConfig);
                }

                // False when mail is not set up (no sender or no receivers) or no recipient got it:
                // the report is then saved below.
                if (!await _emailService.SendAlertEmail(
                    $"服务器分析报告 - {DateTime.Now:yyyy-MM-dd HH:mm}",
                    body,
                    null))
                    throw new InvalidOperationException("邮件未配置或发送失败");
                Logger.Info("===== 报告已通过邮件发送 =====");
            }
            catch (Exception emailEx)
            {
                // Any failure lands here, from reading settings to the send itself. The report is
                // then written as a UTF-8 HTML file named by the local second, so two reports
                // within the same second share one file name. An error while writing that file
                // leaves this method.
                Logger.Warn("邮件发送失败，保存到本地: " + emailEx.Message);
                // 邮件发送失败时，保存报告到本地文件
                var reportDir = Path.Combine(App.LogsDirectory, "reports");
                Directory.CreateDirectory(reportDir);
                var reportPath = Path.Combine(reportDir, $"report_{DateTime.Now:yyyyMMdd_HHmmss}.html");
                File.WriteAllText(reportPath, body, Encoding.UTF8);
                Logger.Info($"报告已保存: {reportPath}");
            }

            Logger.Info("===== 定时分析报告完成 =====");
        }

        private SettingsModel? LoadSettings()
        {
            try
            {
                var path = Path.Combine(App.ConfigDirectory, "settings.json");
                // Any error while reading or parsing yields null, which the caller treats like
                // missing mail settings.
                return SettingsModel.Load(path);
            }
            catch { return null; }
        }

        private string? CollectServerLogs()
        {
            try
            {
                // Treats every subfolder of Game as one pack and reads only its logs/latest.log.
                // The sharing flags let the file be read while the server still writes, renames or
                // deletes it.
                var result = new StringBuilder();
                var gameRoot = Path.Combine(App.AppDirectory, "Game");
                if (!Directory.Exists(gameRoot)) return null;

                foreach (var serverDir in Directory.GetDirectories(gameRoot))
                {
                    // packStart marks where this pack's lines begin. If pack A added 3 lines, pack
                    // B's header is inserted after them and ahead of B's own lines, so each header
                    // stays with its pack.
                    var packStart = result.Length;
                    var logPath = Path.Combine(serverDir, "logs", "latest.log");
                    if (File.Exists(logPath))
                    {
                        var lines = new System.Collections.Generic.List<string>();
                        using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var sr = new StreamReader(fs, Encoding.UTF8))
                        {
                            string? line;
                            while ((line = sr.ReadLine()) != null) lines.Add(line);
                        }
                        // 只取最后500行
                        var recentLogLines = lines.AsEnumerable().Reverse().Take(500).Reverse();
                        // Only the last 500 lines are scanned, and the markers are matched
                        // case-sensitively, so a line with "warn" only in lower case is not taken.
                        var errorCount = 0;
                        foreach (var recentLine in recentLogLines)
                        {
                            if (recentLine.Contains("ERROR") || recentLine.Contains("WARN") ||
                                recentLine.Contains("SEVERE") || recentLine.Contains("Exception") ||
                                recentLine.Contains("FATAL") || recentLine.Contains("Can't keep up"))
                            {
                                result.AppendLine(System.Net.WebUtility.HtmlEncode(recentLine) + "<br>");
                                errorCount++;
                            }
                        }
                        if (errorCount > 0)
                        {
                            // The header goes in front of this pack's own lines.
                            result.Insert(packStart, $"<p>整合包 {Path.GetFileName(serverDir)}: {errorCount}条异常</p>");
                        }
                    }
                }

                return result.Length > 0 ? result.ToString() : null;
            }
            catch (Exception ex)
            {
                // An error in any pack drops everything gathered so far, and the whole server
                // section is left out.
                Logger.Error(ex, "收集服务器日志失败");
                return null;
            }
        }

        private string? CollectSoftwareLogs()
        {
            try
            {
                // Only today's file is read, chosen by local date. Just after midnight the section
                // therefore covers a new, short file, and yesterday's lines are not seen.
                var logDir = Path.Combine(App.AppDirectory, "Software-Log");
                var logPath = Path.Combine(logDir, $"{DateTime.Now:yyyy-MM-dd}.log");
                if (!File.Exists(logPath)) return null;

                // 读取日志，只分析最后300行
                var lines = new System.Collections.Generic.List<string>();
                using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    string? line;
                    while ((line = sr.ReadLine()) != null) lines.Add(line);
                }

                var result = new StringBuilder();
                // Matching lines that contain any of these phrases are dropped before counting, so
                // they neither raise the count nor reach the analysis.
                var skipKeywords = new[]
                {
                    "RCON认证失败", "RCON连接失败", "目标计算机积极拒绝",
                    "守护: 进程存在但RCON无响应", "VersionChecker",
                    "Failed to process update", "HTTP connect timed out"
                };
                int warnCount = 0;
                // Takes the last 300 lines; besides the English markers, any line containing the
                // Chinese word for failure is also taken.
                foreach (var recentLine in lines.AsEnumerable().Reverse().Take(300).Reverse())
                {
                    if (recentLine.Contains("ERROR") || recentLine.Contains("WARN") ||
                        recentLine.Contains("FATAL") || recentLine.Contains("Exception") ||
                        recentLine.Contains("失败"))
                    {
                        // 过滤掉RCON噪音
                        if (skipKeywords.Any(k => recentLine.Contains(k))) continue;
                        result.AppendLine(System.Net.WebUtility.HtmlEncode(recentLine) + "<br>");
                        warnCount++;
                    }
                }

                if (warnCount > 0)
                {
                    // The count header goes at position 0 because this section has a single source
                    // file.
                    result.Insert(0, $"<p>共 {warnCount} 条警告/错误</p>");
                }
                return result.Length > 0 ? result.ToString() : null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "收集软件日志失败");
                return null;
            }
        }

        private long GetDiskFreeSpace()
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(App.AppDirectory)!);
                // Returns whole megabytes by integer division by 1,048,576. A value of 0 also
                // stands for a failure to read the drive, so it cannot be told apart from a full
                // disk.
                return drive.AvailableFreeSpace / (1024 * 1024);
            }
            catch { return 0; }
        }

        private string GetSoftwareUptime()
        {
            try
            {
                // Measures the uptime of this manager process, not of any game server. Days
                // carries whole days, so periods beyond 24 hours still show correctly.
                var uptime = DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime;
                return $"{uptime.Days}天 {uptime.Hours}时 {uptime.Minutes}分 {uptime.Seconds}秒";
            }
            catch { return "未知"; }
        }

        public void Dispose()
        {
            // Dispose only stops the timer; the injected services are not disposed here.
            Stop();
        }
    }
}
