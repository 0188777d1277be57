/*
 * Answers device-claim queries about files and processes on the local machine. Every file query
 * first runs the path through ResolvePath, which turns a leading "~/" into the user profile folder
 * and replaces %NAME% tokens from environment variables. The query then reads the result through
 * FileInfo, FileVersionInfo or a SHA-512 over the file contents. ProcessList collects the names of
 * running processes and skips any process whose name cannot be read. The service and registry
 * queries return false, an empty list or null, and are virtual.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class DefaultOnDemandClaimProvider : IOnDemandClaimProvider
    {
        private static string ResolveEnvironmentVariable(Match match)
        {
            return Environment.ExpandEnvironmentVariables(match.Value);
        }

        private string ResolvePath(string path)
        {
            if (path.StartsWith("~/", StringComparison.InvariantCulture) && path.Length >= 1)
            {
                // Example: "~/docs/a.txt" with profile "/home/u" becomes "/home/u/docs/a.txt";
                // path[1..] keeps the slash after the tilde.
                path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];
            }

            // Matches tokens such as %APPDATA% made of letters, digits, underscores and spaces;
            // each match is expanded on its own, and ExpandEnvironmentVariables leaves an
            // undefined variable unchanged.
            var regex = new Regex("(%[a-zA-Z0-9_ ]+%)");
            return regex.Replace(path, ResolveEnvironmentVariable);
        }

        private FileInfo ResolvedFileInfo(string filePath)
        {
            return new FileInfo(ResolvePath(filePath));
        }

        public long FileSize(string filePath)
        {
            var fileInfo = ResolvedFileInfo(filePath);
            // Returns -1 for a missing file, so callers can tell it apart from an existing empty
            // file of length 0.
            return fileInfo.Exists ? fileInfo.Length : -1;
        }

        public bool FileExists(string filePath)
        {
            return ResolvedFileInfo(filePath).Exists;
        }

        public DateTime FileCreated(string filePath)
        {
            // For a missing file FileInfo returns a fixed default time instead of throwing, and
            // the same holds for FileUpdated.
            return ResolvedFileInfo(filePath).CreationTimeUtc;
        }

        public DateTime FileUpdated(string filePath)
        {
            return ResolvedFileInfo(filePath).LastWriteTimeUtc;
        }

        public string FileVersion(string filePath)
        {
            // GetVersionInfo throws FileNotFoundException for a missing file, and this method does
            // not catch it.
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(ResolvePath(filePath));
            return new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart,
                fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart).ToString();
        }

        public string FileSHA512(string filePath)
        {
            if (!FileExists(filePath))
            {
                return null;
            }

            using SHA512 sha512 = SHA512.Create();
            using FileStream fileStream = File.OpenRead(ResolvePath(filePath));
            var hash = sha512.ComputeHash(fileStream);
            // Converts the 64-byte digest to 128 lowercase hex characters with no dashes.
            return BitConverter.ToString(hash).Replace("-", "").ToLower();
        }

        public virtual bool ProcessRunning(string processName)
        {
            // Compares against ProcessName values, which carry no file extension, so "app.exe"
            // would not match a process that reports "app".
            return ProcessList().Contains(processName);
        }

        public virtual ComparableList ProcessList()
        {
            return new ComparableList(
                Process.GetProcesses()
                    .Select(p =>
                    {
                        try
                        {
                            // Reading ProcessName can throw, for example after the process exits
                            // or when access is denied; such entries become null and are filtered
                            // out below.
                            return p.ProcessName;
                        }
                        catch
                        {
                            // do not have permissions to check process
                            return null;
                        }
                    })
                    .Where(p => p != null)
                    .ToList());
        }

        public virtual bool ServiceRunning(string serviceName)
        {
            return false;
        }

        public virtual ComparableList ServiceList()
        {
            return new ComparableList(new List<string>());
        }

        public virtual bool RegExists(string path)
        {
            return false;
        }

        public virtual string RegQuery(string path)
        {
            return null;
        }
    }
}
