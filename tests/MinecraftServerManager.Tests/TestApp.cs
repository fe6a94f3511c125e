using System;
using System.IO;
using MinecraftServerManager.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinecraftServerManager.Tests
{
    /// <summary>
    /// Starts the program's services the way App.Main does, on settings written by the test.
    /// </summary>
    public static class TestApp
    {
        private static bool _started;

        public static void Start(Action<SettingsModel> configure = null)
        {
            var settings = new SettingsModel();
            configure?.Invoke(settings);
            Directory.CreateDirectory(App.ConfigDirectory);
            settings.Save(App.SettingsPath);
            Restart();
        }

        /// <summary>Restarts the services on whatever settings file is on disk.</summary>
        public static void Restart()
        {
            if (_started) App.StopServices();
            App.StartServices();
            _started = true;
        }

        public static string Dir(params string[] parts)
        {
            var path = Path.Combine(App.AppDirectory, Path.Combine(parts));
            if (Directory.Exists(path)) Directory.Delete(path, true);
            return path;
        }
    }
}
