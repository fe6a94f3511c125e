/*
 * Checks files the program builds or reads without running a server: the update-server package,
 * zip, tar.gz and 7z archives, and password-encrypted files. Archive tests work in the
 * archive-work folder, which TestApp.Dir clears at the start of each test. Input archives come
 * from the data folder. Extracted results are compared with Tree, which turns a folder into a
 * sorted list of path=content strings.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MinecraftServerManager.Services;
using MinecraftServerManager.Utils;
using Xunit;

namespace MinecraftServerManager.Tests
{
    /// <summary>Files the program builds and reads: the update-server package, archives, encrypted files.</summary>
    public class UtilityTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UpdatePackage_NoByteOrderMarks_StatusAndCheckAddressesMappedInServingBlock(bool useHttps)
        {
            // Builds the package for a host, once without HTTPS and once with it, and returns the
            // zip's path.
            var zipPath = UpdateServerPackageService.GeneratePackage("updates.example.com", useHttps);
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // Byte for byte: Encoding.GetString keeps a byte-order mark as U+FEFF.
                string Read(string name)
                {
                    // Entry names are compared with slashes, whatever separator the zip used.
                    using (var stream = zip.Entries.Single(e => e.FullName.Replace('\\', '/') == name).Open())
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        // Decoding the raw bytes keeps any byte-order mark, so the StartsWith
                        // checks below would fail on one.
                        return Encoding.UTF8.GetString(memory.ToArray());
                    }
                }

                var config = Read("nginx/update.conf");
                // Ordinal comparison, so a leading U+FEFF counts as a character and fails the
                // check.
                Assert.StartsWith("# Minecraft Server Manager", config, System.StringComparison.Ordinal);
                // The one block that serves files (the HTTPS one, when the HTTP one only redirects).
                var servingBlock = config.Substring(config.IndexOf("server {", config.IndexOf(useHttps ? "return 301" : "server {")));
                // Line endings are normalised so the exact-line checks hold for CRLF too.
                servingBlock = servingBlock.Replace("\r\n", "\n");
                // Each rewrite must sit in the serving block with its four-space indent and end of
                // line.
                Assert.Contains("    rewrite ^/api/update/check$ /api/update/check.php last;\n", servingBlock);
                Assert.Contains("    rewrite ^/api/$ /api/index.php last;\n", servingBlock);
                Assert.StartsWith("<?php", Read("api/update/check.php"), System.StringComparison.Ordinal);
                Assert.StartsWith("<?php", Read("api/index.php"), System.StringComparison.Ordinal);
                Assert.StartsWith("#!/bin/bash", Read("deploy.sh"));
                Assert.Contains("/api/update/check", Read("README.md"));
            }
        }

        /// <summary>
        /// Shared work folder that the archive and crypto tests clear and reuse.
        /// </summary>
        private static readonly string Work = Path.Combine(App.AppDirectory, "archive-work");

        /// <summary>
        /// Input archives are read from the data folder under the app directory.
        /// </summary>
        private static string Data(string name) => Path.Combine(App.AppDirectory, "data", name);

        /// <summary>
        /// For example, a file world/level.dat holding "level" becomes "world/level.dat=level".
        /// Sorting makes the comparison ignore enumeration order.
        /// </summary>
        private static string[] Tree(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => f.Substring(folder.Length + 1).Replace('\\', '/') + "=" + File.ReadAllText(f)).OrderBy(x => x).ToArray();

        [Fact]
        public void Zip_RoundTrip_ChecksOnGoodAndBrokenFiles()
        {
            var source = Path.Combine(TestApp.Dir("archive-work"), "source");
            Directory.CreateDirectory(Path.Combine(source, "world", "region"));
            File.WriteAllText(Path.Combine(source, "world", "level.dat"), "level");
            File.WriteAllText(Path.Combine(source, "world", "region", "r.0.0.mca"), "region 内容");
            var zip = Path.Combine(Work, "world.zip");

            // Compress then extract: the output tree must match the source in both paths and
            // contents.
            ZipHelper.CompressFolder(source, zip);
            ZipHelper.ExtractFolder(zip, Path.Combine(Work, "out"));
            Assert.Equal(Tree(source), Tree(Path.Combine(Work, "out")));
            Assert.True(ZipHelper.ValidateArchive(zip));
            // Two files, since empty folders are not counted.
            Assert.Equal(2, ZipHelper.GetArchiveFileCount(zip));
            // The size is the sum of the files' byte lengths: 5 for "level" plus 13 for "region
            // 内容" (7 ASCII bytes and two 3-byte characters), 18 in all.
            Assert.Equal(5 + Encoding.UTF8.GetByteCount("region 内容"), ZipHelper.GetArchiveSize(zip));

            var broken = Path.Combine(Work, "broken.zip");
            // Keeping only the first 40 bytes cuts the archive off before its central directory.
            File.WriteAllBytes(broken, File.ReadAllBytes(zip).Take(40).ToArray());
            Assert.False(ZipHelper.ValidateArchive(broken));
            // A broken archive gives -1 for its count and its size rather than throwing.
            Assert.Equal(-1, ZipHelper.GetArchiveFileCount(broken));
            Assert.Equal(-1, ZipHelper.GetArchiveSize(broken));
        }

        [Fact]
        public void Zip_EntryOutsideOutputFolder_RefusedAndNothingWritten()
        {
            var zip = Path.Combine(TestApp.Dir("archive-work"), "evil.zip");
            Directory.CreateDirectory(Work);
            // The entry name climbs one level out of the output folder.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("../escaped.txt").Open()))
                writer.Write("out");

            // The escaping entry is refused with an IOException, and the file must not appear in
            // Work, where "../" would have put it.
            Assert.Throws<IOException>(() => ZipHelper.ExtractFolder(zip, Path.Combine(Work, "out")));
            Assert.False(File.Exists(Path.Combine(Work, "escaped.txt")));
        }

        [Theory]
        [InlineData("sample.tar.gz")]
        [InlineData("sample.7z")]
        public void TarGzAnd7z_ExtractToTheirFiles(string archive)
        {
            var output = Path.Combine(TestApp.Dir("archive-work"), "out");
            var progress = 0.0;
            // Only the 7z extractor takes a progress callback, which receives the entry and a
            // percentage.
            if (archive.EndsWith(".7z")) ZipHelper.Extract7Zip(Data(archive), output, (entry, percent) => progress = percent);
            else ZipHelper.ExtractTarGz(Data(archive), output);
            Assert.Equal(new[] { "readme.txt=hello 7z\n", "sub/nested.txt=nested 内容\n" }, Tree(output));
            // The last reported progress is 100.
            if (archive.EndsWith(".7z")) Assert.Equal(100, progress);
        }

        /// <summary>
        /// Each archive uses a different header format. The deep path is longer than the 100-byte
        /// name field of a ustar header, and one name is non-ASCII.
        /// </summary>
        [Theory]
        [InlineData("ustar.tar.gz")]
        [InlineData("pax.tar.gz")]
        [InlineData("gnu.tar.gz")]
        public void TarGz_LongAndUtf8NamesOfUstarPaxAndGnuHeaders_ExtractToTheirPaths(string archive)
        {
            var output = Path.Combine(TestApp.Dir("archive-work"), "out");
            ZipHelper.ExtractTarGz(Data(archive), output);
            Assert.Equal(new[]
            {
                "a_rather_long_folder_name_for_the_prefix_field_of_the_ustar_header/and_another_long_folder_name_here_too/file_with_a_name.txt=deep\n",
                "top.txt=top\n", "名字.txt=内容\n"
            }.OrderBy(x => x).ToArray(), Tree(output));
        }

        [Fact]
        public async Task TarGz_FileDataCutShort_FailsWithoutHanging()
        {
            // Runs on a worker task so that a hang would show as a timeout instead of blocking the
            // test.
            var extract = Task.Run(() => ZipHelper.ExtractTarGz(Data("truncated.tar.gz"), Path.Combine(TestApp.Dir("archive-work"), "out")));
            // Extraction must end within 10 s and throw EndOfStreamException for the cut-off data.
            Assert.Same(extract, await Task.WhenAny(extract, Task.Delay(10000)));
            await Assert.ThrowsAsync<EndOfStreamException>(() => extract);
        }

        [Fact]
        public void Crypto_SamePasswordRestores_WrongPasswordDoesNot()
        {
            var plain = Path.Combine(TestApp.Dir("archive-work"), "plain.txt");
            Directory.CreateDirectory(Work);
            File.WriteAllText(plain, "rcon.password=秘密");
            // An empty password is refused before anything is written.
            Assert.Throws<ArgumentException>(() => CryptoHelper.EncryptFile(plain, plain + ".enc", ""));
            CryptoHelper.EncryptFile(plain, plain + ".enc", "pass-1");
            // Past the first 16 bytes, the encrypted file must not contain the plain bytes.
            Assert.NotEqual(File.ReadAllBytes(plain), File.ReadAllBytes(plain + ".enc").Skip(16).ToArray());

            CryptoHelper.DecryptFile(plain + ".enc", plain + ".dec", "pass-1");
            Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(plain + ".dec"));

            try
            {
                // A wrong password passes if it either throws CryptographicException or yields
                // bytes that differ from the original.
                CryptoHelper.DecryptFile(plain + ".enc", plain + ".bad", "pass-2");
                Assert.NotEqual(File.ReadAllBytes(plain), File.ReadAllBytes(plain + ".bad"));
            }
            catch (CryptographicException) { }
        }
    }
}
