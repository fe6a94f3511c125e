/*
 * Checks the program's rules without a running server: settings loading, path checks, ban-duration
 * parsing and ban bookkeeping, local crash diagnosis, and timed-task updates. Most tests call
 * TestApp.Start first, which writes fresh settings and restarts the services. Files written before
 * a restart are read back in, and checks made on disk after a call show what the services persist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using MinecraftServerManager.Models;
using MinecraftServerManager.Services;
using Newtonsoft.Json;
using Xunit;

namespace MinecraftServerManager.Tests
{
    /// <summary>The rules the jobs rest on, through the services App.StartServices creates.</summary>
    public class RuleTests
    {
        [Fact]
        public void SettingsLoad_MissingFileIsCreatedWithDefaults_CorruptFileGivesDefaultsAndStays()
        {
            // Start writes a settings file first, so there is a file to delete on the next line.
            TestApp.Start();
            File.Delete(App.SettingsPath);
            // Restarting without a settings file should recreate it with exactly the default text,
            // byte for byte.
            TestApp.Restart();
            Assert.Equal(SettingsModel.GetDefaultSettings(), File.ReadAllText(App.SettingsPath));

            // The JSON is cut off mid-object, so it cannot be parsed.
            File.WriteAllText(App.SettingsPath, "{ \"EmailConfig\": { broken");
            TestApp.Restart();
            // The corrupt file loads as defaults, here the default SMTP server.
            Assert.Equal("smtp.qq.com", App.Settings.EmailConfig.SmtpServer);
            // The corrupt file is kept unchanged rather than overwritten with defaults.
            Assert.Equal("{ \"EmailConfig\": { broken", File.ReadAllText(App.SettingsPath));
        }

        [Fact]
        public void PathSecurity_InsideAllowed_OutsideAndBacktrackRefused()
        {
            // A modpack folder inside the app directory passes; the temp folder and an empty path
            // fail.
            Assert.True(PathSecurityService.IsPathSafe(PathSecurityService.GetModpackPath("pack")));
            Assert.False(PathSecurityService.IsPathSafe(Path.GetTempPath()));
            Assert.False(PathSecurityService.IsPathSafe(""));
            // The path resolves back to Game itself, yet its ".." segment alone is refused.
            Assert.Throws<SecurityException>(() => PathSecurityService.ValidatePath(Path.Combine(App.AppDirectory, "Game", "..", "Game")));
            Assert.Throws<SecurityException>(() => PathSecurityService.ValidatePath(Path.GetTempPath()));
        }

        /// <summary>
        /// Worked cases: "2h" is 2 × 60 = 120 minutes, a bare "90" is minutes, "30d" is 30 × 1440 =
        /// 43200. Zero, "forever" and unparseable text all become a permanent ban.
        /// </summary>
        [Theory]
        [InlineData("2h", 120)]
        [InlineData("90", 90)]
        [InlineData("1d", 1440)]
        [InlineData("30d", 43200)]
        [InlineData("0", 0)]
        [InlineData("forever", 0)]
        [InlineData("two hours", 0)]
        public void BanDuration_ParsedToExpiry(string duration, int minutes)
        {
            TestApp.Start();
            App.Banlist.AddBan("Steve", "测试", duration);
            var entry = App.Banlist.GetBanEntries().Single(b => b.PlayerName == "Steve");
            // A minutes value of 0 stands for the permanent case, where Expires holds the literal
            // "forever" rather than a time.
            if (minutes == 0) { Assert.Equal("forever", entry.Expires); return; }
            var expected = DateTime.Now.AddMinutes(minutes);
            // The expiry is stored as parseable local time and may differ from now plus the
            // duration by up to five seconds.
            Assert.InRange(DateTime.Parse(entry.Expires), expected.AddSeconds(-5), expected.AddSeconds(5));
        }

        [Fact]
        public void Ban_ReAddReplaces_UnbanRemoves_ExpiredWhileStoppedStaysPending()
        {
            // The file is written before Start so the banlist loads an entry that expired an hour
            // ago.
            File.WriteAllText(Path.Combine(App.AppDirectory, "banuser.json"), JsonConvert.SerializeObject(new[]
            {
                new BanlistService.BanUserEntry { PlayerName = "Old", Reason = "r", Created = "2020-01-01 00:00:00", Expires = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss") }
            }));
            TestApp.Start();
            // An expired entry found at load is flagged PendingUnban rather than dropped.
            Assert.True(App.Banlist.GetBanEntries().Single(b => b.PlayerName == "Old").PendingUnban);
            App.Banlist.ProcessPendingUnbans();
            // With no server running, processing pending unbans leaves the flag set.
            Assert.True(App.Banlist.GetBanEntries().Single(b => b.PlayerName == "Old").PendingUnban);

            App.Banlist.AddBan("Alex", "a", "forever");
            // Names match case-insensitively, so this replaces Alex's ban, and its reason "b"
            // wins.
            App.Banlist.AddBan("alex", "b", "2h");
            Assert.Equal("b", App.Banlist.GetBanEntries().Single(b => b.PlayerName.Equals("alex", StringComparison.OrdinalIgnoreCase)).Reason);
            App.Banlist.Unban("ALEX");
            Assert.DoesNotContain(App.Banlist.GetBanEntries(), b => b.PlayerName.Equals("alex", StringComparison.OrdinalIgnoreCase));
            // Unbanning also rewrites banuser.json, so no spelling of the name is left on disk.
            Assert.DoesNotContain("alex", File.ReadAllText(Path.Combine(App.AppDirectory, "banuser.json")), StringComparison.OrdinalIgnoreCase);

            // A JSON array with no closing brackets, which cannot be parsed.
            const string unreadable = "[{\"PlayerName\": \"Kept\", \"Expires\": \"forever\"";
            File.WriteAllText(Path.Combine(App.AppDirectory, "banuser.json"), unreadable);
            TestApp.Restart();
            App.Banlist.AddBan("New", "n", "forever");
            // Adding a ban after an unreadable load must not overwrite the file, so the unread
            // entry survives on disk.
            Assert.Equal(unreadable, File.ReadAllText(Path.Combine(App.AppDirectory, "banuser.json")));
        }

        /// <summary>
        /// The third case mixes an Error line with a disk-space line and expects Critical, so the
        /// highest severity found wins. A normal startup line gives Unknown and no diagnoses.
        /// </summary>
        [Theory]
        [InlineData("Exception in server tick loop java.lang.NullPointerException: x", "Error", "空指针异常")]
        [InlineData("[WARN]: Can't keep up! Is the server overloaded?\njava.lang.StackOverflowError", "Warning", "栈溢出")]
        [InlineData("java.lang.NullPointerException\njava.io.IOException: No space left on device", "Critical", "磁盘空间不足")]
        [InlineData("Done (3.2s)! For help, type \"help\"", "Unknown", null)]
        public async System.Threading.Tasks.Task Diagnosis_LocalRulesGiveCategoryAndSeverity(string log, string severity, string category)
        {
            TestApp.Start();
            var result = await App.Diagnostics.DiagnoseCrash(log);
            Assert.Equal(severity, result.Severity);
            // Every case must report the local-rules source text.
            Assert.Equal("本地规则匹配", result.Source);
            if (category == null) Assert.Empty(result.Diagnoses);
            else Assert.Contains(result.Diagnoses, d => d.Contains(category));
        }

        [Fact]
        public void TimedTasks_UpdateKeepsCountersOfKeptIds_DropsMissing_StatusFollowsLimits()
        {
            TestApp.Start();
            // "keep" starts at its limit: 3 runs of 3 allowed.
            App.TimedCommands.LoadTasks(new List<TimedCommandConfig>
            {
                new TimedCommandConfig { Id = "keep", Command = "say a", MaxExecutions = 3, ExecutedCount = 3 },
                new TimedCommandConfig { Id = "drop", Command = "say b" },
            });
            // The update drops "drop", keeps "keep" with a new command and limit, and adds a
            // disabled "new".
            App.TimedCommands.UpdateTasks(new List<TimedCommandConfig>
            {
                new TimedCommandConfig { Id = "keep", Command = "say changed", MaxExecutions = 5 },
                new TimedCommandConfig { Id = "new", Command = "say c", Enabled = false },
            });

            var tasks = App.TimedCommands.GetTasks();
            // The order follows the update list, not the earlier load.
            Assert.Equal(new[] { "keep", "new" }, tasks.Select(t => t.Id).ToArray());
            var kept = tasks.Single(t => t.Id == "keep");
            // ExecutedCount comes from the running task, not the update, whose count defaults to
            // 0.
            Assert.Equal(3, kept.ExecutedCount);
            Assert.Equal("say changed", kept.Command);
            Assert.NotNull(kept.NextExecutionTime);

            var status = App.TimedCommands.GetTaskExecutionStatus();
            // "keep" runs again because 3 < 5; "new" does not because it is disabled.
            Assert.True(status["keep"]);
            Assert.False(status["new"]);
            // Lowering the limit to 3 with the count already 3 stops the task. This list also
            // drops "new".
            App.TimedCommands.UpdateTasks(new List<TimedCommandConfig> { new TimedCommandConfig { Id = "keep", MaxExecutions = 3 } });
            Assert.False(App.TimedCommands.GetTaskExecutionStatus()["keep"]);

            // A Once task's DailyTime holds a full date and time; here it is 30 days ahead.
            var far = DateTime.Now.AddDays(30);
            App.TimedCommands.LoadTasks(new List<TimedCommandConfig>
            {
                new TimedCommandConfig { Id = "far", Command = "say far", ScheduleType = "Once", DailyTime = far.ToString("yyyy-MM-dd HH:mm:ss") },
                new TimedCommandConfig { Id = "near", Command = "say near" },
            });
            Assert.All(App.TimedCommands.GetTasks(), t => Assert.NotNull(t.NextExecutionTime));
            // The Once task, first in the list, is scheduled at that exact moment, within two
            // seconds.
            Assert.InRange(App.TimedCommands.GetTasks()[0].NextExecutionTime.Value, far.AddSeconds(-2), far.AddSeconds(2));
        }
    }
}
