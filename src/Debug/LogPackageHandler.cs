using System.Collections.Generic;
using System.IO;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Debug
{
    /// <summary>
    /// Raised while a log package is built; the handler writes its extra information into
    /// systemTempDir, which goes into the package, and returns the app shortcuts, written there as well.
    /// </summary>
    public delegate AppShortcutStore SaveLogsDelegate(string systemTempDir);

    /// <summary>
    /// Builds log packages: the files of the logs directory and of its subdirectories, plus what the
    /// OnSaveLogs handlers write into a temporary folder, zipped into one temporary file.
    /// </summary>
    public class LogPackageHandler
    {
        private const int ProfileLinkVisibleLength = 32;
        private readonly string _logsDirectory;

        public LogPackageHandler(string logsDirectory)
        {
            _logsDirectory = logsDirectory;
        }

        public event SaveLogsDelegate OnSaveLogs;

        /// <summary>
        /// Returns the path of the zip; the caller owns the file.
        /// </summary>
        public string SaveLogs()
        {
            var infoDirectory = Filesystem.CreateTempDirectory();
            try
            {
                File.WriteAllText(Path.Combine(infoDirectory, "app-shortcuts.json"), Serializer.ToJson(OnSaveLogs?.Invoke(infoDirectory)));

                var paths = new List<(string path, string label)> { (_logsDirectory, "logs") };
                if (Directory.Exists(_logsDirectory))
                {
                    foreach (var directory in Directory.GetDirectories(_logsDirectory))
                    {
                        paths.Add((directory, "logs/" + Path.GetFileName(directory)));
                    }
                }

                paths.Add((infoDirectory, "info"));
                var zipPath = Filesystem.CreateTempZipFromPaths(paths);
                Log.Info($"Saved log package '{zipPath}'.");
                return zipPath;
            }
            finally
            {
                Filesystem.RemoveFolder(infoDirectory);
            }
        }

        /// <summary>
        /// Profile links carry the controller's token, so only their start is logged.
        /// </summary>
        public static string TruncateProfileLink(string profileLink)
        {
            if (string.IsNullOrEmpty(profileLink) || profileLink.Length <= ProfileLinkVisibleLength)
            {
                return profileLink;
            }

            return profileLink.Substring(0, ProfileLinkVisibleLength) + "...";
        }
    }
}
