using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MinecraftServerManager.Services;
using Xunit;

namespace MinecraftServerManager.Tests
{
    /// <summary>Files the program builds: the update-server package.</summary>
    public class UtilityTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UpdatePackage_NoByteOrderMarks_CheckAddressMappedInServingBlock(bool useHttps)
        {
            var zipPath = UpdateServerPackageService.GeneratePackage("updates.example.com", useHttps);
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // Byte for byte: Encoding.GetString keeps a byte-order mark as U+FEFF.
                string Read(string name)
                {
                    using (var stream = zip.Entries.Single(e => e.FullName.Replace('\\', '/') == name).Open())
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        return Encoding.UTF8.GetString(memory.ToArray());
                    }
                }

                var config = Read("nginx/update.conf");
                Assert.StartsWith("# Minecraft Server Manager", config, System.StringComparison.Ordinal);
                // The one block that serves files (the HTTPS one, when the HTTP one only redirects).
                var servingBlock = config.Substring(config.IndexOf("server {", config.IndexOf(useHttps ? "return 301" : "server {")));
                Assert.Contains("    rewrite ^/api/update/check$ /api/update/check.php last;\n", servingBlock.Replace("\r\n", "\n"));
                Assert.StartsWith("<?php", Read("api/update/check.php"), System.StringComparison.Ordinal);
                Assert.StartsWith("<?php", Read("api/index.php"), System.StringComparison.Ordinal);
                Assert.StartsWith("#!/bin/bash", Read("deploy.sh"));
                Assert.Contains("/api/update/check", Read("README.md"));
            }
        }
    }
}
