using System;
using System.IO;
using Newtonsoft.Json;

namespace MinecraftServerManager.Services
{
    /// <summary>
    /// 设备授权服务 - 管理本地保存的授权设备列表
    /// </summary>
    public static class DeviceAuthService
    {
        private static readonly string AdminUserDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adminuser");
        private static readonly string AuthFilePath = Path.Combine(AdminUserDir, "admin.json");

        /// <summary>
        /// 确保授权文件存在
        /// </summary>
        public static void EnsureFileExists()
        {
            // The file lives next to the executable rather than under the configuration directory.
            if (!Directory.Exists(AdminUserDir))
            {
                Directory.CreateDirectory(AdminUserDir);
            }
            if (!File.Exists(AuthFilePath))
            {
                var list = new System.Collections.Generic.List<string>();
                File.WriteAllText(AuthFilePath, JsonConvert.SerializeObject(list, Newtonsoft.Json.Formatting.Indented));
            }
        }

        /// <summary>
        /// 从本地文件加载授权设备列表
        /// </summary>
        public static System.Collections.Generic.List<string> LoadDeviceList()
        {
            try
            {
                EnsureFileExists();
                var json = File.ReadAllText(AuthFilePath);
                // A file containing the JSON null, or a file that cannot be read or parsed, gives
                // an empty list, so callers never receive null.
                return JsonConvert.DeserializeObject<System.Collections.Generic.List<string>>(json) ?? new System.Collections.Generic.List<string>();
            }
            catch
            {
                return new System.Collections.Generic.List<string>();
            }
        }

        /// <summary>
        /// 保存授权设备列表到本地文件
        /// </summary>
        public static void SaveDeviceList(System.Collections.Generic.List<string> devices)
        {
            EnsureFileExists();
            // A null list is written as an empty JSON array. Write errors reach the caller, so a
            // change that was not saved is not taken for saved.
            var json = JsonConvert.SerializeObject(devices ?? new System.Collections.Generic.List<string>(), Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(AuthFilePath, json);
        }
    }
}
