/*
 * Plain data carriers for updating the application. UpdateServerConfig holds the server address,
 * check timing and the records of downloaded packages. UpdateInfo describes one release on offer.
 * No logic lives here, so any checks on these values happen in the code that uses them.
 */
using System;
using System.Collections.Generic;

namespace MinecraftServerManager.Models
{
    public class UpdateServerConfig
    {
        public bool Enabled { get; set; }
        public string UpdateServerUrl { get; set; } = "";
        public bool UseHttps { get; set; }
        public string CurrentVersion { get; set; } = "1.0.0";
        /// <summary>
        /// DateTime.MinValue until something records a check.
        /// </summary>
        public DateTime LastCheckTime { get; set; } = DateTime.MinValue;
        public int CheckIntervalMinutes { get; set; } = 60;
        public List<DownloadedUpdate> DownloadedUpdates { get; set; } = new List<DownloadedUpdate>();
    }

    public class DownloadedUpdate
    {
        public string Version { get; set; }
        public string FilePath { get; set; }
        public DateTime DownloadTime { get; set; }
        public bool Installed { get; set; }
    }

    public class UpdateInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string ReleaseNotes { get; set; }
        public DateTime ReleaseDate { get; set; }
        /// <summary>
        /// A hash string carried as given. Nothing here checks its format.
        /// </summary>
        public string Sha256 { get; set; }
    }
}
