/*
 * Runs an external program without a shell, waits for it to finish and returns its exit code,
 * passing each line the program writes to standard output or standard error through two events.
 * The constructor subscribes a handler to each event that logs non-empty lines at info level, so
 * output is logged even when callers add no handlers of their own; further subscribers receive the
 * same lines.
 */
using PrineRel.Exceptions;
using System;
using System.Diagnostics;

namespace PrineRel.Helpers
{
    public class ConsoleCommandProcessor
    {
        public delegate void ConsoleCommandDataEventHandler(object sender, ConsoleCommandEventArgs e);
        public event ConsoleCommandDataEventHandler OnOutputDataReceived;
        public event ConsoleCommandDataEventHandler OnErrorDataReceived;

        public ConsoleCommandProcessor()
        {
            this.OnOutputDataReceived += (object sender, ConsoleCommandEventArgs e) =>
            {
                // Process raises a last event with null Data when a stream closes; that call and
                // blank lines are not logged.
                if (!string.IsNullOrEmpty(e?.Data))
                {
                    LogHelper.WriteInfo(e.Data);
                }
            };

            // Error output is logged at info level too, not as errors.
            this.OnErrorDataReceived += (object sender, ConsoleCommandEventArgs e) =>
            {
                if (!string.IsNullOrEmpty(e?.Data))
                {
                    LogHelper.WriteInfo(e.Data);
                }
            };
        }
        public virtual int ExecuteCommandLineInBackground(string strCommand, string strCommandParameters = "")
        {
            // Null credentials run the process as the current user, with its window hidden.
            return ExecuteCommandLineInBackground(strCommand, strCommandParameters, null, null, true);
        }
        public virtual int ExecuteCommandLineInBackground(string strCommand, string strCommandParameters, string userName, string userPassword,
                                                                    bool hideWindow = true)
        {
            // UseShellExecute must be false for stream redirection and for starting under other
            // credentials.
            using (Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = strCommand,
                    Arguments = strCommandParameters,
                    CreateNoWindow = hideWindow,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    UserName = userName,
                    PasswordInClearText = userPassword
                },
                EnableRaisingEvents = true
            })
            {
                // Each line is re-raised through this instance's events, read when the line
                // arrives, so handlers added after the start still receive later lines.
                process.OutputDataReceived += (sender, args) => OnDataReceived(sender, args, this.OnOutputDataReceived);
                process.ErrorDataReceived += (sender, args) => OnDataReceived(sender, args, this.OnErrorDataReceived);

                // When Start reports that no new process was started, the command and its
                // parameters are reported in an InstallerException.
                if (!process.Start())
                {
                    throw new InstallerException(
                        "Cannot start process '" + strCommand + "' with parameters '" + strCommandParameters + "'");
                }

                // Asynchronous reads begin before the wait, so neither pipe fills up and blocks
                // the child while WaitForExit waits.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Parameterless WaitForExit also waits for the redirected streams to drain, so
                // every line has been raised before the exit code is returned.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Wraps the line in ConsoleCommandEventArgs and invokes the handler, doing nothing when
        /// the event has no subscribers.
        /// </summary>
        private static void OnDataReceived(object sender, DataReceivedEventArgs args, ConsoleCommandDataEventHandler handler)
        {
            handler?.Invoke(sender, new ConsoleCommandEventArgs { Data = args.Data });
        }
    }

    public class ConsoleCommandEventArgs : EventArgs
    {
        public string Data { get; set; }
    }
}
