/*
 * Builds a deployable bundle for a self-hosted update server. GeneratePackage creates a scratch
 * folder under the temp path and has four writers fill it: an nginx site config, two PHP
 * endpoints, a bash install script and a README. It then zips the folder and deletes the folder.
 * The writers share only the folder root, the domain and the HTTPS flag, but their contents must
 * agree on one layout: deploy.sh copies api, updates and nginx/update.conf into
 * /var/www/update-server and sites-available, and the nginx and PHP paths assume that layout.
 */
using System;
using System.IO;
using System.Text;

namespace MinecraftServerManager.Services
{
    /// <summary>
    /// 生成更新服务器部署包
    /// 包括 Nginx 配置、API 脚本、更新目录结构等
    /// </summary>
    public static class UpdateServerPackageService
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 生成完整的更新服务器部署包
        /// </summary>
        /// <param name="updateServerUrl">更新服务器域名（如 example.com）</param>
        /// <param name="useHttps">是否使用 HTTPS</param>
        /// <returns>生成的部署包路径，失败返回 null</returns>
        public static string GeneratePackage(string updateServerUrl, bool useHttps)
        {
            // Both paths are fixed names in the shared temp folder, so each call reuses and
            // replaces whatever the previous call left there.
            string baseDir = Path.Combine(Path.GetTempPath(), "update-server-package");
            // The zip lives outside the scratch folder, so the finally block, which deletes only
            // that folder, leaves the archive in place for the caller.
            string zipPath = Path.Combine(Path.GetTempPath(), "update-server.zip");

            try
            {
                // 清理旧文件
                if (Directory.Exists(baseDir))
                    Directory.Delete(baseDir, recursive: true);
                // ZipFile.CreateFromDirectory throws an IOException when the destination file
                // already exists, so a zip from an earlier run has to be removed first.
                if (File.Exists(zipPath))
                    File.Delete(zipPath);

                // 创建目录结构
                Directory.CreateDirectory(baseDir);
                // updates is left empty and goes into the archive as an empty directory entry, so
                // the bundle already has the folder that deploy.sh copies from and that the README
                // tells the user to fill per version.
                Directory.CreateDirectory(Path.Combine(baseDir, "updates"));
                // GenerateApiFile creates api again; CreateDirectory does nothing for an existing
                // folder, so the repeat is harmless.
                Directory.CreateDirectory(Path.Combine(baseDir, "api"));

                // 生成文件
                GenerateNginxConfig(baseDir, updateServerUrl, useHttps);
                // The writers do not depend on each other's output, but all of them must finish
                // before zipping, because the archive is a snapshot of the folder at that moment.
                GenerateApiFile(baseDir, updateServerUrl);
                GenerateDeployScript(baseDir, updateServerUrl, useHttps);
                GenerateReadme(baseDir, updateServerUrl, useHttps);

                // 打包
                System.IO.Compression.ZipFile.CreateFromDirectory(baseDir, zipPath,
                    System.IO.Compression.CompressionLevel.Optimal, false);

                Logger.Info($"更新服务器部署包已生成: {zipPath}");
                // The returned path is the fixed temp location, valid until the next call deletes
                // and rebuilds it.
                return zipPath;
            }
            catch (Exception ex)
            {
                // Any failure in cleanup, writing or zipping ends here. It is logged and reported
                // to the caller as null, so callers test for null instead of catching.
                Logger.Error(ex, "生成更新服务器部署包失败");
                return null;
            }
            finally
            {
                // 清理临时目录
                try
                {
                    // This runs on success and failure alike. The empty catch keeps a cleanup
                    // error, such as a locked file, from replacing the return value.
                    if (Directory.Exists(baseDir))
                        Directory.Delete(baseDir, recursive: true);
                }
                catch { }
            }
        }

        #region 生成文件

        /// <summary>
        /// 生成 Nginx 配置文件
        /// </summary>
        private static void GenerateNginxConfig(string baseDir, string domain, bool useHttps)
        {
            var nginxDir = Path.Combine(baseDir, "nginx");
            Directory.CreateDirectory(nginxDir);

            var config = new StringBuilder();
            config.AppendLine("# Minecraft Server Manager - Update Server Nginx Configuration");
            config.AppendLine($"# Domain: {domain}");
            config.AppendLine();

            // With HTTPS the config holds two server blocks: a port-80 block that only redirects,
            // and a port-443 block that carries the site. Without HTTPS the port-80 block carries
            // the site itself. Apart from listen and the SSL lines, the site directives are the
            // same text in both branches, so a change to one branch usually needs the same change
            // in the other.
            if (useHttps)
            {
                config.AppendLine("server {");
                config.AppendLine("    listen 80;");
                config.AppendLine($"    server_name {domain};");
                config.AppendLine("    return 301 https://$server_name$request_uri;");
                config.AppendLine("}");
                config.AppendLine();
                config.AppendLine("server {");
                config.AppendLine("    listen 443 ssl http2;");
                config.AppendLine($"    server_name {domain};");
                config.AppendLine();
                config.AppendLine("    # SSL 证书路径（请替换为实际路径）");
                // Nothing in this bundle places files at these fixed paths. nginx -t in deploy.sh
                // rejects the config until certificates exist there or certbot edits the block.
                config.AppendLine("    ssl_certificate /etc/nginx/ssl/fullchain.pem;");
                config.AppendLine("    ssl_certificate_key /etc/nginx/ssl/privkey.pem;");
                config.AppendLine("    ssl_protocols TLSv1.2 TLSv1.3;");
                config.AppendLine("    ssl_ciphers HIGH:!aNULL:!MD5;");
                config.AppendLine();
                config.AppendLine("    root /var/www/update-server;");
                config.AppendLine("    index index.html;");
                // last makes nginx restart location matching with the new URI, so the
                // extensionless check address is handled by the /api/ block below as check.php;
                // the $ anchor keeps check.php itself from matching again.
                config.AppendLine("    rewrite ^/api/update/check$ /api/update/check.php last;");
                // Maps the bare /api/ address onto index.php, the status endpoint, before the
                // request reaches the PHP location.
                config.AppendLine("    rewrite ^/api/$ /api/index.php last;");
                config.AppendLine();
                config.AppendLine("    # 允许下载更新文件");
                config.AppendLine("    location /updates/ {");
                config.AppendLine("        alias /var/www/update-server/updates/;");
                config.AppendLine("        autoindex on;");
                config.AppendLine("        add_header Cache-Control \"public, max-age=3600\";");
                config.AppendLine("    }");
                config.AppendLine();
                config.AppendLine("    # API 接口");
                config.AppendLine("    location /api/ {");
                config.AppendLine("        alias /var/www/update-server/api/;");
                config.AppendLine("        fastcgi_pass unix:/var/run/php/php8.1-fpm.sock;");
                // With alias, $request_filename maps the rewritten URI into the api folder:
                // /api/update/check.php becomes /var/www/update-server/api/update/check.php, the
                // script PHP-FPM is told to run.
                config.AppendLine("        fastcgi_param SCRIPT_FILENAME $request_filename;");
                config.AppendLine("        include fastcgi_params;");
                config.AppendLine("    }");
                config.AppendLine();
                config.AppendLine("    # 日志");
                config.AppendLine("    access_log /var/log/nginx/update-server-access.log;");
                config.AppendLine("    error_log /var/log/nginx/update-server-error.log;");
                config.AppendLine("}");
            }
            else
            {
                config.AppendLine("server {");
                config.AppendLine("    listen 80;");
                config.AppendLine($"    server_name {domain};");
                config.AppendLine();
                config.AppendLine("    root /var/www/update-server;");
                config.AppendLine("    index index.html;");
                config.AppendLine("    rewrite ^/api/update/check$ /api/update/check.php last;");
                config.AppendLine("    rewrite ^/api/$ /api/index.php last;");
                config.AppendLine();
                config.AppendLine("    # 允许下载更新文件");
                config.AppendLine("    location /updates/ {");
                config.AppendLine("        alias /var/www/update-server/updates/;");
                config.AppendLine("        autoindex on;");
                config.AppendLine("        add_header Cache-Control \"public, max-age=3600\";");
                config.AppendLine("    }");
                config.AppendLine();
                config.AppendLine("    # API 接口");
                config.AppendLine("    location /api/ {");
                config.AppendLine("        alias /var/www/update-server/api/;");
                config.AppendLine("        fastcgi_pass unix:/var/run/php/php8.1-fpm.sock;");
                config.AppendLine("        fastcgi_param SCRIPT_FILENAME $request_filename;");
                config.AppendLine("        include fastcgi_params;");
                config.AppendLine("    }");
                config.AppendLine();
                config.AppendLine("    # 日志");
                config.AppendLine("    access_log /var/log/nginx/update-server-access.log;");
                config.AppendLine("    error_log /var/log/nginx/update-server-error.log;");
                config.AppendLine("}");
            }

            // This file is copied verbatim into sites-available by the deploy script, so its paths
            // must match the folders the script creates.
            // Written without a byte-order mark, which nginx would read as part of the first line.
            File.WriteAllText(Path.Combine(nginxDir, "update.conf"), config.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// 生成更新检查 PHP API
        /// </summary>
        private static void GenerateApiFile(string baseDir, string domain)
        {
            // check.php goes in api/update so that its URL path equals the rewrite target in the
            // nginx config and updates/ sits two folders above it.
            var apiDir = Path.Combine(baseDir, "api");
            Directory.CreateDirectory(apiDir);
            var updateDir = Path.Combine(apiDir, "update");
            Directory.CreateDirectory(updateDir);

            var php = new StringBuilder();
            php.AppendLine("<?php");
            php.AppendLine("/**");
            php.AppendLine(" * Minecraft Server Manager - 更新检查 API");
            php.AppendLine(" * 请求: GET /api/update/check?current=1.0.0");
            php.AppendLine(" */");
            php.AppendLine();
            php.AppendLine("header('Content-Type: application/json; charset=utf-8');");
            php.AppendLine("header('Access-Control-Allow-Origin: *');");
            php.AppendLine();
            php.AppendLine("// 获取当前版本");
            // A missing current parameter becomes 0.0.0, so any published version is reported as
            // newer.
            php.AppendLine("$currentVersion = isset($_GET['current']) ? $_GET['current'] : '0.0.0';");
            php.AppendLine();
            php.AppendLine("// 更新包目录");
            // On the server __DIR__ is /var/www/update-server/api/update, so ../../updates/
            // reaches the folder deploy.sh fills.
            php.AppendLine("$updatesDir = __DIR__ . '/../../updates/';");
            php.AppendLine();
            php.AppendLine("// 扫描所有版本目录");
            php.AppendLine("$versions = [];");
            php.AppendLine("if (is_dir($updatesDir)) {");
            php.AppendLine("    $dirs = scandir($updatesDir);");
            php.AppendLine("    foreach ($dirs as $dir) {");
            php.AppendLine("        if ($dir === '.' || $dir === '..') continue;");
            php.AppendLine("        if (is_dir($updatesDir . $dir)) {");
            // Each subfolder of updates counts as one version named after the folder. A folder
            // with no .zip is skipped, and when a folder holds several zips only the first one
            // glob returns, in sorted name order, is offered.
            php.AppendLine("            $files = glob($updatesDir . $dir . '/*.zip');");
            php.AppendLine("            if (!empty($files)) {");
            php.AppendLine("                $fileInfo = stat($files[0]);");
            php.AppendLine("                $versions[] = [");
            php.AppendLine("                    'version' => $dir,");
            php.AppendLine("                    'file' => basename($files[0]),");
            php.AppendLine("                    'size' => filesize($files[0]),");
            php.AppendLine("                    'modified' => date('Y-m-d H:i:s', filemtime($files[0]))");
            php.AppendLine("                ];");
            php.AppendLine("            }");
            php.AppendLine("        }");
            php.AppendLine("    }");
            php.AppendLine("}");
            php.AppendLine();
            php.AppendLine("// 按版本号排序");
            // Comparing b to a sorts newest first with version_compare. For example, folders
            // 1.0.2, 1.1.0 and 1.0.10 order as 1.1.0, 1.0.10, 1.0.2, which plain string sorting
            // would not give.
            php.AppendLine("usort($versions, function($a, $b) {");
            php.AppendLine("    return version_compare($b['version'], $a['version']);");
            php.AppendLine("});");
            php.AppendLine();
            php.AppendLine("// 查找最新版本");
            // With no usable version folder the reply holds only an error key and no version
            // field.
            php.AppendLine("if (empty($versions)) {");
            php.AppendLine("    echo json_encode(['error' => 'No updates available']);");
            php.AppendLine("    exit;");
            php.AppendLine("}");
            php.AppendLine();
            php.AppendLine("$latest = $versions[0];");
            php.AppendLine();
            php.AppendLine("// 比较版本");
            // With current=1.0.0 and latest 1.1.0, version_compare('1.1.0','1.0.0','<=') is false,
            // so the download reply follows. With current=1.1.0 or higher, the up-to-date reply
            // echoes the client's own version under a lowercase key.
            php.AppendLine("if (version_compare($latest['version'], $currentVersion, '<=')) {");
            php.AppendLine("    echo json_encode(['version' => $currentVersion, 'message' => 'Already up to date']);");
            php.AppendLine("    exit;");
            php.AppendLine("}");
            php.AppendLine();
            php.AppendLine("// 计算完整下载地址");
            // Scheme and host come from the incoming request rather than being fixed when the file
            // is generated, so the link uses whatever address the client called.
            php.AppendLine("$protocol = isset($_SERVER['HTTPS']) && $_SERVER['HTTPS'] === 'on' ? 'https' : 'http';");
            php.AppendLine("$host = $_SERVER['HTTP_HOST'];");
            php.AppendLine("$downloadUrl = $protocol . '://' . $host . '/updates/' . $latest['version'] . '/' . $latest['file'];");
            php.AppendLine();
            php.AppendLine("// 返回最新版本信息");
            // Only this success reply uses PascalCase keys. FileSize is the byte count from
            // filesize, and ReleaseDate is the zip's modification time formatted in PHP's default
            // time zone.
            php.AppendLine("echo json_encode([");
            php.AppendLine("    'Version' => $latest['version'],");
            php.AppendLine("    'DownloadUrl' => $downloadUrl,");
            php.AppendLine("    'FileName' => $latest['file'],");
            php.AppendLine("    'FileSize' => $latest['size'],");
            php.AppendLine("    'ReleaseDate' => $latest['modified'],");
            php.AppendLine("    'ReleaseNotes' => '更新版本 ' . $latest['version'],");
            php.AppendLine("    'Sha256' => ''");
            php.AppendLine("]);");

            // The file is named check.php, while the README points clients at /api/update/check
            // with no extension; the nginx config rewrites that address onto this file. Without a
            // byte-order mark, which PHP would send in front of the JSON.
            File.WriteAllText(Path.Combine(updateDir, "check.php"), php.ToString(), new UTF8Encoding(false));

            // 同时生成首页 index.php
            var indexPhp = "<?php\n" +
                "// Update Server API\n" +
                "header('Content-Type: application/json');\n" +
                "echo json_encode(['status' => 'ok', 'service' => 'MinecraftServerManager Update Server']);\n";
            // The nginx rewrite sends the bare /api/ address here, and deploy.sh prints /api/ as
            // the access address. The endpoint only reports that the service is up.
            File.WriteAllText(Path.Combine(apiDir, "index.php"), indexPhp, new UTF8Encoding(false));
        }

        /// <summary>
        /// 生成部署脚本
        /// </summary>
        private static void GenerateDeployScript(string baseDir, string domain, bool useHttps)
        {
            // AppendLine ends each line with Environment.NewLine, which is CRLF on Windows. The
            // text becomes LF only when it is written, so the shebang and commands carry no stray
            // carriage return.
            var sh = new StringBuilder();
            sh.AppendLine("#!/bin/bash");
            sh.AppendLine("# ============================================");
            sh.AppendLine("# Minecraft Server Manager - 更新服务器部署脚本");
            sh.AppendLine($"# 域名: {domain}");
            sh.AppendLine($"# 协议: {(useHttps ? "HTTPS" : "HTTP")}");
            sh.AppendLine("# ============================================");
            sh.AppendLine();
            // set -e stops the script at the first failing command, which is why the updates copy
            // below ends in || true.
            sh.AppendLine("set -e");
            sh.AppendLine();
            sh.AppendLine("echo \"正在安装更新服务器...\"");
            sh.AppendLine();
            sh.AppendLine("# 1. 更新系统");
            sh.AppendLine("apt-get update -y");
            sh.AppendLine();
            sh.AppendLine("# 2. 安装 Nginx 和 PHP");
            sh.AppendLine("apt-get install -y nginx php-fpm php-json");
            sh.AppendLine();
            sh.AppendLine("# 3. 创建网站目录");
            sh.AppendLine("mkdir -p /var/www/update-server");
            sh.AppendLine("mkdir -p /var/www/update-server/updates");
            sh.AppendLine("mkdir -p /var/www/update-server/api");
            sh.AppendLine();
            sh.AppendLine("# 4. 复制文件");
            sh.AppendLine("cp -r ./updates/* /var/www/update-server/updates/ 2>/dev/null || true");
            sh.AppendLine("cp -r ./api/* /var/www/update-server/api/");
            sh.AppendLine();
            sh.AppendLine("# 5. 设置权限");
            // www-data ownership lets the nginx and PHP-FPM workers read the site, and 755 keeps
            // folders traversable and files readable.
            sh.AppendLine("chown -R www-data:www-data /var/www/update-server");
            sh.AppendLine("chmod -R 755 /var/www/update-server");
            sh.AppendLine();
            sh.AppendLine("# 6. 配置 Nginx");
            sh.AppendLine("cp ./nginx/update.conf /etc/nginx/sites-available/update-server");
            // -f replaces an existing link, so running the script a second time does not fail at
            // this step.
            sh.AppendLine("ln -sf /etc/nginx/sites-available/update-server /etc/nginx/sites-enabled/");
            sh.AppendLine();
            sh.AppendLine("# 7. 重启 Nginx");
            // nginx -t checks the config first, so a reload only happens when the config parses.
            sh.AppendLine("nginx -t && systemctl reload nginx");
            sh.AppendLine();
            // The certbot lines are written as shell comments, so they never run. They only show
            // the command for the chosen domain.
            if (useHttps)
            {
                sh.AppendLine("# 8. 安装 Certbot（可选，自动申请 SSL 证书）");
                sh.AppendLine("# apt-get install -y certbot python3-certbot-nginx");
                sh.AppendLine($"# certbot --nginx -d {domain}");
            }
            sh.AppendLine();
            sh.AppendLine("echo \"==========================================\"");
            sh.AppendLine("echo \"更新服务器部署完成！\"");
            // The printed address is the /api/ status endpoint that index.php answers.
            sh.AppendLine($"echo \"访问地址: {(useHttps ? "https" : "http")}://{domain}/api/\"");
            sh.AppendLine("echo \"==========================================\"");

            // Linux 脚本需使用 LF 换行且不带 BOM
            File.WriteAllText(Path.Combine(baseDir, "deploy.sh"), sh.ToString().Replace("\r\n", "\n"), new UTF8Encoding(false));
        }

        /// <summary>
        /// 生成部署说明 README
        /// </summary>
        private static void GenerateReadme(string baseDir, string domain, bool useHttps)
        {
            var sb = new StringBuilder();
            string protocol = useHttps ? "https" : "http";

            sb.AppendLine("# Minecraft Server Manager - 在线更新服务器");
            sb.AppendLine();
            sb.AppendLine("## 服务器信息");
            sb.AppendLine($"- 域名/IP: {domain}");
            sb.AppendLine($"- 协议: {(useHttps ? "HTTPS" : "HTTP")}");
            sb.AppendLine($"- 更新检查地址: {protocol}://{domain}/api/update/check");
            sb.AppendLine();
            sb.AppendLine("## 部署方法");
            sb.AppendLine();
            sb.AppendLine("### 1. 上传到服务器");
            sb.AppendLine("```bash");
            sb.AppendLine("scp -r update-server/ root@your-server:/root/");
            sb.AppendLine("```");
            sb.AppendLine();
            sb.AppendLine("### 2. 执行部署脚本");
            sb.AppendLine("```bash");
            sb.AppendLine("cd /root/update-server");
            sb.AppendLine("chmod +x deploy.sh");
            sb.AppendLine("sudo ./deploy.sh");
            sb.AppendLine("```");
            sb.AppendLine();
            sb.AppendLine("### 3. 手动部署（如果脚本失败）");
            sb.AppendLine("```bash");
            sb.AppendLine("# 安装依赖");
            sb.AppendLine("apt-get install -y nginx php-fpm");
            sb.AppendLine();
            sb.AppendLine("# 创建目录");
            sb.AppendLine("mkdir -p /var/www/update-server/updates");
            sb.AppendLine("mkdir -p /var/www/update-server/api");
            sb.AppendLine();
            sb.AppendLine("# 复制文件");
            sb.AppendLine("cp api/* /var/www/update-server/api/ -r");
            sb.AppendLine();
            sb.AppendLine("# 配置 Nginx");
            sb.AppendLine("cp nginx/update.conf /etc/nginx/sites-available/update-server");
            sb.AppendLine("ln -s /etc/nginx/sites-available/update-server /etc/nginx/sites-enabled/");
            sb.AppendLine("nginx -t && systemctl reload nginx");
            sb.AppendLine("```");
            sb.AppendLine();
            sb.AppendLine("## 上传更新包");
            sb.AppendLine();
            sb.AppendLine("将更新包按版本号放到对应目录：");
            sb.AppendLine("```");
            // The tree shows the layout check.php reads: one folder per version with the zip
            // inside. The folder name, not the zip name, becomes the reported version.
            sb.AppendLine("updates/");
            sb.AppendLine("├── 1.0.1/");
            sb.AppendLine("│   └── MinecraftServerManager_1.0.1.zip");
            sb.AppendLine("├── 1.0.2/");
            sb.AppendLine("│   └── MinecraftServerManager_1.0.2.zip");
            sb.AppendLine("└── 1.1.0/");
            sb.AppendLine("    └── MinecraftServerManager_1.1.0.zip");
            sb.AppendLine("```");
            sb.AppendLine();
            sb.AppendLine("## 测试 API");
            sb.AppendLine();
            sb.AppendLine("```bash");
            // The sample request sends current=1.0.0, so once any newer version folder is uploaded
            // it returns the download reply.
            sb.AppendLine($"curl \"{protocol}://{domain}/api/update/check?current=1.0.0\"");
            sb.AppendLine("```");

            // Encoding.UTF8 writes a byte-order mark at the start of README.md. The other
            // generated files are written without one because nginx, PHP and bash read them.
            File.WriteAllText(Path.Combine(baseDir, "README.md"), sb.ToString(), Encoding.UTF8);
        }

        #endregion
    }
}
