/*
 * Main window for choosing a pack, editing its Java version and JVM arguments, starting and
 * stopping the server, sending console commands, and opening the mod, whitelist, ban list, backup,
 * update and package tools. It works only through App's static services, so App.StartServices must
 * have run before the window is built. Server output is queued onto the window's dispatcher and
 * appended to the console box.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MinecraftServerManager.Services;

namespace MinecraftServerManager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by App.Main after the window exists, because the update service needs it as owner.
        /// </summary>
        public UpdateServerService Updater { get; set; }

        public MainWindow()
        {
            this.InitializeComponent();
            // Both lists are filled once, so pack folders added later appear only in a new window.
            foreach (var pack in App.GetModpackNames()) this.PackCombo.Items.Add(pack);
            foreach (var java in ServerProcessService.GetAvailableJavaVersions()) this.JavaCombo.Items.Add(java);
            // Preselects App.CurrentPack; when that is null or not in the list, nothing is
            // selected.
            this.PackCombo.SelectedItem = App.CurrentPack;
            // BeginInvoke queues each append on the window's dispatcher, so the console box is
            // touched only from its own thread and the thread raising the event does not wait.
            App.Server.OnOutputReceived += line => this.Dispatcher.BeginInvoke(new Action(() => this.AppendConsole(line)));
        }

        private string SelectedPack => this.PackCombo.SelectedItem as string;

        /// <summary>
        /// Falls back to the current pack and then to an empty name, so the dialogs always receive
        /// a path.
        /// </summary>
        private string SelectedPackPath => PathSecurityService.GetModpackPath(this.SelectedPack ?? App.CurrentPack ?? "");

        private void AppendConsole(string line)
        {
            this.ConsoleBox.AppendText(line + Environment.NewLine);
            this.ConsoleBox.ScrollToEnd();
        }

        private void PackCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Nothing is selected, so there is no config to show.
            if (this.SelectedPack == null) return;
            var config = App.GetModpackConfig(this.SelectedPack);
            this.JavaCombo.SelectedItem = config.JavaVersion;
            this.JvmArgsBox.Text = config.JvmArgs;
        }

        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.SelectedPack == null) { MessageBox.Show("请先选择整合包", "提示"); return; }
            var config = App.GetModpackConfig(this.SelectedPack);
            // The edited Java version and arguments go into the pack's config before
            // App.StartServer, which saves Settings, so they persist.
            if (this.JavaCombo.SelectedItem is string java) config.JavaVersion = java;
            config.JvmArgs = this.JvmArgsBox.Text.Trim();
            try
            {
                this.AppendConsole("[管理器] 正在启动 " + this.SelectedPack + "...");
                await App.StartServer(this.SelectedPack);
                this.AppendConsole("[管理器] 服务器已启动");
            }
            catch (Exception ex) { MessageBox.Show("启动失败: " + ex.Message, "错误"); }
        }

        private async void StopButton_Click(object sender, RoutedEventArgs e)
        {
            await App.StopServer();
            this.AppendConsole("[管理器] 服务器已停止");
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            var command = this.CommandBox.Text.Trim();
            // Blank input sends nothing and leaves the box unchanged.
            if (command.Length == 0) return;
            App.Server.SendCommand(command);
            this.AppendConsole("> " + command);
            this.CommandBox.Clear();
        }

        private void CommandBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter sends exactly as the button does, including the "> " echo.
            if (e.Key == Key.Enter) this.SendButton_Click(sender, e);
        }

        private void ModButton_Click(object sender, RoutedEventArgs e)
        {
            // The restart callback discards the Task; App.RestartServer logs its own failures.
            App.Mods.OpenModManager(this.SelectedPackPath, this, App.Server.IsRunning, () => _ = App.RestartServer());
        }

        private void WhitelistButton_Click(object sender, RoutedEventArgs e)
        {
            App.Whitelist.OpenWhitelistManager(this.SelectedPackPath, this, App.Server.SendCommand);
        }

        private void BanlistButton_Click(object sender, RoutedEventArgs e)
        {
            App.Banlist.OpenBanlistManager(this.SelectedPackPath, this, App.Server.SendCommand);
        }

        private async void BackupButton_Click(object sender, RoutedEventArgs e)
        {
            this.AppendConsole("[管理器] 正在备份...");
            await App.Backup.PerformBackup();
            this.AppendConsole("[管理器] 备份完成");
        }

        private void UpdateServerButton_Click(object sender, RoutedEventArgs e)
        {
            this.Updater?.ShowConfigDialog();
        }

        private void PackageButton_Click(object sender, RoutedEventArgs e)
        {
            var config = UpdateServerService.LoadConfigStatic();
            // Without an update server URL no package is built. GeneratePackage returns null on
            // failure, and the message shows that case.
            if (string.IsNullOrEmpty(config.UpdateServerUrl)) { MessageBox.Show("请先配置更新服务器地址", "提示"); return; }
            var zipPath = UpdateServerPackageService.GeneratePackage(config.UpdateServerUrl, config.UseHttps);
            MessageBox.Show(zipPath != null ? "部署包已生成: " + zipPath : "生成部署包失败，请查看日志", "生成部署包");
        }
    }
}
