/*
 * Sends HTML alert mails over a hand-written SMTP dialogue. Initialize stores the mail settings
 * and turns sending on only when a sender address and password are present; SendAlertEmail must
 * come after it and otherwise returns false. SendAlertEmail takes a semaphore so that one send
 * runs at a time. It then opens a fresh TLS connection for each receiver through
 * SendEmailInternal, which walks through greeting, EHLO, AUTH LOGIN, MAIL FROM, RCPT TO and DATA
 * using SendSmtpCommand and ReadSmtpResponse. SendCrashAlert and SendDailyReport build or pass on
 * an HTML body and go through SendAlertEmail.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Threading.Tasks;
using MinecraftServerManager.Models;
using NLog;

namespace MinecraftServerManager.Services
{
    /// <summary>
    /// 邮件告警服务
    /// </summary>
    public class EmailAlertService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Count 1 and maximum 1: at most one SendAlertEmail call is inside its receiver loop at a
        /// time, and other callers wait asynchronously on WaitAsync rather than failing.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _sendLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Read by SendAlertEmail and SendEmailInternal on every send, so a later Initialize call
        /// changes the server, login and receivers from the next send on.
        /// </summary>
        private SettingsModel.EmailConfigSettings _config;
        /// <summary>
        /// Gate checked first by SendAlertEmail; it is true only after a config with both a sender
        /// address and a password has passed Initialize.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// 初始化邮件服务
        /// </summary>
        public bool Initialize(SettingsModel.EmailConfigSettings config)
        {
            try
            {
                _config = config;
                // Sending stays off until this config passes the checks below, also when an
                // earlier call had turned it on.
                _isInitialized = false;

                // Only sender and password are checked here; SmtpServer, SmtpPort and Receivers
                // are not looked at, so an empty receiver list shows up only when sending. A null
                // config throws on this read and lands in the catch below, which returns false.
                if (string.IsNullOrEmpty(config.SenderEmail) || string.IsNullOrEmpty(config.SmtpPassword))
                {
                    Logger.Warn("邮件配置不完整，跳过初始化");
                    return false;
                }

                // 记录SMTP配置（不记录密码）
                Logger.Info($"SMTP配置: {config.SmtpServer}:{config.SmtpPort}, SSL={config.Encryption}, 发件人={config.SenderEmail}");

                _isInitialized = true;
                Logger.Info("邮件服务初始化成功");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "邮件服务初始化失败");
                _isInitialized = false;
                return false;
            }
        }

        /// <summary>
        /// 发送告警邮件
        /// </summary>
        public async Task<bool> SendAlertEmail(string subject, string body, string? attachmentPath = null)
        {
            // Returns before the lock is taken, so a call on an uninitialized service never waits
            // behind a running send.
            if (!_isInitialized)
            {
                Logger.Warn("邮件服务未初始化");
                return false;
            }

            // A null or empty receiver list is reported as a failed send, although nothing was
            // attempted.
            if (_config.Receivers == null || _config.Receivers.Count == 0)
            {
                Logger.Warn("没有配置收件人");
                return false;
            }

            // Taken outside the try, so the finally releases only a lock that this call actually
            // holds.
            await _sendLock.WaitAsync();
            try
            {
                var sent = false;
                // 发送到每个收件人
                foreach (var receiver in _config.Receivers)
                {
                    // Each receiver fails on its own: the exception is logged, the loop moves on
                    // to the next address and sent keeps its value. With receivers A and B where
                    // only B is accepted, the result is true.
                    try
                    {
                        Logger.Info($"正在发送邮件到: {receiver}...");
                        await SendEmailInternal(receiver, subject, body, attachmentPath);
                        Logger.Info($"告警邮件已发送至: {receiver}");
                        sent = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"发送邮件到 {receiver} 失败: {ex.Message}");
                    }
                }
                // True when at least one recipient's server accepted the mail.
                return sent;
            }
            catch (Exception ex)
            {
                // Reached only by an exception outside the per-receiver try, such as one raised
                // while enumerating the receiver list.
                Logger.Error(ex, $"邮件发送失败: {ex.Message}");
                return false;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task SendEmailInternal(string toAddress, string subject, string body, string? attachmentPath)
        {
            // A new connection is opened for each receiver; the using declarations dispose the
            // SslStream and then the TcpClient when the method ends, also when it throws.
            using var tcp = new System.Net.Sockets.TcpClient();
            await tcp.ConnectAsync(_config.SmtpServer, _config.SmtpPort);
            // TLS starts at once on the raw socket with no plaintext STARTTLS step, so the
            // configured port must speak TLS from its first byte. The handshake below checks the
            // certificate against SmtpServer, allows only TLS 1.2 and skips the revocation check.
            using var ssl = new System.Net.Security.SslStream(tcp.GetStream());
                
            // 发起SSL握手
            await ssl.AuthenticateAsClientAsync(_config.SmtpServer, null, System.Security.Authentication.SslProtocols.Tls12, false);
            Logger.Info("SSL连接已建立");

            // 读取服务器响应
            var response = await ReadSmtpResponse(ssl);
            // The greeting is read before anything is sent, since the server speaks first; its
            // code is not checked.
            Logger.Info($"SMTP << {response}");

            // 发送EHLO命令
            await SendSmtpCommand(ssl, "EHLO localhost");
            // The EHLO reply is only consumed and logged; the extensions it lists are not used.
            response = await ReadSmtpResponse(ssl);
            Logger.Info($"SMTP << {response}");

            // 认证
            await SendSmtpCommand(ssl, "AUTH LOGIN");
            response = await ReadSmtpResponse(ssl);
            Logger.Info($"SMTP << {response}");

            // 发送用户名
            var userEncoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_config.SenderEmail));
            // AUTH LOGIN takes the user name and then the password, each base64-encoded on its own
            // line. Only the reply to the password is tested, for 235 below.
            await SendSmtpCommand(ssl, userEncoded);
            response = await ReadSmtpResponse(ssl);
            Logger.Info($"SMTP << {response}");

            // 发送密码
            var passEncoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_config.SmtpPassword));
            await SendSmtpCommand(ssl, passEncoded);
            response = await ReadSmtpResponse(ssl);
            Logger.Info($"SMTP << {response}");

            // 235 means the login worked. MAIL FROM, RCPT TO, DATA and the message itself are
            // checked the same way below, so a refused mail is never logged as sent.
            if (!response.StartsWith("235"))
            {
                throw new Exception($"认证失败: {response}");
            }

            // 发送邮件
            await SendSmtpCommand(ssl, $"MAIL FROM:<{_config.SenderEmail}>");
            response = await ReadSmtpResponse(ssl);
            Logger.Info($"SMTP << {response}");
            if (!response.StartsWith("250")) throw new Exception($"发件人被拒绝: {response}");

            await SendSmtpCommand(ssl, $"RCPT TO:<{toAddress}>");
            response = await ReadSmtpResponse(ssl);
            Logger.Info($"SMTP << {response}");
            // Any reply starting with 25 passes here, so both 250 and 251 are accepted.
            if (!response.StartsWith("25")) throw new Exception($"收件人被拒绝: {response}");

            await SendSmtpCommand(ssl, "DATA");
            response = await ReadSmtpResponse(ssl);
            Logger.Info($"SMTP << {response}");
            // 354 means the server now takes the message until a line that holds only a dot.
            if (!response.StartsWith("354")) throw new Exception($"DATA 被拒绝: {response}");

            // 构建邮件内容
            var messageId = $"{Guid.NewGuid():N}@minecraft-server-manager";
            // Fresh GUIDs in "N" form (32 hex digits, no dashes) make the Message-ID unique. The
            // boundary line starts with "------", which no base64 line can contain.
            var boundary = $"----=_NextPart_{Guid.NewGuid():N}";
            var senderName = "Minecraft服务器管理工具";

            var message = new System.Text.StringBuilder();
            // The display name is sent as an RFC 2047 encoded word ("=?UTF-8?B?...?="), because
            // SendSmtpCommand writes ASCII only and would turn Chinese characters into '?'.
            message.AppendLine($"From: =?UTF-8?B?{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(senderName))}?= <{_config.SenderEmail}>");
            message.AppendLine($"To: {toAddress}");
            message.AppendLine($"Subject: =?UTF-8?B?{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(subject))}?=");
            message.AppendLine($"Message-ID: <{messageId}>");
            message.AppendLine("MIME-Version: 1.0");
            message.AppendLine($"Content-Type: multipart/mixed; boundary=\"{boundary}\"");
            // RFC 5322 form with the machine's own offset, e.g. "Mon, 14 Dec 2026 12:03:00 +0800",
            // in English whatever the culture.
            var date = DateTimeOffset.Now;
            message.AppendLine("Date: " + date.ToString("ddd, dd MMM yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture)
                + date.ToString("zzz", System.Globalization.CultureInfo.InvariantCulture).Replace(":", ""));
            // This empty line ends the header block; everything after it is the multipart body.
            message.AppendLine();

            // HTML正文部分
            message.AppendLine($"--{boundary}");
            message.AppendLine("Content-Type: text/html; charset=\"utf-8\"");
            message.AppendLine("Content-Transfer-Encoding: base64");
            message.AppendLine();
            // InsertLineBreaks wraps the base64 every 76 characters. The base64 alphabet has no
            // '.', so no body line can be taken for the end-of-data dot.
            message.AppendLine(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(body), Base64FormattingOptions.InsertLineBreaks));
            message.AppendLine();

            // 附件部分
            if (!string.IsNullOrEmpty(attachmentPath) && File.Exists(attachmentPath))
            {
                // RFC 2047 like the Subject, so a name in Chinese survives the ASCII writer.
                var fileName = $"=?UTF-8?B?{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Path.GetFileName(attachmentPath)))}?=";
                // An empty path or one naming no existing file was skipped by the check above, and
                // the mail goes out with only the HTML part. The file is read whole into memory.
                var fileBytes = File.ReadAllBytes(attachmentPath);
                message.AppendLine($"--{boundary}");
                message.AppendLine($"Content-Type: application/octet-stream; name=\"{fileName}\"");
                message.AppendLine("Content-Transfer-Encoding: base64");
                message.AppendLine($"Content-Disposition: attachment; filename=\"{fileName}\"");
                message.AppendLine();
                message.AppendLine(Convert.ToBase64String(fileBytes, Base64FormattingOptions.InsertLineBreaks));
                message.AppendLine();
            }

            // The closing delimiter, with two trailing dashes, ends the multipart body.
            message.AppendLine($"--{boundary}--");
            // The lone dot, with the CRLF that SendSmtpCommand appends, makes the end-of-data
            // line. The Replace pair below first folds CRLF to LF and then widens each LF, so
            // every line ends in exactly one CRLF and never in CR CR LF.
            message.Append(".");

            // AppendLine ends lines with the platform's newline; SMTP needs CRLF everywhere.
            await SendSmtpCommand(ssl, message.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n"));
            response = await ReadSmtpResponse(ssl);
            Logger.Info($"SMTP << {response}");
            // 250 here means the server has taken the whole message; only after this does
            // SendAlertEmail count the receiver as sent.
            if (!response.StartsWith("250")) throw new Exception($"邮件被拒绝: {response}");

            // The reply to QUIT is logged but not checked; the connection closes when the method
            // returns.
            await SendSmtpCommand(ssl, "QUIT");
            response = await ReadSmtpResponse(ssl);
            Logger.Info($"SMTP << {response}");
        }

        private async Task SendSmtpCommand(System.Net.Security.SslStream ssl, string command)
        {
            // Encoding.ASCII replaces every character above 127 with '?', which is why all
            // non-ASCII text in the message is base64-encoded before it gets here. Each command
            // ends with CRLF.
            var bytes = System.Text.Encoding.ASCII.GetBytes(command + "\r\n");
            await ssl.WriteAsync(bytes, 0, bytes.Length);
        }

        private async Task<string> ReadSmtpResponse(System.Net.Security.SslStream ssl)
        {
            // Up to 4096 bytes per read; one read may hold a whole reply or only part of one, so
            // the bytes are gathered into reply until the pattern matches.
            var buffer = new byte[4096];
            var reply = new System.Text.StringBuilder();
            // A multi-line reply can come in several reads (one TLS record per line), so reading
            // goes on until its last line, "NNN" with a space or nothing after it, has ended.
            while (!System.Text.RegularExpressions.Regex.IsMatch(reply.ToString(), @"(^|\n)\d{3}( [^\n]*)?\n$"))
            {
                // Continuation lines such as "250-AUTH LOGIN" have a dash after the code and do
                // not match, so reading goes on past them.
                var bytesRead = await ssl.ReadAsync(buffer, 0, buffer.Length);
                // A read of 0 bytes (connection closed) ends the reply; an empty one does not
                // start with "235".
                if (bytesRead == 0) break;
                reply.Append(System.Text.Encoding.ASCII.GetString(buffer, 0, bytesRead));
            }
            // Trim drops the final CRLF. For a multi-line reply all lines come back, and callers
            // test only the leading code, which the first line shares with the last.
            return reply.ToString().Trim();
        }

        /// <summary>
        /// 发送崩溃告警邮件
        /// </summary>
        public async Task<bool> SendCrashAlert(string errorMessage, string crashLog, 
                                                SettingsModel.ServerStatus status,
                                                string diagnosticSource, string diagnosis)
        {
            var subject = $"Minecraft服务器崩溃告警 - {DateTime.Now:yyyy-MM-dd HH:mm:ss}";

            // In this verbatim interpolated string, the doubled braces become literal CSS braces.
            // Every caller-supplied text goes through HtmlEncode, so markup in a log line shows as
            // plain text, while the status values are inserted as they are.
            var body = $@"
            <html>
            <head>
                <style>
                    body {{ font-family: 'Microsoft YaHei', Arial, sans-serif; }}
                    .header {{ background: #F44336; color: white; padding: 20px; border-radius: 5px; }}
                    .section {{ margin: 20px 0; padding: 15px; background: #f5f5f5; border-radius: 5px; }}
                    .code {{ background: #1e1e1e; color: #d4d4d4; padding: 10px; border-radius: 5px; font-family: 'Consolas', monospace; white-space: pre-wrap; }}
                    .diagnosis {{ background: #FFF3E0; padding: 15px; border-left: 4px solid #FF9800; }}
                    .stats {{ display: inline-block; margin: 10px; padding: 10px; background: white; border-radius: 5px; }}
                </style>
            </head>
            <body>
                <div class='header'>
                    <h2>Minecraft服务器崩溃告警</h2>
                    <p>发生时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>
                </div>
                
                <div class='section'>
                    <h3>服务器状态快照</h3>
                    <span class='stats'>内存使用: {status.MemoryUsage} MB</span>
                    <span class='stats'>CPU使用率: {status.CpuUsage}%</span>
                    <span class='stats'>在线玩家: {status.OnlinePlayers}人</span>
                    <span class='stats'>运行时间: {status.Uptime}</span>
                </div>
                
                <div class='section'>
                    <h3>诊断结果 <small>(来源: {System.Net.WebUtility.HtmlEncode(diagnosticSource)})</small></h3>
                    <div class='diagnosis'>
                        {System.Net.WebUtility.HtmlEncode(diagnosis)}
                    </div>
                </div>
                
                <div class='section'>
                    <h3>错误信息</h3>
                    <p>{System.Net.WebUtility.HtmlEncode(errorMessage)}</p>
                </div>
                
                <div class='section'>
                    <h3>崩溃日志片段</h3>
                    <div class='code'>{System.Net.WebUtility.HtmlEncode(crashLog)}</div>
                </div>
                
                <div style='margin-top: 30px; padding-top: 20px; border-top: 1px solid #ddd; color: #999; font-size: 12px;'>
                    <p>此邮件由Minecraft服务器管理工具自动发送。</p>
                    <p>如需调整告警设置，请登录Web管理面板进行配置。</p>
                </div>
            </body>
            </html>";

            // No attachment is passed. The result is false when the service is not initialized,
            // has no receivers, or no receiver accepted the mail.
            return await SendAlertEmail(subject, body);
        }

        /// <summary>
        /// 发送测试邮件
        /// </summary>
        private async Task SendTestEmailAsync()
        {
            // SendAlertEmail catches its own send failures and returns false, which this method
            // does not log; this catch covers only what escapes it.
            try
            {
                Logger.Info("开始发送测试邮件...");
                var result = await SendAlertEmail("Minecraft服务器管理工具 - 邮件服务测试",
                    "<h2>邮件服务配置成功！</h2><p>您已成功配置邮件告警服务，服务器异常时将自动发送告警邮件至此邮箱。</p>");
                if (result) Logger.Info("测试邮件发送成功");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "测试邮件发送失败");
            }
        }

        /// <summary>
        /// 发送每日状态报告
        /// </summary>
        public async Task<bool> SendDailyReport(string subject, string htmlBody)
        {
            // A plain pass-through: htmlBody is sent as given, without the encoding that
            // SendCrashAlert applies.
            return await SendAlertEmail(subject, htmlBody);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // After this the semaphore is disposed, and a later SendAlertEmail that reaches
            // WaitAsync throws ObjectDisposedException.
            _sendLock?.Dispose();
        }
    }
}
