/*
 * Runs an HTTP management panel for a game server: an HttpListener accepts requests in a
 * background loop and hands each one to ProcessRequest on its own task. The login page and the
 * login and logout endpoints are open to anyone. The dashboard and every other path need a session
 * id, which HandleLogin issues for an allowed device id and IsAuthenticated checks against a
 * shared in-memory session table. The route handlers do no server work themselves; they call the
 * public Func/Action hooks the host assigns and send the result back as JSON. AI chat turns are
 * stored per device as JSON files, and nothing listens until Start is called, while Dispose stops
 * the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MinecraftServerManager.Models;
using Newtonsoft.Json;
using NLog;

namespace MinecraftServerManager.Services
{
    /// <summary>
    /// One instance owns one listener on one port; the hook fields below can be assigned before or
    /// after Start, because each handler reads them at request time.
    /// </summary>
    public class WebServerService : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly HttpListener _listener;
        private readonly int _port;
        private readonly List<string> _allowedDevices;
        private readonly Action<string> _logCallback;
        /// <summary>
        /// Maps a session id to its local expiry time. It is a concurrent map because requests are
        /// handled on parallel tasks, and entries stay until logout or Dispose even after they
        /// expire.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _sessions = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Cancelled only by Dispose; ListenLoop checks it before each wait for a new request.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Host-supplied hooks. Each handler null-checks its hook with ?. and falls back to an
        /// empty list, a default value or a "not configured" reply, so a panel with no hooks set
        /// still answers.
        /// </summary>
        public Func<bool> IsServerRunningFunc;
        public Func<string> GetMemoryUsageFunc;
        public Func<string> GetUptimeFunc;
        public Func<List<PlayerInfo>> GetOnlinePlayersFunc;
        public Func<string[]> GetRecentLogsFunc;
        public Action<string> SendServerCommandFunc;
        public Func<List<TimedCommandConfig>> GetTimedCommandsFunc;
        public Action<List<TimedCommandConfig>> SaveTimedCommandsFunc;
        public Func<List<BackupEntry>> GetBackupListFunc;
        public Func<Task> BackupNowFunc;
        public Func<string, string, Task<bool>> RollbackBackupFunc;
        public Func<string, Task<bool>> StartServerFunc;
        public Func<Task<bool>> StopServerFunc;
        public Func<List<WhitelistService.WhitelistPlayer>> GetWhitelistFunc;
        public Action<string> AddWhitelistFunc;
        public Action<string> RemoveWhitelistFunc;
        public Func<List<BanlistService.BanUserEntry>> GetBanlistFunc;
        public Action<string, string, string> AddBanFunc;
        public Action<string> UnbanFunc;
        public Func<List<ModManagerService.ModEntry>> GetModsFunc;
        public Action<string, bool> SetModEnabledFunc;
        public Func<List<PlayerProfile>> GetAllProfilesFunc;
        public Func<SettingsModel> GetSettingsFunc;
        public Action<SettingsModel> SaveSettingsFunc;
        public Func<List<ModpackItem>> GetModpackListFunc;
        public Func<string, string, Task<string>> AskAIFunc;
        /// <summary>
        /// Used only for the public address shown in the start-up log line; when it is null or
        /// empty, the local IP is shown instead.
        /// </summary>
        public string PublicIpOrDomain;

        /// <summary>
        /// One stored AI chat turn; HandleApiAIAsk writes Role as "user" for the question and
        /// "assistant" for the answer, with Time in local time.
        /// </summary>
        public class ChatMessage { public string Role { get; set; } public string Content { get; set; } public DateTime Time { get; set; } }

        /// <summary>
        /// Only registers the URL prefix; the listener does not bind until Start. The log callback
        /// receives the same messages as the NLog logger.
        /// </summary>
        public WebServerService(int port, List<string> allowedDevices, Action<string> logCallback = null)
        {
            _port = port;
            // A null list becomes empty, so with no allowed devices every login is refused with
            // 403.
            _allowedDevices = allowedDevices ?? new List<string>();
            _logCallback = logCallback;
            _listener = new HttpListener();
            // The "+" host accepts requests addressed to any host name on this port, so the prefix
            // does not depend on the machine's IP.
            _listener.Prefixes.Add($"http://+:{_port}/");
        }

        /// <summary>
        /// Starts the listener and launches ListenLoop without awaiting it, so this returns at
        /// once. A bind failure is caught, logged and passed to the callback, and the loop is then
        /// never started.
        /// </summary>
        public void Start()
        {
            try
            {
                _listener.Start();
                string localIP = GetLocalIPAddress();
                string publicHost = string.IsNullOrEmpty(PublicIpOrDomain) ? localIP : PublicIpOrDomain;
                string logMsg = $"[Web] 管理面板已启动，本地访问 http://{localIP}:{_port} ，公网访问 http://{publicHost}:{_port}";
                Logger.Info(logMsg);
                _logCallback?.Invoke(logMsg);

                // The loop runs on the thread pool for the life of the service and ends only
                // through the token or a listener exception.
                Task.Run(async () => await ListenLoop(_cts.Token));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Web 服务启动失败");
                _logCallback?.Invoke("[Web] 启动失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first IPv4 address of this host's DNS entry. If there is none, or the lookup
        /// throws, it returns 127.0.0.1.
        /// </summary>
        private string GetLocalIPAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
            }
            catch {}
            return "127.0.0.1";
        }

        /// <summary>
        /// An HttpListenerException ends the loop; this is what happens when Dispose stops the
        /// listener during a pending GetContextAsync. Any other error is logged and the loop waits
        /// for the next request.
        /// </summary>
        private async Task ListenLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    // Not awaited, so a slow handler never delays accepting the next request; a
                    // failure inside it stays in ProcessRequest's own catch.
                    _ = Task.Run(() => ProcessRequest(context), ct);
                }
                catch (HttpListenerException) { break; }
                catch (Exception ex) { Logger.Error(ex, "Listener error"); }
            }
        }

        /// <summary>
        /// Routes one request and always ends by closing the response, either inside a handler or
        /// via SendJson. Unknown paths return 401 without a session and 404 with one.
        /// </summary>
        private async void ProcessRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            try
            {
                // Lower-casing makes routes case-insensitive, so "/API/Status" reaches the status
                // handler; the query string is not part of AbsolutePath.
                string path = request.Url.AbsolutePath.ToLower();

                // 静态文件服务
                if (path == "/" || path == "/index.html")
                {
                    // The root path serves the login page with no session check; only fixed file
                    // names ever reach ServeStaticFile.
                    ServeStaticFile(response, "login.html");
                    return;
                }
                else if (path == "/dashboard.html")
                {
                    string sessionId;
                    // A browser without a valid cookie is sent back to the login page instead of
                    // receiving a 401.
                    if (!IsAuthenticated(request, out sessionId))
                    {
                        response.Redirect("/");
                        response.Close();
                        return;
                    }
                    ServeStaticFile(response, "dashboard.html");
                    return;
                }
                // 处理 API 路由
                if (path == "/api/login")
                {
                    HandleLogin(request, response);
                    return;
                }
                else if (path == "/api/logout")
                {
                    HandleLogout(request, response);
                    return;
                }
                else
                {
                    string sessionId;
                    // The session gate for all remaining paths; the handlers below can assume a
                    // live session.
                    if (!IsAuthenticated(request, out sessionId))
                    {
                        response.StatusCode = 401;
                        response.Close();
                        return;
                    }
                    else
                    {
                        switch (path)
                        {
                            case "/api/status": await HandleApiStatus(response); break;
                            case "/api/start": await HandleApiStart(request, response); break;
                            case "/api/stop": await HandleApiStop(response); break;
                            case "/api/command": await HandleApiCommand(request, response); break;
                            // These handlers are synchronous and finish the response before the
                            // switch continues; the awaited ones likewise close the response
                            // through SendJson.
                            case "/api/logs": HandleApiLogs(response); break;
                            case "/api/players": HandleApiPlayers(response); break;
                            case "/api/timedcommands": HandleApiTimedCommands(request, response); break;
                            case "/api/backups": HandleApiBackups(response); break;
                            case "/api/backupnow": await HandleApiBackupNow(response); break;
                            case "/api/rollback": await HandleApiRollback(request, response); break;
                            case "/api/whitelist": HandleApiWhitelist(request, response); break;
                            case "/api/banlist": HandleApiBanlist(request, response); break;
                            case "/api/mods": HandleApiMods(request, response); break;
                            case "/api/profiles": HandleApiProfiles(response); break;
                            case "/api/settings": HandleApiSettings(request, response); break;
                            case "/api/modpacks": HandleApiModpacks(response); break;
                            case "/api/ai/ask": await HandleApiAIAsk(request, response); break;
                            case "/api/ai/history": HandleApiAIHistory(request, response); break;
                            default: response.StatusCode = 404; response.Close(); break;
                        }
                    }
                }
            }
            // The response may already be sent or closed (a client gone, a request the listener
            // answered itself); then there is no status left to set.
            catch (Exception ex) { Logger.Error(ex, "Web 请求处理异常"); try { response.StatusCode = 500; response.Close(); } catch { } }
        }

        /// <summary>
        /// Checks the auth_token cookie first, then the Authorization header; a token passes only
        /// if it is in the session table and its expiry is still in the future.
        /// </summary>
        private bool IsAuthenticated(HttpListenerRequest request, out string sessionId)
        {
            sessionId = null;
            var cookie = request.Cookies["auth_token"];
            if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
            {
                var sid = cookie.Value;
                DateTime expiry;
                if (_sessions.TryGetValue(sid, out expiry) && expiry > DateTime.Now)
                {
                    sessionId = sid;
                    return true;
                }
            }
            var authHeader = request.Headers["Authorization"];
            if (!string.IsNullOrEmpty(authHeader))
            {
                // Every "Bearer " substring is removed, so a header that holds only the bare token
                // also matches.
                var token = authHeader.Replace("Bearer ", "");
                DateTime expiry;
                if (_sessions.TryGetValue(token, out expiry) && expiry > DateTime.Now)
                {
                    sessionId = token;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads a form-encoded body such as "deviceid=abc%20x&amp;x=1", which gives deviceId "abc
        /// x". The key must be exactly lower-case "deviceid", and a pair with more than one '=' is
        /// skipped.
        /// </summary>
        private void HandleLogin(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    var body = reader.ReadToEnd();
                    string deviceId = null;
                    foreach (var pair in body.Split('&'))
                    {
                        var kv = pair.Split('=');
                        if (kv.Length == 2 && kv[0] == "deviceid")
                        {
                            deviceId = Uri.UnescapeDataString(kv[1]);
                            break;
                        }
                    }

                    // The device id must match an entry in the allowed list exactly, using the
                    // list's ordinal comparison.
                    if (string.IsNullOrEmpty(deviceId) || !_allowedDevices.Contains(deviceId))
                    {
                        response.StatusCode = 403;
                        byte[] errBytes = Encoding.UTF8.GetBytes("{\"error\":\"Device not authorized\"}");
                        response.OutputStream.Write(errBytes, 0, errBytes.Length);
                        response.Close();
                        return;
                    }

                    // A 32-character hex GUID with no dashes; the table entry and the cookie both
                    // expire 12 hours after login.
                    string sessionId = Guid.NewGuid().ToString("N");
                    _sessions[sessionId] = DateTime.Now.AddHours(12);
                    response.SetCookie(new Cookie("auth_token", sessionId, "/") { HttpOnly = true, Secure = false, Expires = DateTime.Now.AddHours(12) });

                    // The token is also returned in the body so non-browser clients can send it in
                    // an Authorization header.
                    var result = "{\"token\":\"" + sessionId + "\"}";
                    byte[] resultBytes = Encoding.UTF8.GetBytes(result);
                    response.OutputStream.Write(resultBytes, 0, resultBytes.Length);
                    response.Close();
                    _logCallback?.Invoke("[Web] 设备 " + deviceId + " 登录成功");
                }
            }
            catch (Exception ex) { Logger.Error(ex, "Login error"); response.StatusCode = 500; response.Close(); }
        }

        /// <summary>
        /// Removes only the session named by the cookie; a token sent by header stays valid until
        /// it expires. The reply is always 200, even with no session.
        /// </summary>
        private void HandleLogout(HttpListenerRequest request, HttpListenerResponse response)
        {
            var cookie = request.Cookies["auth_token"];
            if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
            {
                DateTime ignored;
                _sessions.TryRemove(cookie.Value, out ignored);
            }
            // An expiry date in the past tells the browser to delete the cookie.
            response.SetCookie(new Cookie("auth_token", "", "/") { Expires = DateTime.Now.AddDays(-1) });
            response.StatusCode = 200;
            response.Close();
        }

        private async Task HandleApiStatus(HttpListenerResponse response)
        {
            // Each field falls back to a fixed default when its hook is unset, so a fresh panel
            // shows a stopped server with 0 players.
            bool running = IsServerRunningFunc?.Invoke() ?? false;
            var status = new
            {
                running = running,
                memory = GetMemoryUsageFunc?.Invoke() ?? "0 MB",
                players = GetOnlinePlayersFunc?.Invoke().Count ?? 0,
                uptime = GetUptimeFunc?.Invoke() ?? "0"
            };
            SendJson(response, status);
        }

        private async Task HandleApiStart(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Reads an optional "modpack" query parameter with a case-insensitive key;
            // "?modpack=My%20Pack" gives "My Pack". An empty or missing value is passed to the
            // hook as null.
            string query = request.Url.Query.TrimStart('?');
            string modpack = null;
            foreach (var kv in query.Split('&'))
            {
                var parts = kv.Split('=');
                if (parts.Length == 2 && parts[0].ToLower() == "modpack")
                {
                    modpack = Uri.UnescapeDataString(parts[1]);
                    break;
                }
            }
            if (StartServerFunc == null) { SendJson(response, new { success = false, message = "未配置启动功能" }); return; }
            // An exception from the start hook becomes a JSON failure carrying the exception
            // message instead of a 500.
            try { bool result = await StartServerFunc(string.IsNullOrEmpty(modpack) ? null : modpack); SendJson(response, new { success = result, message = result ? "服务器启动中..." : "启动失败" }); }
            catch (Exception ex) { SendJson(response, new { success = false, message = ex.Message }); }
        }

        private async Task HandleApiStop(HttpListenerResponse response)
        {
            if (StopServerFunc == null) { SendJson(response, new { success = false, message = "未配置停止功能" }); return; }
            // No try here, so an exception from the stop hook reaches ProcessRequest and the
            // client gets 500.
            bool result = await StopServerFunc();
            SendJson(response, new { success = result, message = result ? "服务器已停止" : "停止失败" });
        }

        /// <summary>
        /// Takes the command from the form field "cmd", parsed the same way as the login body. An
        /// empty command is refused before the hook is called.
        /// </summary>
        private async Task HandleApiCommand(HttpListenerRequest request, HttpListenerResponse response)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                var body = reader.ReadToEnd();
                string cmd = null;
                foreach (var pair in body.Split('&'))
                {
                    var kv = pair.Split('=');
                    if (kv.Length == 2 && kv[0] == "cmd")
                    {
                        cmd = Uri.UnescapeDataString(kv[1]);
                        break;
                    }
                }
                if (string.IsNullOrEmpty(cmd))
                {
                    SendJson(response, new { success = false, message = "命令为空" });
                    return;
                }
                SendServerCommandFunc?.Invoke(cmd);
                SendJson(response, new { success = true, message = "命令已发送" });
            }
        }

        /// <summary>
        /// Returns the last 200 lines of today's application log, or a one-element array with a
        /// message when the file is missing or unreadable.
        /// </summary>
        private void HandleApiLogs(HttpListenerResponse response)
        {
            try
            {
                // The file name is the local date, for example "Software-Log/2024-05-01.log" under
                // the application directory.
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Software-Log", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                if (!File.Exists(logPath)) { SendJson(response, new string[] { "暂无日志" }); return; }
                var allLines = new List<string>();
                // The share flags let the file be read while the logger still has it open for
                // writing.
                using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        allLines.Add(line);
                    }
                }
                var linesArr = allLines.Reverse<string>().Take(200).Reverse<string>().ToArray();
                SendJson(response, linesArr);
            }
            catch { SendJson(response, new string[] { "读取日志失败" }); }
        }

        private void HandleApiPlayers(HttpListenerResponse response)
        {
            var players = GetOnlinePlayersFunc?.Invoke() ?? new List<PlayerInfo>();
            SendJson(response, players);
        }

        private void HandleApiTimedCommands(HttpListenerRequest request, HttpListenerResponse response)
        {
            // GET returns the current list; POST replaces the whole list with the JSON array in
            // the body. Other methods fall through both branches.
            if (request.HttpMethod == "GET") { SendJson(response, GetTimedCommandsFunc?.Invoke() ?? new List<TimedCommandConfig>()); }
            else if (request.HttpMethod == "POST") { using (var reader = new StreamReader(request.InputStream, request.ContentEncoding)) { var list = JsonConvert.DeserializeObject<List<TimedCommandConfig>>(reader.ReadToEnd()); SaveTimedCommandsFunc?.Invoke(list); SendJson(response, new { success = true }); } }
        }

        private void HandleApiBackups(HttpListenerResponse response) { SendJson(response, GetBackupListFunc?.Invoke() ?? new List<BackupEntry>()); }

        private async Task HandleApiBackupNow(HttpListenerResponse response)
        {
            // The reply is sent only after the backup task completes, so the request stays open
            // for the whole backup.
            if (BackupNowFunc == null) { SendJson(response, new { success = false, message = "未配置备份功能" }); return; }
            try { await BackupNowFunc(); SendJson(response, new { success = true, message = "备份完成" }); }
            catch (Exception ex) { SendJson(response, new { success = false, message = ex.Message }); }
        }

        private async Task HandleApiRollback(HttpListenerRequest request, HttpListenerResponse response)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                // The body is JSON such as {"backupFile":"x.zip","modpackName":"A"}; a missing
                // modpackName deserializes as null and is passed on unchanged.
                var data = JsonConvert.DeserializeAnonymousType(reader.ReadToEnd(), new { backupFile = "", modpackName = "" });
                if (data == null || string.IsNullOrEmpty(data.backupFile)) { SendJson(response, new { success = false, message = "参数错误" }); return; }
                // With no rollback hook the result is false, so the client sees a rollback failure
                // rather than an error.
                bool result = await (RollbackBackupFunc?.Invoke(data.backupFile, data.modpackName) ?? Task.FromResult(false));
                SendJson(response, new { success = result, message = result ? "回档成功" : "回档失败" });
            }
        }

        private void HandleApiWhitelist(HttpListenerRequest request, HttpListenerResponse response)
        {
            // POST takes {"action","playerName"}; an action other than "add" or "remove" changes
            // nothing and still answers success.
            if (request.HttpMethod == "GET") { SendJson(response, GetWhitelistFunc?.Invoke() ?? new List<WhitelistService.WhitelistPlayer>()); }
            else if (request.HttpMethod == "POST") { using (var reader = new StreamReader(request.InputStream, request.ContentEncoding)) { var data = JsonConvert.DeserializeAnonymousType(reader.ReadToEnd(), new { action = "", playerName = "" }); if (data == null) { SendJson(response, new { success = false, message = "参数错误" }); return; } if (data.action == "add") { AddWhitelistFunc?.Invoke(data.playerName); } else if (data.action == "remove") { RemoveWhitelistFunc?.Invoke(data.playerName); } SendJson(response, new { success = true }); } }
        }

        private void HandleApiBanlist(HttpListenerRequest request, HttpListenerResponse response)
        {
            // POST "add" passes reason and duration as the raw strings from the body; "remove"
            // uses only playerName.
            if (request.HttpMethod == "GET") { SendJson(response, GetBanlistFunc?.Invoke() ?? new List<BanlistService.BanUserEntry>()); }
            else if (request.HttpMethod == "POST") { using (var reader = new StreamReader(request.InputStream, request.ContentEncoding)) { var data = JsonConvert.DeserializeAnonymousType(reader.ReadToEnd(), new { action = "", playerName = "", reason = "", duration = "" }); if (data == null) { SendJson(response, new { success = false, message = "参数错误" }); return; } if (data.action == "add") { AddBanFunc?.Invoke(data.playerName, data.reason, data.duration); } else if (data.action == "remove") { UnbanFunc?.Invoke(data.playerName); } SendJson(response, new { success = true }); } }
        }

        private void HandleApiMods(HttpListenerRequest request, HttpListenerResponse response)
        {
            // POST takes {"fileName","enabled"}; a missing enabled field deserializes as false, so
            // the mod is turned off.
            if (request.HttpMethod == "GET") { SendJson(response, GetModsFunc?.Invoke() ?? new List<ModManagerService.ModEntry>()); }
            else if (request.HttpMethod == "POST") { using (var reader = new StreamReader(request.InputStream, request.ContentEncoding)) { var data = JsonConvert.DeserializeAnonymousType(reader.ReadToEnd(), new { fileName = "", enabled = false }); if (data != null) SetModEnabledFunc?.Invoke(data.fileName, data.enabled); SendJson(response, new { success = true }); } }
        }

        private void HandleApiProfiles(HttpListenerResponse response) { SendJson(response, GetAllProfilesFunc?.Invoke() ?? new List<PlayerProfile>()); }

        private void HandleApiSettings(HttpListenerRequest request, HttpListenerResponse response)
        {
            // GET serializes the hook's result, which is the JSON literal null when the hook is
            // unset; POST hands the whole deserialized settings object to the save hook.
            if (request.HttpMethod == "GET") { SendJson(response, GetSettingsFunc?.Invoke()); }
            else if (request.HttpMethod == "POST") { using (var reader = new StreamReader(request.InputStream, request.ContentEncoding)) { var settings = JsonConvert.DeserializeObject<SettingsModel>(reader.ReadToEnd()); SaveSettingsFunc?.Invoke(settings); SendJson(response, new { success = true }); } }
        }

        private void HandleApiModpacks(HttpListenerResponse response) { SendJson(response, GetModpackListFunc?.Invoke() ?? new List<ModpackItem>()); }

        /// <summary>
        /// Takes JSON {"question","deviceId"}, asks the AI hook, and appends both turns to that
        /// device's history file. The file is written only after an answer arrives, so a failed
        /// call leaves the history unchanged.
        /// </summary>
        private async Task HandleApiAIAsk(HttpListenerRequest request, HttpListenerResponse response)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                var body = reader.ReadToEnd();
                var data = JsonConvert.DeserializeAnonymousType(body, new { question = "", deviceId = "" });
                if (data == null || string.IsNullOrEmpty(data.question))
                {
                    SendJson(response, new { success = false, message = "问题为空" });
                    return;
                }
                try
                {
                    // A null or empty deviceId maps to the file ".json", so requests without a
                    // device id share one history.
                    var history = LoadChatHistory(data.deviceId);
                    history.Add(new ChatMessage { Role = "user", Content = data.question, Time = DateTime.Now });

                    // When no AI hook is set, a fixed "not configured" text is used as the answer
                    // and is saved to history like a real reply.
                    string answer = await (AskAIFunc?.Invoke(data.deviceId, data.question) ?? Task.FromResult("AI 服务未配置"));
                    history.Add(new ChatMessage { Role = "assistant", Content = answer, Time = DateTime.Now });
                    SaveChatHistory(data.deviceId, history);

                    SendJson(response, new { success = true, answer });
                }
                catch (Exception ex)
                {
                    SendJson(response, new { success = false, message = ex.Message });
                }
            }
        }

        /// <summary>
        /// Reads "deviceid" from the query with a case-insensitive key; when it is absent the empty
        /// id is used, giving the shared ".json" history.
        /// </summary>
        private void HandleApiAIHistory(HttpListenerRequest request, HttpListenerResponse response)
        {
            string query = request.Url.Query.TrimStart('?');
            string deviceId = "";
            foreach (var kv in query.Split('&'))
            {
                var parts = kv.Split('=');
                if (parts.Length == 2 && parts[0].ToLower() == "deviceid")
                {
                    deviceId = Uri.UnescapeDataString(parts[1]);
                    break;
                }
            }
            var messages = LoadChatHistory(deviceId);
            SendJson(response, messages);
        }

        /// <summary>
        /// Creates the folder on each call; CreateDirectory does nothing if it already exists.
        /// </summary>
        private static string GetChatHistoryDir()
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chathistory");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Builds the history path for a device id and returns null when the resolved path lies
        /// outside the chathistory folder. Example: "../x" resolves to the parent folder, so the
        /// result is null.
        /// </summary>
        private static string GetChatHistoryFile(string deviceId)
        {
            string dir = Path.GetFullPath(GetChatHistoryDir());
            // The trailing separator keeps a sibling folder such as "chathistory2" from passing
            // the prefix test.
            string baseDir = dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;
            string file = Path.GetFullPath(Path.Combine(dir, deviceId + ".json"));
            return file.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? file : null;
        }

        /// <summary>
        /// Returns an empty list when the path is rejected, the file is missing, the JSON cannot be
        /// read, or the file holds JSON null.
        /// </summary>
        private List<ChatMessage> LoadChatHistory(string deviceId)
        {
            string file = GetChatHistoryFile(deviceId);
            if (file == null) return new List<ChatMessage>();
            try
            {
                if (File.Exists(file))
                    return JsonConvert.DeserializeObject<List<ChatMessage>>(File.ReadAllText(file, Encoding.UTF8)) ?? new List<ChatMessage>();
            }
            catch {}
            return new List<ChatMessage>();
        }

        /// <summary>
        /// Overwrites the whole file with the indented list. A rejected path or a write error is
        /// ignored, so the reply to the client is unaffected.
        /// </summary>
        private void SaveChatHistory(string deviceId, List<ChatMessage> messages)
        {
            string file = GetChatHistoryFile(deviceId);
            if (file == null) return;
            try
            {
                string json = JsonConvert.SerializeObject(messages, Formatting.Indented);
                File.WriteAllText(file, json, Encoding.UTF8);
            }
            catch {}
        }

        /// <summary>
        /// Serializes with Newtonsoft defaults and closes the response, so each request path must
        /// call this at most once and write nothing afterwards.
        /// </summary>
        private void SendJson(HttpListenerResponse response, object data)
        {
            var json = JsonConvert.SerializeObject(data);
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            response.ContentType = "application/json";
            response.OutputStream.Write(buffer, 0, buffer.Length);
            response.Close();
        }

        // 静态文件服务
        private void ServeStaticFile(HttpListenerResponse response, string fileName)
        {
            // Files are read from wwwroot/pages under the application base directory.
            string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot", "pages", fileName);

            if (!File.Exists(filePath))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }

            try
            {
                byte[] fileContent = File.ReadAllBytes(filePath);
                response.ContentType = GetMimeType(Path.GetExtension(filePath));
                response.OutputStream.Write(fileContent, 0, fileContent.Length);
                response.Close();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error serving static file: " + filePath);
                response.StatusCode = 500;
                response.Close();
            }
        }

        // 获取 MIME 类型
        private string GetMimeType(string extension)
        {
            // The extension is matched case-insensitively, so ".HTML" is served as text/html; an
            // empty or unknown extension is sent as a binary stream.
            switch (extension.ToLower())
            {
                case ".html":
                    return "text/html; charset=utf-8";
                case ".css":
                    return "text/css; charset=utf-8";
                case ".js":
                    return "application/javascript; charset=utf-8";
                case ".png":
                    return "image/png";
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".ico":
                    return "image/x-icon";
                default:
                    return "application/octet-stream";
            }
        }

        /// <summary>
        /// Cancels first so ListenLoop does not wait again. Stopping the listener then makes the
        /// pending GetContextAsync throw, which ends the loop, and clearing the table makes every
        /// issued token invalid.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            // Errors from Stop or Close are ignored, so Dispose can run even if Start failed or
            // Dispose already ran.
            try { _listener?.Stop(); } catch {}
            try { _listener?.Close(); } catch {}
            _sessions.Clear();
        }
    }

    /// <summary>
    /// One backup file as listed by the backups endpoint; Created is a preformatted string, and
    /// Newtonsoft serializes these public fields as they are.
    /// </summary>
    public class BackupEntry { public string FileName; public string Created; }
}
