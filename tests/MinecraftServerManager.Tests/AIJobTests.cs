/*
 * Tests crash diagnosis, key translation and the web config assistant against a local AI stub
 * process that is started on a free port and accepts the key sk-test. Each test calls
 * TestApp.Start with its own settings changes. Dispose stops App's services and kills the stub, so
 * every test begins with fresh services.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MinecraftServerManager.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MinecraftServerManager.Tests
{
    /// <summary>Diagnosis, key translation and the web panel's config assistant on the AI stand-in.</summary>
    public class AIJobTests : IDisposable
    {
        private readonly int _aiPort = TestApp.FreePort();
        private readonly Process _ai;

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own port and stub
        /// process.
        /// </summary>
        public AIJobTests() => _ai = TestApp.StartStub("ai-endpoint/ai_server.py", _aiPort, "sk-test");

        public void Dispose()
        {
            App.StopServices();
            _ai.Kill();
        }

        private string ApiUrl => $"http://127.0.0.1:{_aiPort}/v1/chat/completions";

        private void UseAI(SettingsModel settings, string key = "sk-test")
        {
            settings.AIConfig.Enabled = true;
            settings.AIConfig.ApiUrl = ApiUrl;
            settings.AIConfig.ApiKey = key;
        }

        [Fact]
        public async Task Diagnosis_AIFirstWithRightKey_LocalRulesAloneWithWrongKey()
        {
            // The log holds one NullPointerException line, which both the AI reply and the local
            // rules can match.
            const string log = "[10:00:00] [Server thread/INFO]: Preparing level\njava.lang.NullPointerException: Cannot invoke \"Object.toString()\"";
            TestApp.Start(s => UseAI(s));
            var result = await App.Diagnostics.DiagnoseCrash(log);
            Assert.Equal("云端AI + 本地规则", result.Source);
            Assert.StartsWith("【云端AI分析】\n一、核心问题定位", result.Diagnoses[0]);
            Assert.Contains("java.lang.NullPointerException: Cannot invoke", result.Diagnoses[0]);
            Assert.Contains("空指针异常", result.Diagnoses[1]);

            // The same log with a wrong key drops the AI part, leaving only the single local rule
            // result.
            TestApp.Start(s => UseAI(s, "sk-wrong"));
            result = await App.Diagnostics.DiagnoseCrash(log);
            Assert.Equal("本地规则匹配", result.Source);
            Assert.Single(result.Diagnoses);
        }

        [Fact]
        public async Task ConfigService_TranslatesKey_FallsBackToInput_ParsesChangesWithDelete()
        {
            TestApp.Start();
            Assert.Equal("Spawn Protection", await App.AIConfig.TranslateWithAI("spawn-protection", ApiUrl, "sk-test", "m"));
            // No process listens on a fresh free port, so translation falls back to returning the
            // key itself.
            Assert.Equal("spawn-protection", await App.AIConfig.TranslateWithAI("spawn-protection", $"http://127.0.0.1:{TestApp.FreePort()}/", "sk-test", "m"));

            var changes = await App.AIConfig.ParseNaturalLanguageAsync("把 pvp 设为 false，删除 motd",
                new Dictionary<string, string> { ["pvp"] = "true", ["motd"] = "hi" }, ApiUrl, "sk-test", "m");
            // A deletion arrives as the value __DELETE__, which App.AskConfigAssistant treats as
            // removing the line.
            Assert.Equal(new Dictionary<string, string> { ["pvp"] = "false", ["motd"] = "__DELETE__" }, changes);
        }

        [Fact]
        public async Task WebAsk_ChangesServerProperties_HistoryHoldsQuestionAndAnswer()
        {
            TestApp.Start(s => { UseAI(s); s.General.DefaultModpack = "standin"; });
            TestApp.LayOutPack("standin");
            var properties = Path.Combine(App.AppDirectory, "Game", "standin", "server.properties");
            // A comment line is added at the top to check that comments survive and that line
            // positions stay fixed.
            File.WriteAllText(properties, "#Minecraft server properties\n" + File.ReadAllText(properties));
            TestApp.Dir("chathistory");

            using (var client = await WebPanelTests.LoggedIn())
            {
                var reply = await WebPanelTests.Post(client, "/api/ai/ask", "{\"question\":\"把 white-list 设为 true，删除 max-players，motd=Hello\",\"deviceId\":\"test-device\"}");
                Assert.True((bool)reply["success"]);
                Assert.Contains("白名单(white-list) = true", (string)reply["answer"]);

                var lines = File.ReadAllLines(properties);
                Assert.Equal("#Minecraft server properties", lines[0]);
                // white-list stays at index 5, showing the edit replaced the line in place rather
                // than appending it.
                Assert.Equal("white-list=true", lines[5]);
                Assert.DoesNotContain(lines, l => l.StartsWith("max-players"));
                // motd was not in the file, so it is appended as the last line.
                Assert.Equal("motd=Hello", lines.Last());

                var history = await WebPanelTests.Get(client, "/api/ai/history?deviceid=test-device");
                // The device's history holds the question first and the answer second.
                Assert.Equal(new[] { "user", "assistant" }, history.Select(m => (string)m["Role"]).ToArray());
                Assert.Equal((string)reply["answer"], (string)history[1]["Content"]);
            }
        }
    }
}
