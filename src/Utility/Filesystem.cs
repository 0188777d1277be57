/*
 * Filesystem helpers for creating, copying and removing files and directories, picking the
 * highest-versioned directory, and building temporary zip archives. Most of them check for reparse
 * points with IsLink. CreateDirectory replaces a link at the path, CopyFiles and CopyAndVerifySize
 * refuse a link as destination, and recursive removal does not descend into a link. Errors are
 * mostly logged and swallowed, and bool results report whether everything succeeded.
 */
using Shared.Debug;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Shared.Utility
{
    public static class Filesystem
    {
        /// <summary>
        /// True when the path, or its containing directory when checkParent is set, is a reparse
        /// point such as a junction or symlink. An IOException, for example a missing path, counts
        /// as not a link; the containing directory is still checked.
        /// </summary>
        public static bool IsLink(string path, bool checkParent = false)
        {
            var isLink = false;
            try
            {
                isLink = (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            }
            catch (IOException)
            {
            }

            if (!isLink & checkParent)
            {
                isLink = IsLink(new FileInfo(path).Directory.FullName, false);
            }

            return isLink;
        }

        /// <summary>
        /// Tries a file delete and then a directory delete and ignores both failures, so whichever
        /// call suits the entry can remove it. The directory delete is not recursive, so a
        /// non-empty real directory is left in place.
        /// </summary>
        public static void RemoveLinkMaybe(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }

            try
            {
                Directory.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The order matters: drop a link at the path, delete a plain file with the same name, and
        /// create the directory along with any missing parents. The final recheck throws
        /// IOException if the path is still, or again, a link.
        /// </summary>
        public static void CreateDirectory(string path)
        {
            if (IsLink(path))
            {
                RemoveLinkMaybe(path);
            }

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            if (IsLink(path))
            {
                throw new IOException("Error creating dir: destination exists and is a junction");
            }
        }

        /// <summary>
        /// Copies recursively and overwrites existing targets. Each call checks its own target for
        /// a link, so every nested destination is checked as well. A failed file copy is logged and
        /// the loop goes on; a failure to create a directory stops only that branch.
        /// </summary>
        public static void CopyFiles(string sourceDir, string targetDir)
        {
            if (IsLink(targetDir))
            {
                Log.Dump("Error creating dir: destination exists and is a junction");
                return;
            }

            try
            {
                Directory.CreateDirectory(targetDir);
            }
            catch (Exception e)
            {
                Log.Dump($"Error creating dir '{e.Message}'");
                return;
            }

            foreach (var file in Directory.GetFiles(sourceDir))
            {
                try
                {
                    File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
                }
                catch (Exception e)
                {
                    Log.Dump($"Error copying file '{e.Message}'");
                }
            }

            foreach (var directory in Directory.GetDirectories(sourceDir))
            {
                var dirName = Path.GetFileName(directory);
                if (string.IsNullOrEmpty(dirName))
                {
                    continue;
                }

                CopyFiles(directory, Path.Combine(targetDir, dirName));
            }
        }

        /// <summary>
        /// The copy does not overwrite, so an existing newPath fails and returns false. checkParent
        /// also rejects a destination whose directory is a link. A size mismatch, such as 1000
        /// bytes when 1024 were expected, returns false and leaves the copied file in place.
        /// </summary>
        public static bool CopyAndVerifySize(string path, string newPath, long expectedSize)
        {
            if (IsLink(newPath, true))
            {
                Log.Warn($"Copy failure. Reason: destination dir/file is a junction");
                return false;
            }
            
            try
            {
                File.Copy(path, newPath);
            }
            catch (Exception e)
            {
                Log.Warn($"Copy failure. Reason: '{e.Message}.'");
                return false;
            }

            try
            {
                var newSize = new FileInfo(newPath).Length;
                var match = newSize == expectedSize;
                if (!match)
                {
                    Log.Warn($"Invalid file size of copied installer. Was '{expectedSize}' but got '{newSize}'");
                }

                return match;
            }
            catch (Exception e)
            {
                Log.Warn($"File info failure. Reason: '{e.Message}.'");
                return false;
            }
        }

        /// <summary>
        /// A missing file and a failed delete are both logged only at debug level, and neither
        /// throws.
        /// </summary>
        public static void RemoveFileIfExists(string path)
        {
            if (!File.Exists(path))
            {
                Log.Debug("Could not locate file in '" + path + "'.");
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                Log.Debug($"Could not remove file '{path}'. Reason: '{e.Message}'.");
            }
        }

        /// <summary>
        /// The DirectoryInfo constructor throws for an invalid path, which is logged and gives
        /// false. A missing directory also gives false.
        /// </summary>
        public static bool RemoveFilesInFolder(string folderName)
        {
            try
            {
                return RemoveFilesInFolder(new DirectoryInfo(folderName));
            }
            catch (Exception e)
            {
                Log.Debug($"Could not remove target directory '{folderName}' with reason: '{e.Message}'");
            }

            return false;
        }

        /// <summary>
        /// Empties the folder first and then deletes it recursively. The result is false if either
        /// step reported an error, which includes a folder that does not exist.
        /// </summary>
        public static bool RemoveFolder(string folderName, bool logFileErrors = false)
        {
            var dirInfo = new DirectoryInfo(folderName);
            var result = RemoveFilesInFolder(dirInfo, logFileErrors);

            try
            {
                dirInfo.Delete(true);
            }
            catch (Exception e)
            {
                result = false;
                if (logFileErrors)
                {
                    Log.Debug($"Could not remove target directory '{dirInfo.Name}' with reason: '{e.Message}'");
                }
            }

            return result;
        }

        /// <summary>
        /// A missing directory counts as an error. A link counts as success with nothing removed,
        /// so its target's contents are never touched.
        /// </summary>
        private static bool RemoveFilesInFolder(DirectoryInfo dirInfo, bool logFileErrors = false)
        {
            const bool noErrors = true;
            const bool withErrors = false;

            if (!dirInfo.Exists)
            {
                return withErrors;
            }

            // If the path is a link, we don't remove files inside it, only the link itself:
            if (IsLink(dirInfo.FullName))
            {
                return noErrors;
            }

            var result = noErrors;

            // Remove files inside the folder:
            foreach (var file in dirInfo.GetFiles())
            {
                try
                {
                    file.Delete();
                }
                catch (Exception e)
                {
                    result = withErrors;
                    if (logFileErrors)
                    {
                        Log.Debug($"Could not remove file {file.Name} with reason {e.Message}");
                    }
                }
            }

            foreach (var dir in dirInfo.GetDirectories())
            {
                // RemoveFolder comes first in the && so that it runs even after an earlier
                // failure; with the operands reversed, a false result would skip it. Nested calls
                // do not pass logFileErrors, so errors in subfolders are not logged.
                result = RemoveFolder(dir.FullName) && result;
                try
                {
                    // RemoveFolder normally removes dir already, so this delete usually throws
                    // DirectoryNotFoundException.
                    dir.Delete();
                }
                catch (DirectoryNotFoundException)
                {
                    // Already removed with its contents by RemoveFolder.
                }
                catch (Exception e)
                {
                    result = withErrors;
                    if (logFileErrors)
                    {
                        Log.Debug($"Could not remove directory {dir.Name} with reason {e.Message}");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only directory names that Version.TryParse accepts take part, such as "1.2" or "1.2.10";
        /// "5" and "v1.2" are skipped. Comparison is numeric, so 1.10 beats 1.9. A null max
        /// compares lower than any version, so the first parsed name always becomes the first
        /// candidate. On ties the earlier directory is kept, and the result is null when no name
        /// parses.
        /// </summary>
        public static DirectoryInfo GetMaxVersionInDirs(IEnumerable<DirectoryInfo> directories)
        {
            System.Version max = null;
            DirectoryInfo maxDir = null;

            foreach (var dir in directories)
            {
                System.Version maybeVersion;
                if (System.Version.TryParse(dir.Name, out maybeVersion))
                {
                    if (maybeVersion > max)
                    {
                        max = maybeVersion;
                        maxDir = dir;
                    }
                }
            }

            return maxDir;
        }

        /// <summary>
        /// GetTempPath ends with a directory separator, so plain concatenation gives a valid path.
        /// The GUID makes the directory name unique.
        /// </summary>
        public static string CreateTempDirectory()
        {
            return Directory.CreateDirectory(Path.GetTempPath() + "evsatix_" + Guid.NewGuid()).FullName;
        }

        /// <summary>
        /// Each existing path is stored in the zip under a folder named by its label, and a missing
        /// path is logged and skipped. The using declarations dispose the archive when the method
        /// returns, which writes out the finished zip before the caller can use the path.
        /// </summary>
        public static string CreateTempZipFromPaths(IEnumerable<(string path, string label)> paths)
        {
            var filePath = Path.GetTempPath() + "evsatix_logs_" + Guid.NewGuid() + ".zip";

            // Create and zip:
            using var zipToOpen = new FileStream(filePath, FileMode.Create);
            using var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create);
            
            foreach (var (path, label) in paths)
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        // Only files directly inside the directory are added; subdirectories are
                        // not included.
                        AddDirectoryToZip(archive, path, label);
                    }
                    else if (File.Exists(path))
                    {
                        AddFileToZip(archive, path, label);
                    }
                    else
                    {
                        Log.Info($"{path} does not exist and will not be included in log archive");
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    Log.Error($"Failed to zip: {path}. {e.Message}");
                }
            }

            return filePath;
        }

        private static void AddDirectoryToZip(ZipArchive archive, string directory, string label)
        {
            var paths = Directory.GetFiles(directory);
            
            foreach (var path in paths)
            {
                AddFileToZip(archive, path, label);
            }
        }

        private static void AddFileToZip(ZipArchive archive, string file, string label)
        {
            try
            {
                var nameInArchive = Path.GetFileName(file);
                var zipEntry = archive.CreateEntry($"{label}/{nameInArchive}");
                zipEntry.LastWriteTime = File.GetLastWriteTime(file);
                
                // We must explicitly change permissions to group-readable
                zipEntry.ExternalAttributes |= Convert.ToInt32("664", 8) << 16;

                // FileShare.ReadWrite allows reading a file that another process still has open
                // for writing, such as an active log.
                using (var sourceStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var zipStream = zipEntry.Open())
                {
                    sourceStream.CopyTo(zipStream);
                }
            }
            catch (Exception e)
            {
                // A failure on one file is logged, and the rest of the archive is still built.
                Log.Warn($"Failed to add '{file}' to log archive: {e.Message}");
            }
        }
    }
}
