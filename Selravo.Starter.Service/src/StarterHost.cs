/*
 * Runs the Starter as a child dotnet process and mirrors its output lines onto this console. On
 * Stop it first asks the child to exit with a stdin line, then kills it if needed. Start must run
 * before Stop, since Stop works on the process Start created; a second Stop returns at once.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Selravo.Starter
{
    /// <summary>
    /// Hosts Selravo.Starter.dll in a child "dotnet" process and relays its stdout and stderr to this
    /// process's console. Used by the Windows service (<see cref="Bootstrap"/>) and, on any OS, from a
    /// console.
    /// </summary>
    internal sealed class StarterHost
    {
        private Process _bootstrapProcess;

        private bool _stopped = false;

        public void Start(string[] args)
        {
            // The child is launched by the relative name "Selravo.Starter.dll", so the working
            // directory is first set to this assembly's folder.
            System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            // Arguments are joined with single spaces as given, so an argument containing spaces
            // reaches the child split unless the caller quoted it.
            var startInfo = new ProcessStartInfo("dotnet", string.Join(" ", new[]{"\"Selravo.Starter.dll\"" }.Concat(args)))
            {
                CreateNoWindow = true,
                ErrorDialog = false,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            _bootstrapProcess = new Process();
            _bootstrapProcess.OutputDataReceived += (sender, e) => { Console.WriteLine(e.Data); };
            _bootstrapProcess.ErrorDataReceived += (sender, e) => { Console.WriteLine(e.Data); };

            _bootstrapProcess.StartInfo = startInfo;
            _bootstrapProcess.Start();
            _bootstrapProcess.BeginErrorReadLine();
            _bootstrapProcess.BeginOutputReadLine();
        }

        public void Stop()
        {
            if (_stopped)
            {
                return;
            }
            _stopped = true;

            try
            {
                // Attempt graceful shutdown
                _bootstrapProcess.StandardInput.WriteLine();
                // The Starter stops when it reads a line on stdin; up to 40 seconds are allowed
                // for that before the kill below.
                _bootstrapProcess.WaitForExit(40000);
            }
            catch (Exception)
            {
                // ignored
            }

            //
            // Otherwise ... kill :-)
            //
            if (!_bootstrapProcess.HasExited)
            {
                _bootstrapProcess.Kill();
            }

            _bootstrapProcess.Dispose();
        }
    }
}
