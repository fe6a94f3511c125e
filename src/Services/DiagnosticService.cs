/*
 * Diagnoses a block of server log text in two stages. The first stage matches regular-expression
 * rules loaded once from error_rules.json in the config folder. The second, when the settings
 * enable it and give a key, asks a chat-style HTTP API and puts its answer in front of the rule
 * findings. The rules file is written with built-in defaults when missing, while a broken file
 * falls back to those defaults without being overwritten. Settings are reread from disk on every
 * DiagnoseCrash and ShouldSendAlert call, and ShouldSendAlert keeps an in-memory time per error
 * signature to hold back repeats within a quiet period.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MinecraftServerManager.Models;

namespace MinecraftServerManager.Services
{
    /// <summary>
    /// 诊断服务 - 本地规则匹配 + AI分析
    /// </summary>
    public class DiagnosticService
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly List<ErrorRule> _localRules;
        private readonly HttpClient _httpClient;
        private readonly string _rulesPath;
        /// <summary>
        /// Holds the last allowed alert time per error signature for the life of this instance
        /// only, so a restart forgets every quiet period.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _alertHistory;

        public DiagnosticService()
        {
            _rulesPath = Path.Combine(App.ConfigDirectory, "error_rules.json");
            _localRules = LoadLocalRules();
            // The 60-second timeout bounds each AI request. When it runs out the request throws,
            // and AnalyzeWithAI turns that into null.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            _alertHistory = new ConcurrentDictionary<string, DateTime>();
        }

        #region 本地规则管理

        private List<ErrorRule> LoadLocalRules()
        {
            try
            {
                if (File.Exists(_rulesPath))
                {
                    var json = File.ReadAllText(_rulesPath);
                    // A file holding only null falls back to the defaults without writing them. An
                    // empty array gives no rules at all, and a parse error goes to the catch and
                    // leaves the file as it is.
                    return JsonConvert.DeserializeObject<List<ErrorRule>>(json) ?? GetDefaultRules();
                }
                else
                {
                    var defaultRules = GetDefaultRules();
                    // On first run the defaults are written so they can be edited; a failed write
                    // is only logged, and the defaults are still used.
                    SaveRules(defaultRules);
                    return defaultRules;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "加载错误规则失败，使用默认规则");
                return GetDefaultRules();
            }
        }

        private void SaveRules(List<ErrorRule> rules)
        {
            try
            {
                var json = JsonConvert.SerializeObject(rules, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(_rulesPath, json);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "保存错误规则失败");
            }
        }

        /// <summary>
        /// Each call builds new instances, so their regexes are compiled again. Patterns are
        /// matched case-insensitively, and the dots in class names match any character.
        /// "java.io.IOException.*No space" needs both parts on one line, because the dot does not
        /// cross a line break without the single-line option.
        /// </summary>
        private List<ErrorRule> GetDefaultRules()
        {
            return new List<ErrorRule>
            {
                new ErrorRule
                {
                    Pattern = "java.lang.OutOfMemoryError",
                    Category = "内存不足",
                    Severity = "Critical",
                    Solution = "1. 增加JVM内存分配参数（-Xmx和-Xms）\n2. 检查是否有模组内存泄漏\n3. 减少同时加载的区块数量\n4. 考虑使用优化模组如FerriteCore",
                    AutoFix = false
                },
                new ErrorRule
                {
                    Pattern = "java.lang.NullPointerException",
                    Category = "空指针异常",
                    Severity = "Error",
                    Solution = "1. 检查最近安装的模组是否兼容\n2. 查看崩溃报告中提到的模组名称\n3. 尝试移除问题模组\n4. 更新Forge/Fabric到最新版本",
                    AutoFix = false
                },
                new ErrorRule
                {
                    Pattern = @"Failed to bind to port",
                    Category = "端口占用",
                    Severity = "Error",
                    Solution = "1. 检查端口是否被其他程序占用\n2. 修改server.properties中的server-port\n3. 使用netstat命令查看端口使用情况\n4. 重启计算机释放占用端口",
                    AutoFix = true,
                    AutoFixCommand = "change_port"
                },
                new ErrorRule
                {
                    Pattern = "java.lang.ClassNotFoundException",
                    Category = "类未找到",
                    Severity = "Error",
                    Solution = "1. 检查服务端核心文件是否完整\n2. 重新下载服务端jar文件\n3. 检查模组加载器版本是否匹配\n4. 清除libraries文件夹并重新安装",
                    AutoFix = false
                },
                new ErrorRule
                {
                    Pattern = @"Unable to access jarfile",
                    Category = "文件访问失败",
                    Severity = "Critical",
                    Solution = "1. 检查jar文件是否存在\n2. 验证文件权限\n3. 以管理员身份运行\n4. 检查文件是否被占用",
                    AutoFix = false
                },
                new ErrorRule
                {
                    Pattern = @"Can't keep up!",
                    Category = "服务器性能不足",
                    Severity = "Warning",
                    Solution = "1. 降低服务器视距(view-distance)\n2. 减少实体数量\n3. 使用性能优化模组如Lithium\n4. 升级服务器硬件配置\n5. 预生成世界地图",
                    AutoFix = false
                },
                new ErrorRule
                {
                    Pattern = "java.lang.StackOverflowError",
                    Category = "栈溢出",
                    Severity = "Error",
                    Solution = "1. 可能是模组递归调用导致\n2. 检查红石机械是否过于复杂\n3. 移除可能导致问题的模组\n4. 增加JVM栈大小(-Xss)",
                    AutoFix = false
                },
                new ErrorRule
                {
                    Pattern = "java.io.IOException.*No space",
                    Category = "磁盘空间不足",
                    Severity = "Critical",
                    Solution = "1. 清理磁盘空间\n2. 删除不必要的世界备份\n3. 清理日志文件\n4. 考虑更换更大容量硬盘",
                    AutoFix = false
                },
                new ErrorRule
                {
                    Pattern = @"Connection reset",
                    Category = "网络连接中断",
                    Severity = "Info",
                    Solution = "1. 检查网络连接稳定性\n2. 验证防火墙设置\n3. 检查路由器配置\n4. 确认端口转发设置正确",
                    AutoFix = false
                },
                new ErrorRule
                {
                    Pattern = "java.lang.NoClassDefFoundError",
                    Category = "类定义未找到",
                    Severity = "Error",
                    Solution = "1. 检查mods文件夹中的模组是否完整\n2. 验证模组依赖关系\n3. 重新安装Forge/Fabric\n4. 删除libraries文件夹重试",
                    AutoFix = false
                }
            };
        }

        #endregion

        #region 错误分析

        public async Task<DiagnosticResult?> DiagnoseCrash(string errorLog)
        {
            var result = new DiagnosticResult
            {
                Timestamp = DateTime.Now,
                Source = "本地规则匹配",
                Diagnoses = new List<string>(),
                Severity = "Unknown"
            };

            var matchedRules = new List<ErrorRule>();

            // 1. 本地规则匹配
            foreach (var rule in _localRules)
            {
                // The regex is compiled lazily on first use. An invalid pattern throws here, not
                // at load time; that rule is skipped and the others still match.
                bool matched;
                try { matched = rule.CompiledRegex.IsMatch(errorLog); }
                catch (ArgumentException ex) { Logger.Warn(ex, $"错误规则无效，已跳过: {rule.Pattern}"); continue; }
                if (matched)
                {
                    matchedRules.Add(rule);
                    result.Diagnoses.Add($"【{rule.Category} - {rule.Severity}】\n{rule.Solution}");
                    // Severity follows list order, not rank: the first match sets it, and a later
                    // match replaces it only when Critical. With the defaults, a log holding
                    // "Can't keep up!" and a StackOverflowError ends as Warning, while a
                    // NullPointerException plus a no-space IOException ends as Critical.
                    if (rule.Severity == "Critical" || result.Severity == "Unknown")
                    {
                        result.Severity = rule.Severity;
                    }
                }
            }

            // MatchedRules stays null when nothing matched, rather than becoming an empty list.
            if (matchedRules.Count > 0)
            {
                result.MatchedRules = matchedRules;
                Logger.Info($"本地规则匹配到 {matchedRules.Count} 个错误模式");
            }

            // 2. AI辅助分析（如果启用）
            var settings = LoadSettings();
            var aiConfig = settings?.AIConfig;
            // There is no AI call without a key; the URL is checked inside AnalyzeWithAI, which
            // returns null when it is missing.
            if (aiConfig != null && aiConfig.Enabled && !string.IsNullOrEmpty(aiConfig.ApiKey))
            {
                try
                {
                    var aiAnalysis = await AnalyzeWithAI(errorLog, aiConfig);
                    if (!string.IsNullOrEmpty(aiAnalysis))
                    {
                        // The AI answer goes first in the list. The source label changes only for
                        // a non-empty answer, and any failure leaves the rule results as they are.
                        result.Diagnoses.Insert(0, $"【云端AI分析】\n{aiAnalysis}");
                        result.Source = "云端AI + 本地规则";
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "云端AI分析失败，仅使用本地规则");
                }
            }

            return result;
        }

        /// <summary>
        /// 使用AI大模型分析错误
        /// </summary>
        private async Task<string?> AnalyzeWithAI(string errorLog, Models.SettingsModel.AIConfigSettings? config)
        {
            if (config == null || string.IsNullOrEmpty(config.ApiUrl) || string.IsNullOrEmpty(config.ApiKey))
                return null;

            try
            {
                // The body follows the chat-completions shape. It has a system prompt fixing the
                // answer's language and three-part structure, the log as the user message, a
                // default model name when none is set, and a 500-token cap on the answer's length.
                var request = new
                {
                    model = string.IsNullOrEmpty(config.Model) ? "gpt-3.5-turbo" : config.Model,
                    messages = new[]
                    {
                        new { role = "system", content = "你是一个Minecraft服务器故障诊断专家。请分析以下错误日志，用中文回答。按以下结构输出：\n" +
                            "一、核心问题定位（崩溃直接原因）\n" +
                            "1. 根本原因\n" +
                            "2. 崩溃时的具体卡顿点\n" +
                            "3. 关键错误解读\n\n" +
                            "二、次要问题与警告\n" +
                            "列出其他错误和警告，说明影响\n\n" +
                            "三、解决方案与建议\n" +
                            "给出具体修复步骤\n\n" +
                            "注意：不要分析软件更新、版本检查、URL连接超时等控制面板自身的问题。不要使用特殊符号。" },
                        new { role = "user", content = $"请分析以下Minecraft服务器崩溃日志：\n\n{errorLog}" }
                    },
                    max_tokens = 500,
                    temperature = 0.7
                };

                var content = new StringContent(
                    JsonConvert.SerializeObject(request),
                    Encoding.UTF8,
                    "application/json"
                );

                // ApiUrl is used as the full endpoint. The key is sent as a bearer token on this
                // request only, not on the shared client.
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, config.ApiUrl);
                httpRequest.Content = content;
                httpRequest.Headers.Add("Authorization", $"Bearer {config.ApiKey}");

                var response = await _httpClient.SendAsync(httpRequest);
                var responseContent = await response.Content.ReadAsStringAsync();
                // Only the shape of the JSON decides the outcome, not the HTTP status.
                var jsonResponse = JObject.Parse(responseContent);

                string? analysis = null;
                if (jsonResponse["choices"] is JArray choices && choices.Count > 0)
                {
                    // Takes the text of the first choice only; the null-conditional steps give
                    // null when message or content is missing.
                    analysis = choices[0]?["message"]?["content"]?.ToString();
                }

                // A reply without choices, for example the error body of a wrong key, returns null
                // like a body that is not JSON, so the caller keeps the local rules alone.
                return analysis;
            }
            catch (Exception ex)
            {
                // Timeouts, network errors and bodies that are not JSON all end here as null.
                Logger.Error(ex, "AI分析请求失败");
                return null;
            }
        }

        /// <summary>
        /// 检查是否应该发送告警（静默期机制）
        /// </summary>
        public bool ShouldSendAlert(string errorSignature)
        {
            var now = DateTime.Now;
            // The quiet period is measured from the last allowed alert, because a held-back call
            // does not update the time. With 5 minutes, calls at 10:00 and 10:03 give true then
            // false, and a call at 10:05:30 gives true again.
            if (_alertHistory.TryGetValue(errorSignature, out var lastAlertTime))
            {
                var settings = LoadSettings();
                // Missing settings or a missing log section fall back to 5 minutes. The value is
                // reread for every repeat, so a change also applies to signatures already
                // recorded.
                var quietMinutes = settings?.LogConfig?.AlertQuietMinutes ?? 5;
                if ((now - lastAlertTime).TotalMinutes < quietMinutes)
                {
                    Logger.Info($"告警静默期内，跳过相同错误: {errorSignature}");
                    return false;
                }
            }

            _alertHistory[errorSignature] = now;
            return true;
        }

        private SettingsModel? LoadSettings()
        {
            try
            {
                var settingsPath = Path.Combine(App.ConfigDirectory, "settings.json");
                return SettingsModel.Load(settingsPath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "加载设置失败");
                return null;
            }
        }

        #endregion

        #region 辅助类

        public class ErrorRule
        {
            public string Pattern { get; set; }
            /// <summary>
            /// Excluded from JSON, so only Pattern is stored, and the regex is built on first
            /// access and then kept. A null or invalid Pattern throws on every access, since
            /// ArgumentNullException is an ArgumentException, so DiagnoseCrash logs and skips that
            /// rule on each call.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public Regex CompiledRegex => _compiledRegex ?? (_compiledRegex = new Regex(Pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled));
            private Regex? _compiledRegex;
            public string Category { get; set; }
            public string Severity { get; set; }
            public string Solution { get; set; }
            public bool AutoFix { get; set; } = false;
            public string? AutoFixCommand { get; set; }
        }

        public class DiagnosticResult
        {
            public DateTime Timestamp { get; set; }
            public string Source { get; set; }
            public List<string> Diagnoses { get; set; }
            public string Severity { get; set; }
            public List<ErrorRule>? MatchedRules { get; set; }
        }

        /// <summary>
        /// The class does not implement IDisposable, so this runs only when a caller invokes it
        /// directly.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }

        #endregion
    }
}
