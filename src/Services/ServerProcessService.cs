/*
 * Launches a Minecraft server as a child Java process for a named modpack, passes its console
 * lines to subscribers, and sends it commands or stops it. StartServer resolves the launch target
 * and a Java runtime, builds the command line and environment, then starts background readers for
 * stdout and stderr. Those readers call CheckStartupStatus, which sets the flag that StartServer's
 * wait loop polls. _serverProcess is the state all members share: StopServer clears it, and that
 * also ends a start that is still waiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;

namespace MinecraftServerManager.Services
{
    public class ServerProcessService
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        
        private Process? _serverProcess;
        private string _modpackPath = null!;
        private string _javaPath = null!;
        private string _jvmArgs = null!;
        /// <summary>
        /// Written by either reader thread and polled by the wait loop in StartServer. It is reset
        /// before each launch so that a value left over from an earlier run cannot end the wait at
        /// once.
        /// </summary>
        private bool _startupComplete;
        
        public event Action<string>? OnOutputReceived;
        public event Action? OnServerStarted;
        public event Action<int>? OnServerStopped;
        
        public bool IsRunning => _serverProcess != null && !_serverProcess.HasExited;
        
        public long WorkingSet
        {
            get
            {
                // Refresh discards the counters that Process caches after the first read. Any
                // exception while reading is swallowed and reported as 0.
                if (_serverProcess != null)
                {
                    try { _serverProcess.Refresh(); return _serverProcess.WorkingSet64; }
                    catch { }
                }
                return 0;
            }
        }
        
        public long PrivateMemory
        {
            get
            {
                if (_serverProcess != null)
                {
                    try { _serverProcess.Refresh(); return _serverProcess.PrivateMemorySize64; }
                    catch { }
                }
                return 0;
            }
        }
        
        public double PrivateMemoryMB => PrivateMemory / (1024.0 * 1024.0);
        
        /// <summary>
        /// Returns the names of folders under the app's runtime\java folder that contain
        /// bin\java.exe, which is the form StartServer takes as javaVersion. A missing folder gives
        /// an empty list; an I/O error returns whatever was collected before it.
        /// </summary>
        public static List<string> GetAvailableJavaVersions()
        {
            var versions = new List<string>();
            try
            {
                var runtimeRoot = Path.Combine(App.AppDirectory, "runtime", "java");
                if (!Directory.Exists(runtimeRoot)) return versions;
                foreach (var dir in Directory.GetDirectories(runtimeRoot))
                {
                    var exe = Path.Combine(dir, "bin", "java.exe");
                    if (File.Exists(exe)) versions.Add(Path.GetFileName(dir));
                }
            }
            catch { }
            return versions;
        }
        
        public DateTime StartTime => _serverProcess?.StartTime ?? DateTime.MinValue;
        
        /// <summary>启动服务器</summary>
        public async Task StartServer(string modpackName, string javaVersion, string jvmArgs)
        {
            // A running process, a missing launch target or a missing Java throws in this block,
            // before latest.log is moved or any process starts.
            if (IsRunning) throw new InvalidOperationException("Server already running");
            _modpackPath = PathSecurityService.ValidatePath(PathSecurityService.GetModpackPath(modpackName));
            _jvmArgs = jvmArgs;
            
            // Either a jar path or a "NEOFORGE:<version>" marker; the two are told apart when the
            // arguments are built.
            var serverJar = FindServerJar(_modpackPath);
            if (serverJar == null) throw new FileNotFoundException("Server jar not found");
            
            // 直接使用用户指定的Java版本
            _javaPath = FindJavaInRuntime(javaVersion);
            // A non-empty path here may be a fallback Java rather than the requested one.
            if (string.IsNullOrEmpty(_javaPath)) throw new FileNotFoundException("Java " + javaVersion + " not found in runtime");
            
            // logs处理
            var modpackLogDir = Path.Combine(_modpackPath, "logs");
            // Renames logs\latest.log to a name built from the current time to the second. A move
            // that throws is retried up to five times, one second apart, and this blocks the
            // calling thread. If every try fails, the start goes on with the file left in place.
            if (Directory.Exists(modpackLogDir))
            {
                var latestLog = Path.Combine(modpackLogDir, "latest.log");
                if (File.Exists(latestLog))
                {
                    for (int retry = 0; retry < 5; retry++)
                    {
                        try
                        {
                            var archived = DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".log";
                            File.Move(latestLog, Path.Combine(modpackLogDir, archived));
                            Logger.Info("Archived latest.log");
                            break;
                        }
                        catch { System.Threading.Thread.Sleep(1000); }
                    }
                }
            }
            
            var logDir = Path.Combine(App.LogsDirectory, "server", modpackName);
            Directory.CreateDirectory(logDir);
            
            // NeoForge 1.20.2+ 使用 @user_jvm_args.txt + @win_args.txt
            string arguments;
            // Relative @-files are resolved against the working directory, which is the modpack
            // folder: the marker "NEOFORGE:21.1.1" yields
            // @libraries/net/neoforged/neoforge/21.1.1/win_args.txt. Both forms put the user's JVM
            // arguments first and nogui last, with log.path pointing at the per-modpack log
            // folder.
            if (serverJar.StartsWith("NEOFORGE:"))
            {
                var neoforgeVersion = serverJar.Replace("NEOFORGE:", "");
                arguments = _jvmArgs + " -Dfile.encoding=UTF-8 -Dsun.jnu.encoding=UTF-8 -Dlog.path=\"" + logDir + "\" @user_jvm_args.txt @libraries/net/neoforged/neoforge/" + neoforgeVersion + "/win_args.txt nogui";
            }
            else
            {
                arguments = _jvmArgs + " -Dfile.encoding=UTF-8 -Dsun.jnu.encoding=UTF-8 -Dlog.path=\"" + logDir + "\" -jar \"" + serverJar + "\" nogui";
            }
            
            // All three streams are redirected, which needs UseShellExecute false. Stdin carries
            // SendCommand and "stop", and the readers below consume both outputs as bytes from
            // their base streams.
            var psi = new ProcessStartInfo
            {
                FileName = _javaPath,
                Arguments = arguments,
                WorkingDirectory = _modpackPath,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            
            // 将整合包指定 JDK 的 bin 目录前置到 PATH —— 优先级最高，确保真正使用它
            foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            {
                psi.EnvironmentVariables[entry.Key.ToString()] = entry.Value.ToString();
            }
            psi.EnvironmentVariables["PATH"] = Path.GetDirectoryName(_javaPath) + ";" + Environment.GetEnvironmentVariable("PATH");
            // JAVA_HOME is the folder above bin: runtime\java\java21\bin\java.exe gives
            // runtime\java\java21.
            psi.EnvironmentVariables["JAVA_HOME"] = Path.GetDirectoryName(Path.GetDirectoryName(_javaPath));
            psi.EnvironmentVariables["JAVA_TOOL_OPTIONS"] = "-Dfile.encoding=UTF-8";
            
            _startupComplete = false;
            _serverProcess = new Process { StartInfo = psi, EnableRaisingEvents = true };
            _serverProcess.Start();
            
            // One stateful UTF-8 Decoder per stream carries an incomplete multi-byte character
            // over to the next read instead of corrupting it. Splitting on both '\r' and '\n' with
            // empty entries removed turns a CRLF ending into one line, not a line followed by a
            // blank. The loop ends when Read returns 0 at end of stream. Any exception ends the
            // thread silently, and IsBackground keeps the thread from holding the app open.
            var outputThread = new System.Threading.Thread(() =>
            {
                try
                {
                    var decoder = Encoding.UTF8.GetDecoder();
                    var buffer = new byte[4096];
                    var charBuffer = new char[4096];
                    int bytesRead;
                    while ((bytesRead = _serverProcess.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        var charsRead = decoder.GetChars(buffer, 0, bytesRead, charBuffer, 0);
                        var output = new string(charBuffer, 0, charsRead);
                        foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (!string.IsNullOrEmpty(line))
                            {
                                OnOutputReceived?.Invoke(line);
                                CheckStartupStatus(line);
                            }
                        }
                    }
                }
                catch { }
            })
            { IsBackground = true };
            outputThread.Start();
            
            // Subscribers see stderr lines with an "[Error] " prefix, but CheckStartupStatus gets
            // the bare line, so a startup marker counts from either stream.
            var errorThread = new System.Threading.Thread(() =>
            {
                try
                {
                    var decoder = Encoding.UTF8.GetDecoder();
                    var buffer = new byte[4096];
                    var charBuffer = new char[4096];
                    int bytesRead;
                    while ((bytesRead = _serverProcess.StandardError.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        var charsRead = decoder.GetChars(buffer, 0, bytesRead, charBuffer, 0);
                        var output = new string(charBuffer, 0, charsRead);
                        foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (!string.IsNullOrEmpty(line))
                            {
                                OnOutputReceived?.Invoke("[Error] " + line);
                                CheckStartupStatus(line);
                            }
                        }
                    }
                }
                catch { }
            })
            { IsBackground = true };
            errorThread.Start();
            
            // Polls every 500 ms, about 600 times over five minutes, until a marker is seen,
            // StopServer clears the field, the process exits, or time runs out. Meanwhile the
            // await hands control back to the caller.
            var timeout = TimeSpan.FromMinutes(5);
            var startTime = DateTime.Now;
            while (!_startupComplete && _serverProcess != null && (DateTime.Now - startTime) < timeout && !_serverProcess.HasExited)
            {
                await Task.Delay(500);
            }
            
            // StopServer during the wait has cleared the field: this start ends there.
            if (_serverProcess == null)
            {
                throw new OperationCanceledException("Server stopped during startup");
            }
            // Exit is checked before the flag, so a process that printed a marker and then exited
            // before the loop ended still throws here with its exit code.
            if (_serverProcess.HasExited)
            {
                throw new Exception("Server crashed during startup, exit code: " + _serverProcess.ExitCode);
            }
            
            // A server that prints none of the recognized lines is still reported as started after
            // five minutes, with only a warning logged.
            if (!_startupComplete)
            {
                Logger.Warn("Startup timeout, considering as started");
                _startupComplete = true;
            }
            
            OnServerStarted?.Invoke();
        }
        
        /// <summary>
        /// Any of these substrings anywhere in the line sets the flag, and nothing clears it during
        /// the run. For example, "[Server thread/INFO]: Done (8.5s)! For help, type "help"" matches
        /// on "Done (".
        /// </summary>
        private void CheckStartupStatus(string line)
        {
            // MC 服务端真正启动完成（Done 行或 For help 行）才认为可以收发聊天
            if (line.Contains("Done (") || 
                line.Contains("For help, type") || 
                line.Contains("Server started") || 
                line.Contains("Listening on") ||
                line.Contains("RCON running"))
            {
                _startupComplete = true;
                Logger.Info("Server startup detected: " + line);
            }
        }
        /// <summary>停止服务器</summary>
        public async Task StopServer()
        {
            if (_serverProcess == null) return;
            // A process that has already exited is only released: OnServerStopped is not raised.
            if (_serverProcess.HasExited) { _serverProcess.Dispose(); _serverProcess = null; return; }
            // Asks the server to shut down through its console. A failed write is ignored and the
            // wait still runs, so a server that does not respond is killed after 60000 ms.
            try { _serverProcess.StandardInput.WriteLine("stop"); } catch { }
            // WaitForExit blocks, so it runs on a pool thread to keep the caller free.
            try { await Task.Run(() => _serverProcess!.WaitForExit(60000)); } catch { }
            // Kill only starts the end; the wait lets ExitCode be read for OnServerStopped.
            try { if (!_serverProcess.HasExited) { _serverProcess.Kill(); _serverProcess.WaitForExit(); } } catch { }
            // An exception from a subscriber is swallowed so that disposal and clearing still
            // happen.
            try { OnServerStopped?.Invoke(_serverProcess.ExitCode); } catch { }
            try { _serverProcess.Dispose(); } catch { }
            // Clearing the field also makes a StartServer that is still waiting throw
            // OperationCanceledException.
            _serverProcess = null;
        }
        
        /// <summary>发送命令</summary>
        public void SendCommand(string cmd)
        {
            // Commands sent when no live process is held are dropped without logging.
            if (!IsRunning) return;
            // Writes UTF-8 bytes with a "\n" terminator straight to the stdin base stream and
            // flushes them, so the line leaves at once, encoded as UTF-8 whatever the writer's
            // encoding is. Failures are logged, not thrown.
            try { var bytes = Encoding.UTF8.GetBytes(cmd + "\n"); _serverProcess!.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); _serverProcess!.StandardInput.BaseStream.Flush(); }
            catch (Exception ex) { Logger.Error(ex, "SendCommand failed"); }
        }
        
        /// <summary>
        /// Prefers runtime\java\&lt;javaVersion&gt;\bin\java.exe. Otherwise it searches the runtime
        /// tree for bin\java.exe paths outside any jre folder, sorts them, and takes the first path
        /// containing javaVersion, or else the last one with a warning. A request for "17" with
        /// only jdk-17 and jdk-21 folders picks ...\jdk-17\bin\java.exe. If the filter leaves
        /// nothing, any java.exe found is used; a missing runtime folder or an I/O error gives
        /// null.
        /// </summary>
        private string? FindJavaInRuntime(string javaVersion)
        {
            try
            {
                var requestedJava = Path.Combine(Path.Combine(App.AppDirectory, "runtime", "java", javaVersion), "bin", "java.exe");
                if (File.Exists(requestedJava))
                {
                    Logger.Info("Found Java: " + requestedJava);
                    return requestedJava;
                }
                
                var runtimeRoot = Path.Combine(App.AppDirectory, "runtime", "java");
                if (!Directory.Exists(runtimeRoot)) return null;
                
                var javas = Directory.GetFiles(runtimeRoot, "java.exe", SearchOption.AllDirectories)
                    .Where(f => f.Contains("\\bin\\java.exe") && !f.Contains("\\jre\\"))
                    .OrderBy(f => f).ToList();
                if (javas.Count > 0)
                {
                    var exactMatch = javas.FirstOrDefault(f => f.Contains(javaVersion));
                    if (exactMatch != null) return exactMatch;
                    var latest = javas.Last();
                    Logger.Warn("Java " + javaVersion + " not found, using: " + latest);
                    return latest;
                }
                return Directory.GetFiles(runtimeRoot, "java.exe", SearchOption.AllDirectories).FirstOrDefault();
            }
            catch { return null; }
        }
        
        /// <summary>
        /// Reads the "version" value of fabric-installer.json, otherwise the "name" value of
        /// version.json, otherwise the jar name. The first of these that matches is mapped through
        /// GetJavaVersionForMC. Any exception gives "java21".
        /// </summary>
        private string DetectRequiredJava(string modpackPath, string serverJar)
        {
            try
            {
                var jarName = serverJar.ToLower();
                // Forge/Fabric: 检查 json 文件确定 MC 版本
                var fabricJson = Path.Combine(modpackPath, "fabric-installer.json");
                var forgeJson = Path.Combine(modpackPath, "version.json");
                if (File.Exists(fabricJson))
                {
                    var content = File.ReadAllText(fabricJson);
                    var match = System.Text.RegularExpressions.Regex.Match(content, @"""version""\s*:\s*""([^""]+)""");
                    if (match.Success) return GetJavaVersionForMC(match.Groups[1].Value);
                }
                if (File.Exists(forgeJson))
                {
                    var content = File.ReadAllText(forgeJson);
                    var match = System.Text.RegularExpressions.Regex.Match(content, @"""name""\s*:\s*""([^""]+)""");
                    if (match.Success) return GetJavaVersionForMC(match.Groups[1].Value);
                }
                // 从 jar 名猜测
                return GetJavaVersionForMC(jarName);
            }
            catch { return "java21"; } // 默认返回 Java 21
        }
        
        /// <summary>
        /// Takes the first "1.&lt;number&gt;" in the text: 21 or higher gives java21, 17 to 20
        /// gives java17, and anything lower gives java8. So "1.20.1" gives java17 and "1.16.5"
        /// gives java8. Text without that pattern, such as "server.jar", gives java21.
        /// </summary>
        private string GetJavaVersionForMC(string version)
        {
            // 1.21.x -> Java 21+
            var versionMatch = System.Text.RegularExpressions.Regex.Match(version, @"1\.(\d+)");
            if (versionMatch.Success)
            {
                int minor = int.Parse(versionMatch.Groups[1].Value);
                if (minor >= 21) return "java21";
                if (minor >= 17) return "java17";
                return "java8";
            }
            // 默认逻辑
            if (version.Contains("1.21") || version.Contains("1.22")) return "java21";
            if (version.Contains("1.18") || version.Contains("1.19") || version.Contains("1.20")) return "java17";
            return "java21";
        }
        
        /// <summary>
        /// Returns a "NEOFORGE:&lt;version&gt;" marker when the first folder listed under
        /// libraries\net\neoforged\neoforge holds win_args.txt. Otherwise it returns the first
        /// existing name from the fixed list, in list order, then the first *.jar at the top of the
        /// modpack folder, or null. Folder and file order is whatever the file system returns.
        /// </summary>
        private string? FindServerJar(string modpackPath)
        {
            // 1. 优先检查 NeoForge (1.20.2+ 使用 win_args.txt)
            var neoforgeLibPath = Path.Combine(modpackPath, "libraries", "net", "neoforged", "neoforge");
            if (Directory.Exists(neoforgeLibPath))
            {
                var versions = Directory.GetDirectories(neoforgeLibPath);
                if (versions.Length > 0)
                {
                    var latestVersion = Path.GetFileName(versions[0]);
                    var winArgsPath = Path.Combine(neoforgeLibPath, latestVersion, "win_args.txt");
                    if (File.Exists(winArgsPath))
                    {
                        return "NEOFORGE:" + latestVersion;
                    }
                }
            }
            
            // 2. 检查常见的服务端 jar 文件名
            foreach (var jarName in new[] { "fabric-server-launch.jar", "forge-server.jar", "server.jar", "paper.jar", "spigot.jar" })
            {
                var jarPath = Path.Combine(modpackPath, jarName);
                if (File.Exists(jarPath)) return jarPath;
            }
            
            // 3. 使用目录中的任意 jar 文件
            var jars = Directory.GetFiles(modpackPath, "*.jar");
            if (jars.Length == 0) return null;
            return jars[0];
        }
    }
}
