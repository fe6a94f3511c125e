/*
 * Creates and unpacks archives: ZIP compression of a folder or a list of files, and extraction of
 * ZIP, 7z (through SharpCompress) and tar.gz, plus small ZIP queries for validity, entry names,
 * count and total size. The extraction methods pass each entry name through ResolveEntryPath,
 * which makes it absolute and throws if it lands outside the output folder. The tar.gz reader is
 * hand-written: it inflates the whole file into memory, then walks 512-byte headers parsed by
 * ParseTarHeader and TryParseOctal. Compress and extract methods log failures with NLog and
 * rethrow, while the query methods catch them and return a fallback value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Readers;

namespace MinecraftServerManager.Utils
{
    
    public static class ZipHelper
    {
        
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        
        #region ZIP 压缩解压
        
        /// <summary>
        /// 压缩文件夹为ZIP
        /// </summary>
        /// <param name="sourceFolder">源文件夹</param>
        /// <param name="outputFile">输出ZIP文件</param>
        /// <param name="compressionLevel">压缩级别</param>
        /// <param name="progressCallback">进度回调</param>
        public static void CompressFolder(string sourceFolder, string outputFile, CompressionLevel compressionLevel = CompressionLevel.Optimal, Action<string, double> progressCallback = null)
        {
            try
            {
                // Lists only files, recursively, so empty subdirectories get no entry in the
                // archive.
                var files = Directory.GetFiles(sourceFolder, "*.*", SearchOption.AllDirectories);
                var totalFiles = files.Length;
                var processedFiles = 0;

                using (var fs = new FileStream(outputFile, FileMode.Create))
                using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    foreach (var file in files)
                    {
                        // Strips the folder prefix plus one separator. For sourceFolder "C:\srv\"
                        // and file "C:\srv\world\level.dat", TrimEnd gives "C:\srv" (6 chars), so
                        // the entry name is "world\level.dat".
                        var relativePath = file.Substring(sourceFolder.TrimEnd('\\', '/').Length + 1);
                        var entry = archive.CreateEntry(relativePath, compressionLevel);

                        using (var entryStream = entry.Open())
                        using (var fileStream = File.OpenRead(file))
                        {
                            fileStream.CopyTo(entryStream);
                        }

                        processedFiles++;
                        // Percentage of files done: the 3rd of 12 files gives 25. With no files
                        // the loop body never runs, so nothing divides by zero.
                        var progress = (double)processedFiles / totalFiles * 100;
                        progressCallback?.Invoke(relativePath, progress);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs with the folder path, then rethrows so the caller still sees the original
                // exception.
                Logger.Error(ex, $"压缩文件夹失败: {sourceFolder}");
                throw;
            }
        }

        /// <summary>
        /// 解压ZIP到文件夹
        /// </summary>
        /// <param name="zipFile">ZIP文件路径</param>
        /// <param name="outputFolder">输出文件夹</param>
        /// <param name="progressCallback">进度回调</param>
        public static void ExtractFolder(string zipFile, string outputFolder, Action<string, double> progressCallback = null)
        {
            try
            {
                using (var archive = ZipFile.OpenRead(zipFile))
                {
                    var totalEntries = archive.Entries.Count;
                    var processedEntries = 0;

                    foreach (var entry in archive.Entries)
                    {
                        // A name such as "../x" that resolves outside outputFolder throws
                        // IOException, which ends the whole extraction; entries written before it
                        // stay on disk.
                        var fullPath = ResolveEntryPath(outputFolder, entry.FullName);
                        // For a directory entry, whose resolved path ends in a separator,
                        // GetDirectoryName gives that directory itself, so it is created here too.
                        var directory = Path.GetDirectoryName(fullPath);

                        if (!Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        // Name is empty for directory entries (FullName ending in '/'), which have
                        // no data to write; an existing file at fullPath is overwritten.
                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            entry.ExtractToFile(fullPath, true);
                        }

                        processedEntries++;
                        var progress = (double)processedEntries / totalEntries * 100;
                        progressCallback?.Invoke(entry.FullName, progress);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"解压文件失败: {zipFile}");
                throw;
            }
        }

        /// <summary>
        /// 压缩文件列表为ZIP
        /// </summary>
        public static void CompressFiles(IEnumerable<string> files, string outputFile, CompressionLevel compressionLevel = CompressionLevel.Optimal)
        {
            try
            {
                using (var fs = new FileStream(outputFile, FileMode.Create))
                using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    foreach (var file in files)
                    {
                        // Only the file name is kept, so two inputs with the same name in
                        // different folders produce two entries with the same name.
                        var entryName = Path.GetFileName(file);
                        var entry = archive.CreateEntry(entryName, compressionLevel);

                        using (var entryStream = entry.Open())
                        using (var fileStream = File.OpenRead(file))
                        {
                            fileStream.CopyTo(entryStream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "压缩文件失败");
                throw;
            }
        }
        #endregion

        #region 7z 解压

        /// <summary>
        /// 解压7z文件
        /// </summary>
        /// <param name="archiveFile">7z文件路径</param>
        /// <param name="outputFolder">输出文件夹</param>
        /// <param name="progressCallback">进度回调</param>
        public static void Extract7Zip(string archiveFile, string outputFolder, Action<string, double> progressCallback = null)
        {
            try
            {
                using (var archive = SevenZipArchive.Open(archiveFile, new ReaderOptions()))
                {
                    // The count includes directory entries, so they advance the progress too.
                    var totalEntries = archive.Entries.Count;
                    var processedEntries = 0;

                    foreach (var entry in archive.Entries)
                    {
                        var fullPath = ResolveEntryPath(outputFolder, entry.Key);
                        // For a directory entry the resolved path is itself the directory to
                        // create; for a file it is the parent.
                        var directory = entry.IsDirectory ? fullPath : Path.GetDirectoryName(fullPath);

                        if (!Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        // Only file entries carry data; File.Create overwrites any existing file
                        // at that path.
                        if (!entry.IsDirectory)
                        {
                            using (var entryStream = entry.OpenEntryStream())
                            using (var fileStream = File.Create(fullPath))
                            {
                                entryStream.CopyTo(fileStream);
                            }
                        }

                        processedEntries++;
                        var progress = (double)processedEntries / totalEntries * 100;
                        progressCallback?.Invoke(entry.Key, progress);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"解压7z文件失败: {archiveFile}");
                throw;
            }
        }
        #endregion

        #region tar.gz 压缩解压

        /// <summary>
        /// 解压tar.gz文件
        /// </summary>
        /// <param name="archiveFile">压缩包路径</param>
        /// <param name="outputFolder">输出文件夹</param>
        /// <param name="progressCallback">进度回调</param>
        public static void ExtractTarGz(string archiveFile, string outputFolder, Action<string, double> progressCallback = null)
        {
            try
            {
                using (var fs = File.OpenRead(archiveFile))
                using (var gzip = new GZipStream(fs, CompressionMode.Decompress))
                {
                    // 先将gzip解压到内存
                    using (var memoryStream = new MemoryStream())
                    {
                        // The whole unpacked tar is held in memory, so memory use equals its size.
                        // This is what lets the loop below Seek over data and compare Position
                        // with Length.
                        gzip.CopyTo(memoryStream);
                        memoryStream.Position = 0;

                        // 读取tar文件
                        var buffer = new byte[512];
                        // Progress counts only file data bytes against a total that includes
                        // headers and padding, so it finishes somewhat below 100.
                        var totalSize = memoryStream.Length;
                        var processedSize = 0L;
                        string longName = null;

                        while (memoryStream.Position < memoryStream.Length)
                        {
                            // 读取tar头（512字节）
                            if (memoryStream.Read(buffer, 0, 512) == 0) break;

                            // An all-zero block, the tar end marker, gives an empty name and stops
                            // the loop, so nothing after the first end block is read.
                            var header = ParseTarHeader(buffer);
                            if (string.IsNullOrEmpty(header.FileName)) break;

                            // A GNU long-name entry ('L') or a pax header ('x') carries the full
                            // path of the entry that follows in its data; it is not extracted.
                            if (header.TypeFlag == 'L' || header.TypeFlag == 'x')
                            {
                                // The data is read whole, then the stream moves to the next
                                // 512-byte boundary. A size of 600 leaves 600 % 512 = 88, so 424
                                // padding bytes are skipped; a multiple of 512 skips 0.
                                var data = new byte[header.FileSize];
                                memoryStream.Read(data, 0, data.Length);
                                memoryStream.Seek((512 - (header.FileSize % 512)) % 512, SeekOrigin.Current);
                                var text = Encoding.UTF8.GetString(data);
                                // GNU 'L' data is the name padded with NULs. Pax data is lines of
                                // the form "length key=value", and the regex takes the value of
                                // the path line. If there is no path line it gives an empty
                                // string, and the next header then keeps its own name.
                                longName = header.TypeFlag == 'L' ? text.TrimEnd('\0') : System.Text.RegularExpressions.Regex.Match(text, @"(?m)^\d+ path=(.*)$").Groups[1].Value;
                                continue;
                            }
                            // The pending long name applies to this entry only and is then
                            // cleared, so it never carries over to a later entry.
                            if (!string.IsNullOrEmpty(longName)) header.FileName = longName;
                            longName = null;

                            // Directories and other non-file types still get their parent
                            // directory created here; their data is skipped below.
                            var fullPath = ResolveEntryPath(outputFolder, header.FileName);
                            var directory = Path.GetDirectoryName(fullPath);

                            if (!Directory.Exists(directory))
                            {
                                Directory.CreateDirectory(directory);
                            }

                            // 读取文件内容
                            if (header.TypeFlag == '0' || header.TypeFlag == (char)0) // 普通文件
                            {
                                using (var fileStream = File.Create(fullPath))
                                {
                                    // The entry's FileSize bytes are copied in chunks of at most
                                    // 4096.
                                    var bytesToRead = header.FileSize;
                                    var fileBuffer = new byte[4096];

                                    while (bytesToRead > 0)
                                    {
                                        // The cast cannot overflow because the value is at most
                                        // 4096.
                                        var read = (int)Math.Min(bytesToRead, fileBuffer.Length);
                                        // A stream that ends before the declared size means a
                                        // truncated archive, which fails the extraction.
                                        var actualRead = memoryStream.Read(fileBuffer, 0, read);
                                        if (actualRead == 0) throw new EndOfStreamException($"tar文件数据不完整: {header.FileName}");
                                        fileStream.Write(fileBuffer, 0, actualRead);
                                        bytesToRead -= actualRead;
                                        processedSize += actualRead;
                                    }
                                }

                                // 跳过padding
                                var padding = (512 - (header.FileSize % 512)) % 512;
                                // Same rounding as for long names, so the stream lands on the next
                                // header.
                                memoryStream.Seek(padding, SeekOrigin.Current);
                            }
                            else
                            {
                                // Data of any other entry (a pax global header, a link name) is
                                // skipped whole, padding included.
                                memoryStream.Seek((header.FileSize + 511) / 512 * 512, SeekOrigin.Current);
                            }

                            // Reported after every entry, including directories and skipped types,
                            // so the callback can see the same percentage more than once.
                            var progress = (double)processedSize / totalSize * 100;
                            progressCallback?.Invoke(header.FileName, progress);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"解压tar.gz文件失败: {archiveFile}");
                throw;
            }
        }
        #endregion

        #region 辅助方法

        /// <summary>
        /// 将压缩包条目名解析为输出文件夹内的完整路径
        /// </summary>
        private static string ResolveEntryPath(string outputFolder, string entryName)
        {
            // An empty outputFolder means the current directory.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(outputFolder) ? "." : outputFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
                !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                // The trailing separator makes the prefix test exact: without it, a base of
                // "C:\srv" would also accept "C:\srv2\x".
                basePath += Path.DirectorySeparatorChar;
            }

            // GetFullPath collapses ".." segments, and Path.Combine returns entryName itself when
            // it is rooted. As a result both "../a" and "C:\a" resolve outside basePath and are
            // refused.
            var fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            // The comparison ignores case, as Windows paths do.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException($"压缩包条目路径超出输出目录: {entryName}");
            }
            return fullPath;
        }

        /// <summary>
        /// 验证压缩包完整性
        /// </summary>
        public static bool ValidateArchive(string archiveFile)
        {
            try
            {
                using (var archive = ZipFile.OpenRead(archiveFile))
                {
                    // 检查文件是否可以正常读取
                    foreach (var entry in archive.Entries)
                    {
                        using (var stream = entry.Open())
                        {
                            var buffer = new byte[100];
                            // Reads up to the first 100 bytes of each entry, which makes it start
                            // decompressing. Any entry that fails to open or inflate returns
                            // false, as does a file that cannot be opened as a ZIP.
                            stream.Read(buffer, 0, buffer.Length);
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取压缩包内文件列表
        /// </summary>
        public static List<string> GetArchiveFileList(string archiveFile)
        {
            var fileList = new List<string>();
            try
            {
                using (var archive = ZipFile.OpenRead(archiveFile))
                {
                    // Directory entries appear as names ending in '/'. On failure the error is
                    // logged and the list is returned as it stands rather than throwing.
                    fileList.AddRange(archive.Entries.Select(e => e.FullName));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"读取压缩包文件列表失败: {archiveFile}");
            }
            return fileList;
        }

        /// <summary>
        /// 获取压缩包文件数量
        /// </summary>
        public static int GetArchiveFileCount(string archiveFile)
        {
            try
            {
                using (var archive = ZipFile.OpenRead(archiveFile))
                {
                    return archive.Entries.Count;
                }
            }
            catch
            {
                // -1 marks a file that could not be opened as a ZIP, as distinct from the 0 of an
                // empty archive.
                return -1;
            }
        }

        /// <summary>
        /// 获取压缩包大小
        /// </summary>
        public static long GetArchiveSize(string archiveFile)
        {
            try
            {
                using (var archive = ZipFile.OpenRead(archiveFile))
                {
                    // Sums uncompressed entry lengths, not the size of the archive file: entries
                    // of 1000 and 500 bytes give 1500.
                    return archive.Entries.Sum(e => e.Length);
                }
            }
            catch
            {
                return -1;
            }
        }

        #endregion

        #region 辅助类

        /// <summary>
        /// Filled by ParseTarHeader; the extractor reads only FileName, FileSize and TypeFlag.
        /// </summary>
        private class TarHeader
        {
            public string FileName { get; set; }
            public string FileMode { get; set; }
            public string OwnerID { get; set; }
            public string GroupID { get; set; }
            public long FileSize { get; set; }
            public char TypeFlag { get; set; }
        }

        /// <summary>
        /// Reads the fixed POSIX tar header layout: name at 0 (100 bytes), mode, uid and gid at
        /// 100, 108 and 116, size at 124 (12 bytes octal), type at 156, and in a ustar header the
        /// prefix at 345 (155 bytes) that holds the front of a path longer than the name field.
        /// Names are UTF-8.
        /// </summary>
        private static TarHeader ParseTarHeader(byte[] buffer)
        {
            var header = new TarHeader
            {
                FileName = Encoding.UTF8.GetString(buffer, 0, 100).TrimEnd('\0'),
                FileMode = Encoding.ASCII.GetString(buffer, 100, 8).TrimEnd('\0'),
                OwnerID = Encoding.ASCII.GetString(buffer, 108, 8).TrimEnd('\0'),
                GroupID = Encoding.ASCII.GetString(buffer, 116, 8).TrimEnd('\0')
                // FileSize at offset 124-135 (12 bytes)
                // TypeFlag at offset 156 (1 byte)
            };

            long fileSize;
            // The size is octal text, so "00000001750" is 1000. If it fails to parse, FileSize
            // stays 0 and no data is read for the entry.
            if (TryParseOctal(Encoding.ASCII.GetString(buffer, 124, 12).TrimEnd('\0', ' '), out fileSize))
            {
                header.FileSize = fileSize;
            }

            // '0' or a NUL byte selects the file branch of the extractor, 'L' and 'x' the
            // long-name branch; every other value is skipped.
            header.TypeFlag = (char)buffer[156];

            var prefix = Encoding.UTF8.GetString(buffer, 345, 155).TrimEnd('\0');
            // Offset 257 holds the magic. Only when it is "ustar\0" and the prefix is non-empty is
            // the prefix joined to the name with '/'.
            if (prefix.Length > 0 && Encoding.ASCII.GetString(buffer, 257, 6) == "ustar\0")
            {
                header.FileName = prefix + "/" + header.FileName;
            }

            return header;
        }

        /// <summary>
        /// Accepts only digits 0 to 7 after trimming NULs and spaces, so "17" gives 1*8+7 = 15. An
        /// empty string or any other character returns false, and the caller then ignores value.
        /// </summary>
        private static bool TryParseOctal(string text, out long value)
        {
            value = 0;
            text = text.Trim('\0', ' ');
            if (text.Length == 0) return false;

            foreach (var c in text)
            {
                if (c < '0' || c > '7') return false;
                value = value * 8 + (c - '0');
            }
            return true;
        }

        #endregion
    }
}
