/*
 * Starts processes in two ways. The OpenUrl overloads hand a URL to the OS shell or to a given
 * browser and turn a Win32Exception into an ErrorMessageException for display.
 * RunProcessAndGetOutput runs a process synchronously, collects stdout and stderr through data
 * events, and returns trimmed stdout, or null on timeout.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Utility
{
    public static class ProcessExecution
    {
        /// <summary>
        /// The maximum number of stdout characters in the info log line; the debug line always has
        /// the full text.
        /// </summary>
        private const int AllowedLogSize = 100;

        /// <summary>
        /// UseShellExecute lets the OS open the URL with its default handler. The method returns
        /// false when Start returns null, which happens when no new process was created for the
        /// request.
        /// </summary>
        public static bool OpenUrl(string url)
        {
            try
            {
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    UseShellExecute = true,
                    ErrorDialog = true
                });

                return process != null;
            }
            catch (Win32Exception e)
            {
                Log.Error($"Something went wrong when launching URL '{url}' with message '{e.Message}'");
                throw new ErrorMessageException(Client.Resources.DisplayMessages.ProcessFailedToStart);
            }
        }

        public static bool OpenUrl(string browserPath, string url, params string[] arguments)
        {
            try
            {
                // The URL is the first argument, and each extra argument follows as its own list
                // entry.
                var startInfo = new ProcessStartInfo
                {
                    FileName = browserPath,
                    ArgumentList = { url },
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    UseShellExecute = true,
                    ErrorDialog = true
                };

                foreach (var argument in arguments)
                {
                    startInfo.ArgumentList.Add(argument);
                }

                var process = Process.Start(startInfo);
                return process != null;
            }
            catch (Win32Exception e)
            {
                Log.Error($"Something went wrong when launching URL '{string.Join(" ", arguments)}' with message '{e.Message}'");
                throw new ErrorMessageException(Client.Resources.DisplayMessages.ProcessFailedToStart);
            }
        }

        /// <summary>
        /// When a ProcessStartInfo is passed, path and args are used only in log messages, and its
        /// redirection and shell settings are overwritten so the events below can capture output.
        /// </summary>
        public static string RunProcessAndGetOutput(string path, string args, ProcessStartInfo processInfo = null, int timeout = 5000, bool onlyLogError = false)
        {
            var watch = new Stopwatch();
            watch.Start();

            processInfo ??= new ProcessStartInfo(path, args);
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardError = true;
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();

            using var process = new Process { StartInfo = processInfo };
            // Each stream signals once at its end, when Data is null, so the count of 2 covers
            // both streams. Not disposed: a stream may still end after this method has returned.
            var complete = new CountdownEvent(2);

            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null)
                {
                    complete.Signal();
                }
                else
                {
                    stdout.AppendLine(e.Data);
                }
            };

            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null)
                {
                    complete.Signal();
                }
                else
                {
                    stderr.AppendLine(e.Data);
                }
            };


            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // WaitForExit returns false while the process is still running. After an exit, output
            // events can still arrive, so the code waits up to half the timeout for both streams
            // to end; 5000 ms gives 2500 ms. If they do not end in time, whatever has been
            // collected so far is returned.
            var result = process.WaitForExit(timeout);

            if (result)
            {
                complete.Wait(timeout / 2);
                watch.Stop();

                var stdoutString = stdout.ToString().Trim();
                // Newlines become a literal \n so that the log entry stays on one line.
                var stdoutLogString = stdoutString.Replace(Environment.NewLine, "\\n").Trim();
                Log.Debug($"Full stdout: {stdoutLogString}");
                
                // For example, 250 characters of stdout are logged as their first 100 characters
                // followed by "...[250]".
                if (stdoutLogString.Length > AllowedLogSize)
                {
                    var size = stdoutLogString.Length;
                    stdoutLogString = $"{stdoutLogString.Substring(0, AllowedLogSize)}...[{size}]";
                }

                // onlyLogError leaves stdout out of the info line, but the debug line above still
                // logs it in full.
                if (!onlyLogError)
                {
                    Log.Info($"'{path} {args}' finished with return code {process.ExitCode}. " +
                             $"stdout: \"{stdoutLogString}\", " +
                             $"stderr: \"{stderr.ToString().Trim()}\", " +
                             $"elapsed: {watch.Elapsed.TotalMilliseconds}ms");
                }
                else
                {                    
                    Log.Info($"'{path} {args}' finished with return code {process.ExitCode}. " +
                             $"stderr: \"{stderr.ToString().Trim()}\", " +
                             $"elapsed: {watch.Elapsed.TotalMilliseconds}ms");
                }

                return stdoutString;
            }

            watch.Stop();
            Log.Warn($"Process '{path} {args}' took longer ({watch.Elapsed.TotalMilliseconds}ms) than " +
                     $"the timeout of {timeout} milliseconds. Killing it.");
            // Only the process itself is killed, not its children. Returning null lets the caller
            // tell a timeout apart from empty output, which is "".
            try { process.Kill(); }
            catch (Exception e) { Log.Warn($"Failed to kill process '{path}'. {e.Message}"); }
            return null;
        }
    }
}
