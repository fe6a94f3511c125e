/*
 * Asks a fixed version service whether a newer release exists than this assembly's version. The
 * answer is true only for response code 0 with data and a strictly greater version; any network,
 * parse or version error gives false.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MinecraftServerManager.Services
{
    public class UpdateService : IDisposable
    {
        private readonly HttpClient _httpClient;
        public string CurrentVersion { get; private set; } = "1.0.0";
        public UpdateService()
        {
            // This sets TLS 1.2 for the whole process, not just this client.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "MinecraftServerManager/1.0");
            try { var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version; CurrentVersion = v.ToString(); }
            catch { }
        }
        public async Task<bool> CheckForUpdates()
        {
            try
            {
                var response = await _httpClient.GetStringAsync($"https://api.version-service.example/version/latest?current={CurrentVersion}");
                var result = JsonConvert.DeserializeObject<UpdateResponse>(response);
                return result != null && result.Code == 0 && result.Data != null && new Version(result.Data.LatestVersion) > new Version(CurrentVersion);
            }
            catch { return false; }
        }
        public void Dispose() { _httpClient?.Dispose(); }
        public class UpdateResponse { public int Code { get; set; } public UpdateData Data { get; set; } }
        public class UpdateData { public string LatestVersion { get; set; } }
    }
}
