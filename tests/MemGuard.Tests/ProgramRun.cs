/*
 * Starts MemGuard.exe from the test output folder as a child mono process, passing each argument
 * in double quotes. The caller's setup runs last and can change the start info. It collects the
 * exit code, standard output and standard error into one result object.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MemGuard.Tests
{
    /// <summary>Runs MemGuard.exe (copied beside the tests) under Mono the way its user does.</summary>
    internal sealed class ProgramRun
    {
        internal int Code;
        internal string Out = "", Err = "";

        internal static string Exe
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MemGuard.exe"); }
        }

        internal static ProgramRun Start(params string[] args)
        {
            // This short form has no setup and a two-minute limit.
            return Start(null, 120000, args);
        }

        internal static ProgramRun Start(Action<ProcessStartInfo> setup, int timeoutMs, params string[] args)
        {
            var info = new ProcessStartInfo("mono")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            info.Arguments = "\"" + Exe + "\"";
            foreach (string a in args) info.Arguments += " \"" + a + "\"";
            // This is set before the caller's setup runs, so a setup can still change it or add
            // MEMGUARD_TOOL_ROOT.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (setup != null) setup(info);
            var run = new ProgramRun();
            using (Process p = Process.Start(info))
            {
                // Standard error is read in the background while this thread reads standard output
                // to its end, so a child that fills the unread pipe cannot stall both sides.
                var err = p.StandardError.ReadToEndAsync();
                run.Out = p.StandardOutput.ReadToEnd();
                // ReadToEnd returns only once output closes, so the limit counts from then; on
                // expiry the child is killed and the arguments go into the exception.
                if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException("MemGuard " + info.Arguments); }
                // After the timed wait, the untimed WaitForExit also waits for the redirected
                // streams to drain before the exit code is read.
                p.WaitForExit();
                run.Err = err.Result;
                run.Code = p.ExitCode;
            }
            return run;
        }
    }
}
