/*
 * Builds a "mono" command line for a program in the test output folder, with all three standard
 * streams redirected. Start returns the running process for callers that need to manage it. Exit
 * waits for the program and collects everything it printed.
 */
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Starts one of the built programs under Mono, as its users start it.
    /// </summary>
    static class Run
    {
        /// <summary>
        /// The test assembly's folder, where the built programs are expected to be.
        /// </summary>
        internal static string Bin = Path.GetDirectoryName(typeof(Run).Assembly.Location);

        internal static Process Start(string exe, string arguments, string input = null)
        {
            // The program path and its arguments are passed to mono as one string, without
            // quoting.
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(Bin, exe) + " " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Process process = Process.Start(info);
            if (input != null)
            {
                process.StandardInput.Write(input);
                // Closing standard input gives the program end of input after the supplied text.
                process.StandardInput.Close();
            }
            return process;
        }

        internal static int Exit(string exe, string arguments, out string output, string input = null)
        {
            Process process = Start(exe, arguments, input);
            // Output is all of standard output followed by all of standard error, not interleaved.
            output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
