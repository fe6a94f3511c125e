/*
 * Plain data record for one modpack, returned as JSON by the web panel's modpack list endpoint.
 */
namespace MinecraftServerManager.Services
{
    public class ModpackItem
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string JavaVersion { get; set; }
        public string JvmArgs { get; set; }
    }
}
