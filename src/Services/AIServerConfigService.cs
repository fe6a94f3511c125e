/*
 * Holds fixed tables of server.properties keys: Chinese labels, keys whose values are booleans,
 * and keys with a fixed set of allowed values. It also sends chat-completion requests to an
 * OpenAI-compatible endpoint. The Get methods hand out copies of those tables, so callers can
 * change what they receive without touching the shared static ones. TranslateWithAI asks the model
 * to render one English key in Chinese. ParseNaturalLanguageAsync puts the current configuration
 * and the boolean and preset tables into a system prompt and reads the reply as a key-to-value map
 * of changes. Both calls share one HttpClient and never throw; failures are logged and turned into
 * a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;

namespace MinecraftServerManager.Services
{
    public class AIServerConfigService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by both request methods for the life of the instance and released by Dispose.
        /// Each call builds its own HttpRequestMessage, so the Authorization header is set per
        /// request rather than on this client.
        /// </summary>
        private readonly HttpClient _httpClient;

        // server.properties 中文大白话翻译
        private static readonly Dictionary<string, string> PropertyTranslations = new Dictionary<string, string>
        {
            { "server-port", "服务器端口" },
            { "server-ip", "服务器IP" },
            { "online-mode", "正版验证" },
            { "gamemode", "游戏模式" },
            { "difficulty", "难度" },
            { "max-players", "最大玩家数" },
            { "motd", "服务器描述(MOTD)" },
            { "level-name", "世界名称" },
            { "level-seed", "世界种子" },
            { "level-type", "世界类型" },
            { "view-distance", "视距" },
            { "pvp", "PVP" },
            { "allow-flight", "允许飞行" },
            { "white-list", "白名单" },
            { "allow-nether", "允许下界" },
            { "enable-command-block", "命令方块" },
            { "spawn-animals", "生成动物" },
            { "spawn-monsters", "生成怪物" },
            { "spawn-npcs", "生成NPC" },
            { "generate-structures", "生成建筑" },
            { "hardcore", "极限模式" },
            { "force-gamemode", "强制游戏模式" },
            { "max-build-height", "最大建筑高度" },
            { "max-world-size", "最大世界大小" },
            { "network-compression-threshold", "网络压缩阈值" },
            { "player-idle-timeout", "玩家空闲超时" },
            { "snooper-enabled", "允许统计" },
            { "use-native-transport", "原生传输" },
            { "op-permission-level", "OP权限等级" },
            { "broadcast-console-to-ops", "广播控制台到OP" },
            { "broadcast-rcon-to-ops", "广播RCON到OP" },
            { "enable-rcon", "启用RCON" },
            { "rcon.port", "RCON端口" },
            { "rcon.password", "RCON密码" },
            { "enable-query", "启用查询" },
            { "query.port", "查询端口" },
            { "prevent-proxy-connections", "防止代理连接" },
            { "simulation-distance", "模拟距离" },
            { "entity-broadcast-range-percentage", "实体广播范围百分比" },
            { "rate-limit", "速率限制" },
            { "sync-chunk-writes", "同步区块写入" },
            { "function-permission-level", "函数权限等级" },
            { "enforce-secure-profile", "强制安全配置" },
            { "previews-chat", "预览聊天" },
            { "resource-pack", "资源包" },
            { "resource-pack-sha1", "资源包SHA1" },
            { "require-resource-pack", "强制资源包" },
            { "hide-online-players", "隐藏在线玩家" },
            { "text-filtering-config", "文本过滤配置" },
            { "initial-enabled-packs", "初始启用的数据包" },
            { "initial-disabled-packs", "初始禁用的数据包" },
        };

        // 布尔类型的键
        private static readonly HashSet<string> BooleanKeys = new HashSet<string>
        {
            "online-mode", "pvp", "allow-flight", "white-list", "allow-nether",
            "enable-command-block", "spawn-animals", "spawn-monsters", "spawn-npcs",
            "generate-structures", "hardcore", "force-gamemode", "snooper-enabled",
            "use-native-transport", "broadcast-console-to-ops", "broadcast-rcon-to-ops",
            "enable-rcon", "enable-query", "prevent-proxy-connections", "sync-chunk-writes",
            "enforce-secure-profile", "previews-chat", "require-resource-pack", "hide-online-players"
        };

        // 有预设值的键
        private static readonly Dictionary<string, string[]> PresetKeys = new Dictionary<string, string[]>
        {
            { "gamemode", new[] { "survival", "creative", "adventure", "spectator" } },
            { "difficulty", new[] { "peaceful", "easy", "normal", "hard" } },
            { "level-type", new[] { "default", "flat", "largebiomes", "amplified", "buffet" } },
            { "op-permission-level", new[] { "1", "2", "3", "4" } },
            { "function-permission-level", new[] { "1", "2", "3", "4" } },
        };

        public AIServerConfigService()
        {
            // A request still unanswered after 30 seconds is cancelled, and the resulting
            // exception is caught in the calling method and turned into its fallback value.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Returns a new dictionary with the same entries, so adding or removing keys in the result
        /// leaves the static table unchanged.
        /// </summary>
        public Dictionary<string, string> GetAllTranslations()
        {
            return new Dictionary<string, string>(PropertyTranslations);
        }

        /// <summary>
        /// Gives the same copy as GetAllTranslations, for callers that have no instance.
        /// </summary>
        public static Dictionary<string, string> GetAllTranslationsStatic()
        {
            return new Dictionary<string, string>(PropertyTranslations);
        }

        public HashSet<string> GetBooleanKeys()
        {
            return new HashSet<string>(BooleanKeys);
        }

        /// <summary>
        /// The dictionary is new, but its string arrays are the same objects as in the static
        /// table, so writing into an array changes the presets for every later caller.
        /// </summary>
        public Dictionary<string, string[]> GetPresetKeys()
        {
            return new Dictionary<string, string[]>(PresetKeys);
        }

        /// <summary>
        /// 调用OpenAI兼容API翻译配置项
        /// </summary>
        public async Task<string> TranslateWithAI(string englishText, string apiUrl, string apiKey, string model)
        {
            try
            {
                // The body holds one system instruction and one user message carrying englishText.
                // It is capped at 50 tokens with temperature 0.3, since only a short label is
                // expected back.
                var requestBody = JsonConvert.SerializeObject(new
                {
                    model = model,
                    messages = new[]
                    {
                        new { role = "system", content = "你是一个Minecraft服务器配置翻译助手。请将给定的英文配置项翻译成简洁的中文，只返回翻译结果，不要多余的解释。" },
                        new { role = "user", content = $"翻译这个Minecraft服务器配置项: {englishText}" }
                    },
                    max_tokens = 50,
                    temperature = 0.3
                });

                var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                var request = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                request.Content = content;
                request.Headers.Add("Authorization", $"Bearer {apiKey}");

                // Every status is handled the same way: the body is parsed as JSON, a non-JSON
                // body throws into the catch, and a JSON body without choices yields null below.
                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();
                var result = Newtonsoft.Json.Linq.JObject.Parse(responseContent);
                // Reads choices[0].message.content. A missing property at any level gives null
                // through the ?. chain.
                var translated = result["choices"]?[0]?["message"]?["content"]?.ToString()?.Trim();

                // Falls back to the input, so a caller always gets text to show. For a reply that
                // is only spaces, Trim leaves nothing and "motd" comes back as "motd".
                return string.IsNullOrEmpty(translated) ? englishText : translated;
            }
            catch (Exception ex)
            {
                // Network errors, the timeout and malformed JSON all end here and return the
                // untranslated text instead of throwing.
                Logger.Error(ex, "AI翻译失败");
                return englishText;
            }
        }

        /// <summary>
        /// 调用OpenAI兼容API解析自然语言配置
        /// </summary>
        public async Task<Dictionary<string, string>> ParseNaturalLanguageAsync(string userInput, Dictionary<string, string> currentConfig, string apiUrl, string apiKey, string model)
        {
            // Flattens the configuration to key=value lines in the layout of server.properties;
            // for pvp=true and motd=Hi this gives those two lines. A null currentConfig throws
            // here, before the try, so that error reaches the caller.
            var configStr = string.Join("\n", currentConfig.Select(kv => $"{kv.Key}={kv.Value}"));
            var booleanKeysStr = string.Join(", ", BooleanKeys);
            // Each preset key becomes a line such as difficulty: [peaceful, easy, normal, hard].
            var presetKeysStr = string.Join("\n", PresetKeys.Select(kv => $"{kv.Key}: [{string.Join(", ", kv.Value)}]"));

            try
            {
                // The prompt asks for a bare JSON object of changes, with the marker __DELETE__ as
                // the value for a key to remove. This method passes that marker back as it comes,
                // so the caller has to act on it. The 500-token cap leaves room for several
                // changes.
                var requestBody = JsonConvert.SerializeObject(new
                {
                    model = model,
                    messages = new[]
                    {
                        new { role = "system", content = $@"你是一个Minecraft server.properties配置助手。
用户会用自然语言描述想要的修改。你需要返回一个JSON对象，包含要修改的键值对。
如果用户想删除某项，值设为""__DELETE__""。
如果用户想添加新项，直接包含在JSON中。

当前配置:
{configStr}

布尔类型键(值必须是true或false): {booleanKeysStr}

预设选项键(值必须是预设之一):
{presetKeysStr}

返回格式: {{""key1"": ""value1"", ""key2"": ""value2""}}
只返回JSON，不要任何其他文字。" },
                        new { role = "user", content = userInput }
                    },
                    max_tokens = 500,
                    temperature = 0.3
                });

                var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                var request = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                request.Content = content;
                request.Headers.Add("Authorization", $"Bearer {apiKey}");

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();
                var result = Newtonsoft.Json.Linq.JObject.Parse(responseContent);
                var aiResponse = result["choices"]?[0]?["message"]?["content"]?.ToString()?.Trim();

                // An empty reply counts as no changes, not as an error.
                if (string.IsNullOrEmpty(aiResponse))
                    return new Dictionary<string, string>();

                // 清理可能的 markdown 代码块标记
                aiResponse = aiResponse.Replace("```json", "").Replace("```", "").Trim();

                // A reply that is not a JSON object whose values convert to strings throws into
                // the catch, which returns an empty map. A reply of the literal null deserializes
                // to null and is replaced by an empty map.
                var modifications = JsonConvert.DeserializeObject<Dictionary<string, string>>(aiResponse);
                return modifications ?? new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                // Every failure becomes the same empty result as a request for no changes, so
                // callers cannot tell the two apart.
                Logger.Error(ex, "AI解析自然语言失败");
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// After this, a request fails on the disposed client and returns its fallback value.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
