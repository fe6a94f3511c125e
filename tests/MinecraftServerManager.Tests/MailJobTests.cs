/*
 * Tests crash alerts, log patrol, reports and mail errors against a local SMTP stub process that
 * accepts sender mc@localhost with password secret and saves each received mail as a file. MailTo
 * points the settings at that stub, and Mails decodes the HTML part of every saved message in file
 * name order. Dispose stops App's services and kills the stub after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MinecraftServerManager.Models;
using Xunit;

namespace MinecraftServerManager.Tests
{
    /// <summary>Crash alerts and reports mailed through the SMTP stand-in (stubs/smtp-server).</summary>
    public class MailJobTests : IDisposable
    {
        private readonly int _smtpPort = TestApp.FreePort();
        private readonly string _mailDir = TestApp.Dir("received-mail");
        private readonly Process _smtp;

        public MailJobTests()
        {
            // Arguments are the sender, the password and the quoted folder where received mails
            // are saved.
            _smtp = TestApp.StartStub("smtp-server/smtp_server.py", _smtpPort, $"mc@localhost secret \"{_mailDir}\"");
        }

        public void Dispose()
        {
            App.StopServices();
            _smtp.Kill();
        }

        private void MailTo(SettingsModel settings, string password = "secret")
        {
            settings.EmailConfig = new SettingsModel.EmailConfigSettings
            {
                SenderEmail = "mc@localhost", SmtpPassword = password, SmtpServer = "localhost", SmtpPort = _smtpPort, Receivers = new List<string> { "admin@localhost" }
            };
        }

        /// <summary>The decoded HTML part of each mail received.</summary>
        private List<string> Mails() => Directory.GetFiles(_mailDir).OrderBy(f => f).Select(f =>
        {
            var raw = File.ReadAllText(f);
            Assert.Contains("\r\n\r\n", raw);
            // 37 is the length of the marker string, so start points at the first base64
            // character. The part ends at the next line that begins the MIME boundary with
            // "\r\n--".
            var start = raw.IndexOf("Content-Transfer-Encoding: base64\r\n\r\n") + 37;
            return Encoding.UTF8.GetString(Convert.FromBase64String(raw.Substring(start, raw.IndexOf("\r\n--", start) - start)));
        }).ToList();

        [Fact]
        public async Task CrashLine_GivesBugLogAndOneMail_RepeatInQuietWindowSendsNoMore()
        {
            TestApp.Start(s => MailTo(s));
            TestApp.LayOutPack("standin");
            Directory.CreateDirectory(Path.Combine(App.AppDirectory, "Game", "standin", "mods"));
            // A mod file that is not a zip, so loading it produces a ZipException crash line.
            File.WriteAllText(Path.Combine(App.AppDirectory, "Game", "standin", "mods", "broken.jar"), "not a jar");
            var bugLogs = TestApp.Dir("Logs", "bug-log");

            await App.StartServer("standin");
            // One crash gives exactly one mail and one bug log file.
            TestApp.WaitFor(() => Mails().Count == 1);
            var bugLog = File.ReadAllText(Directory.GetFiles(bugLogs, "*.log", SearchOption.AllDirectories).Single());
            Assert.Contains("Error:\njava.util.zip.ZipException", bugLog);
            Assert.Contains("Failed to load mod file broken.jar", bugLog);
            Assert.Contains("Diagnosis:", bugLog);
            Assert.Contains("java.util.zip.ZipException", Mails()[0]);
            // The Date header must use the RFC 5322 form with a numeric zone offset.
            Assert.Matches(@"Date: \w{3}, \d{2} \w{3} \d{4} \d{2}:\d{2}:\d{2} [+-]\d{4}\r\n", File.ReadAllText(Directory.GetFiles(_mailDir).Single()));

            // The restart logs the same ZipException again, and within the quiet window it must
            // not produce a second mail or a second bug log.
            await App.RestartServer();
            // Two ZipException lines in the pack's server log show that the second start has hit
            // the error.
            TestApp.WaitFor(() => TestApp.ServerLog("standin").Split('\n').Count(l => l.StartsWith("java.util.zip.ZipException")) == 2);
            await Task.Delay(3000);
            Assert.Single(Mails());
            Assert.Single(Directory.GetFiles(bugLogs, "*.log", SearchOption.AllDirectories));

            // The same error again a second later: its line differs only in the time stamp in front.
            App.Server.SendCommand("say Exception: world tick failed");
            // The first line brings one new mail; the second, a repeat, must bring none, so the
            // count stays at 2.
            await Task.Delay(1100);
            App.Server.SendCommand("say Exception: world tick failed");
            TestApp.WaitFor(() => Mails().Count == 2);
            await Task.Delay(3000);
            Assert.Equal(2, Mails().Count);
        }

        [Fact]
        public async Task Patrol_OnAHealthyServer_GivesNoDiagnosisOrMail()
        {
            TestApp.Start(s => { MailTo(s); s.AIConfig.PatrolIntervalMinutes = 1; });
            TestApp.LayOutPack("standin");
            var bugLogs = TestApp.Dir("Logs", "bug-log");
            await App.StartServer("standin");
            // Waits just past one patrol interval of one minute.
            await Task.Delay(65000);
            // A healthy server must not even create the bug-log folder.
            Assert.False(Directory.Exists(bugLogs));
            Assert.Empty(Mails());
        }

        [Fact]
        public async Task Report_MailedWithEachPackHeaderAboveItsLines_SavedWhenMailNotSet()
        {
            TestApp.Dir("Game");
            foreach (var pack in new[] { "alpha", "beta" })
            {
                Directory.CreateDirectory(Path.Combine(App.AppDirectory, "Game", pack, "logs"));
                File.WriteAllText(Path.Combine(App.AppDirectory, "Game", pack, "logs", "latest.log"),
                    $"[10:00:00] [Server thread/INFO]: fine\n[10:00:01] [Server thread/ERROR]: {pack} failed to tick\n");
            }
            // The logs reach the mail through the diagnosis, whose AI stand-in quotes their error lines.
            var aiPort = TestApp.FreePort();
            using (var ai = TestApp.StartStub("ai-endpoint/ai_server.py", aiPort, "sk-test"))
            {
                // Here ApiUrl ends at /v1, unlike the full completions path used in the AI tests.
                TestApp.Start(s => { MailTo(s); s.AIConfig.Enabled = true; s.AIConfig.ApiKey = "sk-test"; s.AIConfig.ApiUrl = $"http://127.0.0.1:{aiPort}/v1"; });
                // The report reads the last 300 lines of today's Software-Log: only this error among them.
                var logger = NLog.LogManager.GetLogger("ReportTest");
                // 300 filler lines followed by the error: the last 300 lines then hold 299 fillers
                // and the error.
                for (int i = 0; i < 300; i++) logger.Info("填充");
                logger.Error("报告测试错误");
                await App.Reports.GenerateAndSendReport();
                // The report has already been sent when the stub is killed, since
                // GenerateAndSendReport was awaited.
                ai.Kill();
            }
            var report = System.Net.WebUtility.HtmlDecode(Mails().Single());
            foreach (var pack in new[] { "alpha", "beta" })
                Assert.Contains($"整合包 {pack}: 1条异常[10:00:01] [Server thread/ERROR]: {pack} failed to tick\n", report);
            Assert.Contains("报告测试错误", report);

            // Mail not set; the report timer on, at an interval longer than a timer's 24.8 days.
            TestApp.Start(s => { s.DailyReport.Enabled = true; s.DailyReport.IntervalHours = 720; });
            var reports = TestApp.Dir("Logs", "reports");
            await App.Reports.GenerateAndSendReport();
            Assert.Contains("服务器分析报告", File.ReadAllText(Directory.GetFiles(reports, "report_*.html").Single()));
        }

        [Fact]
        public async Task MailErrors_WrongPasswordSendsNothingWithoutHanging_NoReceiversIsFalse()
        {
            TestApp.Start(s => MailTo(s, "wrong"));
            var send = App.Mail.SendAlertEmail("主题", "<p>正文</p>");
            // The send must finish before a 10-second delay, proving that a rejected login does
            // not hang.
            Assert.Same(send, await Task.WhenAny(send, Task.Delay(10000)));
            Assert.False(await send);
            Assert.Empty(Mails());

            TestApp.Start(s => { MailTo(s); s.EmailConfig.Receivers.Clear(); });
            // With no receivers the send returns false.
            Assert.False(await App.Mail.SendAlertEmail("主题", "<p>正文</p>"));
        }
    }
}
