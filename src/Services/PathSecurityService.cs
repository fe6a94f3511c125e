/*
 * Resolves paths against the application directory in App.AppDirectory and checks whether they
 * stay inside it. IsPathSafe compares normalized full paths. ValidatePath adds an empty check and
 * a ".." check before calling IsPathSafe, then returns the full path. The Combine and Get helpers
 * build full paths under subfolders such as runtime and Game.
 */
using NLog;
using System;
using System.IO;
using System.Security;

namespace MinecraftServerManager.Services
{
    /// <summary>
    /// 路径安全服务 - 防止路径遍历攻击
    /// </summary>
    public static class PathSecurityService
    {
        /// <summary>
        /// 验证路径是否在允许的基础目录内
        /// </summary>
        /// <param name="path">要验证的路径</param>
        /// <returns>如果路径安全返回true</returns>
        public static bool IsPathSafe(string path)
        {
            // Null or empty input counts as outside and never reaches the file system.
            if (string.IsNullOrEmpty(path))
                return false;

            try
            {
                // 获取完整路径
                var fullPath = Path.GetFullPath(path);

                // 获取应用程序目录
                var appDirectory = Path.GetFullPath(App.AppDirectory);

                // 规范化路径用于比较
                fullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Trailing separators are trimmed on both sides so "C:\App\" and "C:\App" compare
                // equal. The match must then be exact or followed by a separator, so "C:\AppData"
                // does not count as inside "C:\App".
                appDirectory = appDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // 检查路径是否在应用程序目录内
                return fullPath.Equals(appDirectory, StringComparison.OrdinalIgnoreCase)
                    || fullPath.StartsWith(appDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that cannot be resolved, e.g. one with invalid characters, is reported as
                // outside instead of throwing.
                return false;
            }
        }

        /// <summary>
        /// 验证并获取安全的完整路径
        /// </summary>
        /// <param name="path">原始路径</param>
        /// <returns>验证后的完整路径</returns>
        /// <exception cref="ArgumentNullException">路径为空</exception>
        /// <exception cref="SecurityException">路径不安全</exception>
        public static string ValidatePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path), "路径不能为空");

            // GetFullPath runs first, so a malformed path throws its own exception before the
            // checks below.
            var fullPath = Path.GetFullPath(path);

            // 检查是否包含路径回溯操作符
            if (path.Contains(".."))
            {
                // The check looks at the raw input and matches any "..", so a name such as "a..b"
                // is refused too.
                throw new SecurityException("禁止使用路径回溯操作符");
            }

            // 检查路径是否安全
            if (!IsPathSafe(fullPath))
            {
                throw new SecurityException($"路径超出允许范围: {path}");
            }

            return fullPath;
        }

        /// <summary>
        /// 在应用程序目录内安全地组合路径
        /// </summary>
        /// <param name="paths">路径组合</param>
        /// <returns>安全的完整路径</returns>
        public static string CombineInAppDirectory(params string[] paths)
        {
            var combined = Path.Combine(paths);
            // The joined parts are resolved relative to App.AppDirectory, and GetFullPath
            // collapses any "." or ".." segments in them.
            return Path.GetFullPath(Path.Combine(App.AppDirectory, combined));
        }

        /// <summary>
        /// 安全地获取运行时路径
        /// </summary>
        /// <param name="environment">环境类型</param>
        /// <param name="version">版本号</param>
        /// <returns>安全的运行时路径</returns>
        public static string GetRuntimePath(string environment, string version)
        {
            // e.g. ("java", "17") gives the full path of runtime\java\17 under the application
            // directory.
            return CombineInAppDirectory("runtime", environment, version);
        }

        /// <summary>
        /// 安全地获取整合包路径
        /// </summary>
        /// <param name="modpackName">整合包名称</param>
        /// <returns>安全的整合包路径</returns>
        public static string GetModpackPath(string modpackName)
        {
            // Modpacks live in the Game folder under the application directory.
            return CombineInAppDirectory("Game", modpackName);
        }
    }
}
