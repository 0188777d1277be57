/*
 * Manages device scripts in the folder named by ScriptsPath in settings. It checks local copies
 * against server SHA-256 checksums, saves downloaded files and verifies what was written, and runs
 * a script through an optional handler chosen by file extension. Every filename passes
 * ScriptFilePath, which rejects names that resolve outside the scripts folder. Files that pass the
 * checks stay open read-only with read sharing in _lockedFiles, which blocks writers until CleanUp
 * disposes those streams. A file that fails verification is released, and SaveScriptsAsync also
 * deletes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class DeviceScriptHandler : IDeviceScriptHandler
    {
        private readonly ISettingsManager _settingsManager;
        private readonly Dictionary<string, ScriptExtensionHandler> _extensionHandlers;
        /// <summary>
        /// Each stream is opened with FileShare.Read, so other processes can read the file but not
        /// write or delete it until CleanUp disposes the stream.
        /// </summary>
        private readonly List<FileStream> _lockedFiles = new List<FileStream>();

        public DeviceScriptHandler(ISettingsManager settingsManager,
            List<ScriptExtensionHandler> extensionHandlers = null)
        {
            _settingsManager = settingsManager;
            _extensionHandlers = new Dictionary<string, ScriptExtensionHandler>();
            foreach (var handler in extensionHandlers ?? new List<ScriptExtensionHandler>())
            {
                // Add throws ArgumentException when two handlers share an extension; keys are
                // stored as given but looked up lowercased with the dot, so register them like
                // ".sh".
                _extensionHandlers.Add(handler.Extension, handler);
            }
        }

        /// <summary>
        /// Returns Name-to-path entries for scripts that must be downloaded and sets
        /// scriptsAlreadyExist to the valid local ones; a duplicate script Name makes Add throw.
        /// </summary>
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums,
            out Dictionary<string, string> scriptsAlreadyExist)
        {
            var updatedScripts = new Dictionary<string, string>();
            scriptsAlreadyExist = new Dictionary<string, string>();
            foreach (var script in scriptChecksums)
            {
                var filePath = ScriptFilePath(script.Filename);
                if (filePath == null)
                {
                    Log.Warn($"Device script file name '{script.Filename}' is outside the scripts folder. Skipping it.");
                    continue;
                }

                if (File.Exists(filePath))
                {
                    // The stream stays open after a matching hash, so the checked file cannot be
                    // rewritten before it is run.
                    var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    _lockedFiles.Add(fileStream);
                    if (CalculateHashAndCompare(fileStream, script.ChecksumSha256))
                    {
                        scriptsAlreadyExist.Add(script.Name, filePath);
                        continue;
                    }

                    Log.Warn($"Checksum of local file '{script.Filename}' is invalid - trigger re-download");
                    // On a mismatch the lock is released so that SaveScriptsAsync can overwrite
                    // the file.
                    _lockedFiles.Remove(fileStream);
                    fileStream.Close();
                }

                updatedScripts.Add(script.Name, filePath);
            }

            return updatedScripts;
        }

        private string ScriptFilePath(string filename)
        {
            var scriptsPath = _settingsManager.ScriptsPath;
            var filePath = Path.Combine(scriptsPath, filename);
            // An empty or null ScriptsPath is treated as the current directory.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(scriptsPath) ? "." : scriptsPath);
            var relative = Path.GetRelativePath(basePath, Path.GetFullPath(filePath));
            // Example with ScriptsPath "/s": "a/b.ps1" gives relative "a/b.ps1" and is accepted;
            // "../x" gives "../x" and is rejected; the rooted "/etc/x" makes Path.Combine drop
            // "/s" and gives "../etc/x", which is rejected; another drive on Windows gives a
            // rooted relative path, which is also rejected.
            if (relative == "." || relative == ".." || Path.IsPathRooted(relative) ||
                relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
            {
                return null;
            }

            return filePath;
        }

        private static bool CalculateHashAndCompare(FileStream fileStream, string scriptChecksum)
        {
            using var sha256 = SHA256.Create();
            // Parses the hex checksum two characters at a time, so "0aff" becomes {0x0A, 0xFF}; an
            // odd length makes Substring throw, and a non-hex character makes Convert.ToByte
            // throw.
            var expectedHash = Enumerable.Range(0, scriptChecksum.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(scriptChecksum.Substring(x, 2), 16))
                .ToArray();
            return sha256.ComputeHash(fileStream).SequenceEqual(expectedHash);
        }

        public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
        {
            // Runs once the download finishes, whatever its outcome; a faulted or cancelled
            // download makes task.Result throw an AggregateException, which neither catch block
            // below handles, so the returned task faults.
            return downloadTask.ContinueWith(task =>
            {
                try
                {
                    foreach (var scriptFile in task.Result ?? new List<DeviceScriptFileContract>())
                    {
                        var filePath = ScriptFilePath(scriptFile.Filename);
                        if (filePath == null)
                        {
                            Log.Warn($"Device script file name '{scriptFile.Filename}' is outside the scripts folder. Skipping it.");
                            continue;
                        }

                        Log.Info($"Saving device script '{scriptFile.Name}' to '{filePath}'.");
                        Filesystem.CreateDirectory(_settingsManager.ScriptsPath);
                        File.WriteAllBytes(filePath, scriptFile.File);
                        SetFilePermissions(filePath);

                        // Keep the file open, sharing it for reading only, to prevent tampering
                        var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        _lockedFiles.Add(fs);

                        // The written file is read back through the locking stream and compared
                        // byte for byte; a difference in length or content counts as tampering.
                        if (fs.Length == scriptFile.File.Length)
                        {
                            // Read all bytes and verify
                            byte[] diskFileContent = new byte[fs.Length];
                            fs.Read(diskFileContent, 0, (int)fs.Length); // Read entire file from start to end

                            bool areEqual = diskFileContent.SequenceEqual(scriptFile.File);
                            if (areEqual)
                            {
                                continue;
                            }
                        }

                        Log.Warn($"Device script '{scriptFile.Name}' is tampered before execution. Skipping it.");
                        // The stream is disposed before the delete because an open handle blocks
                        // deletion on Windows.
                        fs.Dispose();
                        _lockedFiles.Remove(fs);
                        File.Delete(filePath);
                    }
                }
                catch (IOException e)
                {
                    Log.Warn($"Error during saving scripts. {e.Message}");
                    throw;
                }
                catch (SystemException e)
                {
                    Log.Warn($"Error during saving scripts. {e.Message}");
                    throw;
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Does nothing here; this virtual hook is called after each file is written and before the
        /// file is locked.
        /// </summary>
        protected virtual void SetFilePermissions(string filePath)
        {
        }

        public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout,
            CancellationToken cancellationToken)
        {
            // The token only cancels the continuation before it starts; LongRunning suits the
            // blocking process run inside it.
            return scriptDownloadTask.ContinueWith(_ =>
            {
                try
                {
                    // If the download task faulted, Result throws an AggregateException, which is
                    // caught and logged below.
                    var path = scriptDownloadTask.Result;

                    if (!File.Exists(path))
                    {
                        Log.Warn($"Script file '{path}' doesn't exist.");
                        return null;
                    }

                    // Lowercasing makes the extension lookup case-insensitive for file names; a
                    // file with no extension finds no handler, so startInfo stays null.
                    var extension = Path.GetExtension(path)?.ToLower();
                    ProcessStartInfo startInfo = null;
                    if (extension != null && _extensionHandlers.ContainsKey(extension))
                    {
                        startInfo = _extensionHandlers[extension].CreateProcessInfo(path, args);
                    }

                    return ProcessExecution.RunProcessAndGetOutput(path, args, startInfo, timeout, true);
                }
                catch (AggregateException e)
                {
                    Log.Warn($"Script download failed. Reason: {e.InnerException?.Message}");
                }
                catch (Exception e)
                {
                    Log.Error($"Unexpected error while running device script. {e}");
                }

                // A missing file and every caught failure both return null.
                return null;
            }, cancellationToken, TaskContinuationOptions.LongRunning, TaskScheduler.Default);
        }

        public void CleanUp()
        {
            // Disposing each stream releases the read-share lock on its file.
            foreach (var lockedFile in _lockedFiles)
            {
                lockedFile.Dispose();
            }

            _lockedFiles.Clear();
        }
    }
}
