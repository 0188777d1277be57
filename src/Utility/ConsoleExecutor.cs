/*
 * Runs external commands asynchronously and returns their trimmed output, their exit code and
 * whether they timed out. ExecuteShellAsync picks the platform shell and passes it one command
 * string. ExecuteAsync starts the process with both streams redirected and reads them while it
 * waits for the process to exit. On timeout it kills the whole process tree. Two deadlines apply:
 * the timeout itself for the wait, and the timeout plus five seconds for reading output and for
 * waiting after a kill. ProcessResult carries the outcome and formats it for display.
 */
using Shared.Debug;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Utility
{
    public static class ConsoleExecutor
    {
        public static async Task<ProcessResult> ExecuteShellAsync(string arguments, int timeoutMilliseconds = 10_000)
        {
            var cmd = "/bin/sh";
            var commandSwitch = "-c";
            // Windows uses cmd.exe /C; every other detected OS uses /bin/sh -c.
            if (PlatformInformation.DetectOs() == Shared.Debug.OperatingSystem.Windows)
            {
                cmd = "cmd.exe";
                commandSwitch = "/C";
            }

            // The command is wrapped in one pair of double quotes and is not escaped. For example,
            // ls -la becomes -c "ls -la" for /bin/sh.
            return await ExecuteAsync(cmd, $"{commandSwitch} \"{arguments}\"", timeoutMilliseconds);
        }

        public static async Task<ProcessResult>
        ExecuteAsync(string fileName, string arguments, int timeoutMilliseconds = 10_000)
        {
            Log.Debug($"Running '''{fileName} {arguments}''' with timeout {timeoutMilliseconds}ms.");

            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };

            using var process = new Process();
            process.StartInfo = startInfo;
            process.EnableRaisingEvents = false;

            if (!process.Start())
            {
                throw new InvalidOperationException("Failed to start process.");
            }

            // This source allows five seconds more than the wait timeout; a 10000 ms timeout gives
            // 15000 ms. The extra time lets output be read and a killed process be awaited after
            // the first deadline has already fired.
            using var finalCancellationTokenSource = new CancellationTokenSource(timeoutMilliseconds + 5000);

            // Both streams start reading before the wait. Otherwise a child that fills a pipe
            // buffer would block on the write and never exit.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(finalCancellationTokenSource.Token).ConfigureAwait(false);
            var stderrTask = process.StandardError.ReadToEndAsync(finalCancellationTokenSource.Token).ConfigureAwait(false);

            using var cancellationTokenSource = new CancellationTokenSource(timeoutMilliseconds);
            var timedOut = false;

            try
            {
                // When timeoutMilliseconds pass first, this throws OperationCanceledException, and
                // that exception is the only way timedOut becomes true.
                await process.WaitForExitAsync(cancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"Process '''{fileName} {arguments}''' timed out after {timeoutMilliseconds} milliseconds.");
                timedOut = true;

                // Errors while killing or waiting are swallowed, so the result still reports a
                // timeout instead of throwing.
                try
                {
                    if (!process.HasExited)
                    {
                        Log.Debug($"Killing process '''{fileName} {arguments}'''.");
                        // Passing true kills the entire process tree, so commands started by the
                        // shell stop as well as the shell itself.
                        process.Kill(true);
                        await process.WaitForExitAsync(finalCancellationTokenSource.Token).ConfigureAwait(false);
                    }
                }
                catch
                {
                }
            }

            string stdout, stderr;
            try
            {
                // Each read ends when its pipe closes, which normally happens after exit or after
                // the kill above.
                stdout = await stdoutTask;
                stderr = await stderrTask;
            }
            catch (OperationCanceledException) when (timedOut)
            {
                // A process that could not be killed keeps its output open past the final timeout.
                stdout = stderr = "";
            }

            // ExitCode is null after a timeout, because the code of a killed process is not the
            // command's own, and one that could not be killed has none yet.
            var exitCode = timedOut ? null as int? : process.ExitCode;
            
            Log.Debug($"Process '''{fileName} {arguments}''' completed.\n" +
                      $"stdout: {stdout}\n" +
                      $"stderr: {stderr}\n" +
                      $"exit code: {exitCode}\n" +
                      $"timed out: {timedOut}");
            
            // Trim removes the trailing newline that most commands print, as well as any leading
            // whitespace.
            return new ProcessResult
            {
                ExitCode = exitCode,
                StandardOutput = stdout.Trim(),
                StandardError = stderr.Trim(),
                TimedOut = timedOut,
            };
        }

        public class ProcessResult
        {
            public int? ExitCode { get; set; }
            public string StandardOutput { get; set; }
            public string StandardError { get; set; }
            public bool TimedOut { get; set; }

            /// <summary>
            /// Joins stdout, a blank line, stderr, a blank line and a status line. The status line
            /// is "[Process timed out]", or for example "Process has exited with code 0".
            /// </summary>
            public string FullOutput => $"{StandardOutput}{Environment.NewLine}" +
                                        $"{Environment.NewLine}" +
                                        $"{StandardError}{Environment.NewLine}" +
                                        $"{Environment.NewLine}" +
                                        $"{(TimedOut ? "[Process timed out]" : "Process has exited with code " + ExitCode)}";
        }
    }
}
