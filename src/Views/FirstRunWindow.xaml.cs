/*
 * Dialog that fills its controls from the shared SettingsModel and, on Save, writes them back into
 * that same object. Sections missing from the model are created on save, and for most numeric
 * fields blank or invalid text is replaced by a fixed default. Update checking is stored apart
 * from SettingsModel, through the static load and save methods of UpdateServerService. Callers
 * read Saved or the dialog result after ShowDialog; Skip closes without touching the model.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MinecraftServerManager.Models;

namespace MinecraftServerManager.Views
{
    
    public partial class FirstRunWindow : Window
    {
        
        /// <summary>
        /// Holds the caller's object itself, and SaveButton_Click changes it in place.
        /// </summary>
        private SettingsModel _settings;
        
        /// <summary>
        /// True only after SaveButton_Click has written the settings.
        /// </summary>
        public bool Saved { get; private set; }
        
        public FirstRunWindow(SettingsModel settings)
        {
            this.InitializeComponent();
            this._settings = settings;
            // Runs after InitializeComponent so the named controls exist.
            this.LoadExistingSettings();
        }
        
        private void LoadExistingSettings() {
            // When a section is null its controls keep the values set in XAML.
            if (this._settings.EmailConfig != null) {
                this.SenderEmailBox.Text = this._settings.EmailConfig.SenderEmail ?? "";
                this.SmtpServerBox.Text = this._settings.EmailConfig.SmtpServer ?? "smtp.qq.com";
                // A port of 0 or less is shown as 465.
                this.SmtpPortBox.Text = (this._settings.EmailConfig.SmtpPort > 0 ? this._settings.EmailConfig.SmtpPort : 465).ToString();
                this.SmtpPwdBox.Password = this._settings.EmailConfig.SmtpPassword ?? "";
                if (this._settings.EmailConfig.Receivers != null && this._settings.EmailConfig.Receivers.Count > 0) {
                    this.ReceiversBox.Text = string.Join(",", this._settings.EmailConfig.Receivers);
                }
            }
            if (this._settings.AIConfig != null) {
                this.AIEnableBox.IsChecked = this._settings.AIConfig.Enabled;
                this.ApiUrlBox.Text = this._settings.AIConfig.ApiUrl ?? "https://api.siliconflow.cn/v1/chat/completions";
                this.ApiKeyBox.Password = this._settings.AIConfig.ApiKey ?? "";
                this.ModelBox.Text = this._settings.AIConfig.Model ?? "deepseek-ai/DeepSeek-V3";
                // Patrol interval and error threshold are shown as stored; no default is
                // substituted for 0.
                this.PatrolIntervalBox.Text = this._settings.AIConfig.PatrolIntervalMinutes.ToString();
                this.ErrorThresholdBox.Text = this._settings.AIConfig.ErrorThreshold.ToString();
            }
            if (this._settings.DailyReport != null) {
                this.ReportEnableBox.IsChecked = this._settings.DailyReport.Enabled;
                this.ReportIntervalBox.Text = (this._settings.DailyReport.IntervalHours > 0 ? this._settings.DailyReport.IntervalHours : 6).ToString();
            }
            // The preset intervals are added on every load, whether or not BackupConfig exists.
            foreach (var minutes in new[] { 30, 60, 120, 360, 720, 1440 }) {
                this.BackupIntervalCombo.Items.Add(minutes);
            }
            if (this._settings.BackupConfig != null) {
                int interval = this._settings.BackupConfig.IntervalMinutes > 0 ? this._settings.BackupConfig.IntervalMinutes : 60;
                // Items holds boxed ints and Contains compares them with Equals, so 60 matches the
                // preset 60. A stored value that is not a preset, such as 90, is appended so that
                // SelectedItem can match it.
                if (!this.BackupIntervalCombo.Items.Contains(interval)) {
                    this.BackupIntervalCombo.Items.Add(interval);
                }
                this.BackupIntervalCombo.SelectedItem = interval;
                this.MaxBackupBox.Text = (this._settings.BackupConfig.MaxBackups > 0 ? this._settings.BackupConfig.MaxBackups : 50).ToString();
            }
            if (this._settings.LogConfig != null) {
                this.CrashLinesBox.Text = this._settings.LogConfig.CrashLines.ToString();
                this.AlertQuietBox.Text = this._settings.LogConfig.AlertQuietMinutes.ToString();
                this.RetentionDaysBox.Text = this._settings.LogConfig.RetentionDays.ToString();
                this.MaxFileSizeBox.Text = this._settings.LogConfig.MaxFileSizeMB.ToString();
            }
            // 加载更新设置
            try {
                // Read from its own file. Any exception is swallowed, so a missing or broken
                // update config never stops the dialog from opening.
                var updateConfig = MinecraftServerManager.Services.UpdateServerService.LoadConfigStatic();
                if (updateConfig != null) {
                    this.UpdateEnableBox.IsChecked = updateConfig.Enabled;
                    this.UpdateServerBox.Text = updateConfig.UpdateServerUrl ?? "";
                    if (updateConfig.UseHttps) {
                        this.HttpsRadio.IsChecked = true;
                    }
                    else {
                        this.HttpRadio.IsChecked = true;
                    }
                }
            }
            catch {
                // 加载失败不影响首次运行配置
            }
        }
        
        private void SaveButton_Click(object sender, RoutedEventArgs e) {
            // Each section is created if missing before its fields are set.
            if (this._settings.EmailConfig == null) {
                this._settings.EmailConfig = new SettingsModel.EmailConfigSettings();
            }
            this._settings.EmailConfig.SenderEmail = this.SenderEmailBox.Text.Trim();
            int port;
            // A failed parse leaves the value at 0, which the next line turns into the default
            // 465; the same pattern gives 6, 30, 5, 30, 100, 60 and 50 below.
            int.TryParse(this.SmtpPortBox.Text.Trim(), out port);
            this._settings.EmailConfig.SmtpPort = port > 0 ? port : 465;
            this._settings.EmailConfig.SmtpServer = this.SmtpServerBox.Text.Trim();
            this._settings.EmailConfig.SmtpPassword = this.SmtpPwdBox.Password;
            List<string> receivers = new List<string>();
            // Splits on commas only; empty pieces from ",," or a trailing comma are dropped.
            foreach (string addr in this.ReceiversBox.Text.Split(',')) {
                string trimmed = addr.Trim();
                if (!string.IsNullOrEmpty(trimmed)) {
                    receivers.Add(trimmed);
                }
            }
            this._settings.EmailConfig.Receivers = receivers;
            if (this._settings.AIConfig == null) {
                this._settings.AIConfig = new SettingsModel.AIConfigSettings();
            }
            // IsChecked is a nullable bool, and comparing it with true turns null into false.
            this._settings.AIConfig.Enabled = this.AIEnableBox.IsChecked == true;
            this._settings.AIConfig.ApiUrl = this.ApiUrlBox.Text.Trim();
            this._settings.AIConfig.ApiKey = this.ApiKeyBox.Password;
            this._settings.AIConfig.Model = this.ModelBox.Text.Trim();
            int patrolInterval;
            int.TryParse(this.PatrolIntervalBox.Text.Trim(), out patrolInterval);
            // Unlike the other numeric fields, this one and the error threshold get no default:
            // blank or invalid text stores 0.
            this._settings.AIConfig.PatrolIntervalMinutes = patrolInterval;
            int errThreshold;
            int.TryParse(this.ErrorThresholdBox.Text.Trim(), out errThreshold);
            this._settings.AIConfig.ErrorThreshold = errThreshold;
            if (this._settings.DailyReport == null) {
                this._settings.DailyReport = new SettingsModel.DailyReportSettings();
            }
            this._settings.DailyReport.Enabled = this.ReportEnableBox.IsChecked == true;
            int reportInterval;
            int.TryParse(this.ReportIntervalBox.Text.Trim(), out reportInterval);
            this._settings.DailyReport.IntervalHours = reportInterval > 0 ? reportInterval : 6;
            if (this._settings.LogConfig == null) {
                this._settings.LogConfig = new SettingsModel.LogConfigSettings();
            }
            int crashLines;
            int.TryParse(this.CrashLinesBox.Text.Trim(), out crashLines);
            this._settings.LogConfig.CrashLines = crashLines > 0 ? crashLines : 30;
            int quiet;
            int.TryParse(this.AlertQuietBox.Text.Trim(), out quiet);
            this._settings.LogConfig.AlertQuietMinutes = quiet > 0 ? quiet : 5;
            int retention;
            int.TryParse(this.RetentionDaysBox.Text.Trim(), out retention);
            this._settings.LogConfig.RetentionDays = retention > 0 ? retention : 30;
            int maxSize;
            int.TryParse(this.MaxFileSizeBox.Text.Trim(), out maxSize);
            this._settings.LogConfig.MaxFileSizeMB = maxSize > 0 ? maxSize : 100;
            if (this._settings.BackupConfig == null) {
                this._settings.BackupConfig = new SettingsModel.BackupConfigSettings();
            }
            int backupInterval;
            // SelectedItem is a boxed int. Convert.ToString gives "" for null, which fails to
            // parse and falls back to 60.
            int.TryParse(Convert.ToString(this.BackupIntervalCombo.SelectedItem), out backupInterval);
            this._settings.BackupConfig.IntervalMinutes = backupInterval > 0 ? backupInterval : 60;
            int maxBackups;
            int.TryParse(this.MaxBackupBox.Text.Trim(), out maxBackups);
            this._settings.BackupConfig.MaxBackups = maxBackups > 0 ? maxBackups : 50;
            // 保存更新检查设置到 steup.json（UpdateServerService 读取的文件）
            // The update file gets the server when checking is enabled and a server is given;
            // otherwise an existing file is kept with checking turned off.
            if (this.UpdateEnableBox.IsChecked == true && !String.IsNullOrEmpty(this.UpdateServerBox.Text.Trim()))
            {
                string serverUrl = this.UpdateServerBox.Text.Trim();
                // 移除协议前缀如果有
                serverUrl = serverUrl.Replace("http://", "").Replace("https://", "").TrimEnd('/');
                // Saved into the loaded config, so the other fields of steup.json are kept.
                var updateConfig = MinecraftServerManager.Services.UpdateServerService.LoadConfigStatic();
                updateConfig.Enabled = true;
                updateConfig.UpdateServerUrl = serverUrl;
                updateConfig.UseHttps = this.HttpsRadio.IsChecked == true;
                MinecraftServerManager.Services.UpdateServerService.SaveConfigStatic(updateConfig);
            }
            else if (MinecraftServerManager.Services.UpdateServerService.ConfigExists())
            {
                // When checking is off or the server is blank, an existing file is rewritten with
                // Enabled false; if no file exists, none is created.
                var updateConfig = MinecraftServerManager.Services.UpdateServerService.LoadConfigStatic();
                updateConfig.Enabled = false;
                MinecraftServerManager.Services.UpdateServerService.SaveConfigStatic(updateConfig);
            }
            this.Saved = true;
            // ShowDialog returns the value set here, which callers can use together with Saved.
            this.DialogResult = true;
            this.Close();
        }
        
        private void SkipButton_Click(object sender, RoutedEventArgs e) {
            this.Saved = false;
            // The model is left untouched and ShowDialog returns false.
            this.DialogResult = false;
            this.Close();
        }
    }
}
