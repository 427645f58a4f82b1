using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// /selftest: runs every built-in self-check suite in turn, one PASS/FAIL line per check and a
    /// closing count; the exit code is 0 only when nothing failed. A suite that stops on an exception
    /// shows it as FAIL.
    /// </summary>
    internal static class SelfTest
    {
        internal static int Run(Config cfg, TextWriter w)
        {
            Tally t = new Tally(w);
            w = t;
            // A suite that prints its own SKIP lines to the console (GlanceSelfChecks) reaches the
            // output and the count too.
            TextWriter console = Console.Out;
            Console.SetOut(t);
            Action<string, bool> check = (name, ok) => w.WriteLine((ok ? "PASS " : "FAIL ") + name);
            CultureInfo ui = Thread.CurrentThread.CurrentUICulture, fmt = Thread.CurrentThread.CurrentCulture;
            Action<string, Action<string>> suite = (name, body) =>
            {
                // Each suite gets its own folder under the tool profile; they run one after another
                // because they share the global UserState and Modules.
                string dir = Path.Combine(cfg.BaseDir, "selftest", name);
                try
                {
                    Directory.CreateDirectory(dir);
                    // The checks expect a Russian Windows: Russian texts and the decimal comma.
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("ru-RU");
                    Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("ru-RU");
                    body(dir);
                }
                catch (Exception e)
                {
                    w.WriteLine("FAIL " + name + ": " + e.GetType().Name + ": " + e.Message);
                }
                finally { Thread.CurrentThread.CurrentUICulture = ui; Thread.CurrentThread.CurrentCulture = fmt; }
            };
            // The suites that return their failure count print their own PASS/FAIL lines; a count
            // above the FAIL lines they printed (a suite that stops at its first failure) is added.
            Func<Func<int>, int> counted = body =>
            {
                int before = t.Failed, fails = body();
                if (fails > t.Failed - before) t.Failed = before + fails;
                return fails;
            };
            suite("LiveProcsSafety", d => LiveProcsSafety.Checks(check));
            suite("Insight", d => InsightSelfChecks.Run(check));
            suite("InsightIO", d => InsightSelfChecks.RunIO(check, d));
            suite("Tasks", d => TaskSelfChecks.Run(check));
            suite("FamilyKill", d => FamilyKillSelfChecks.Run(check, d));
            suite("UsageReview", d => UsageReviewSelfChecks.Run(check, d));
            suite("Glance", d => GlanceSelfChecks.Run(check, cfg, d));
            suite("Shell", d => ShellSelfChecks.Run(check, cfg, d));
            suite("DHost", d => DHostSelfChecks.Run(check, cfg, d));
            suite("DataSource", d => DataSourceSelfChecks.Run(check, d));
            suite("Guard", d => Guard.SelfChecks(check));
            suite("DiskHealth", d => DiskHealthReader.SelfChecks(check));
            suite("Nvidia", d => NvidiaGpu.SelfChecks(check, name => w.WriteLine("SKIP " + name)));
            suite("Referral", d => ReferralTicket.SelfCheck(check));
            suite("SelfInstall", d => SelfInstallSelfChecks.Run((ok, name) => check(name, ok), d));
            // The updater suite needs a scratch folder that does not exist yet.
            suite("Updater", d => counted(() => UpdaterSelfChecks.Run(w, Path.Combine(d, "scratch"))));
            suite("Timeline", d => counted(() => TimelineSelfChecks.Run(w, d)));
            suite("TimelineUpdateEvents", d => counted(() => TimelineModule.CheckUpdateEvents(w, d)));
            suite("ManualBatch", d => counted(() => ManualBatchSelfChecks.Run(w, d)));
            suite("Contract010", d => counted(() => DomainSelfChecks.Run(w)));
            Console.SetOut(console);
            w.WriteLine("selftest: " + t.Passed + " passed, " + t.Failed + " failed, " + t.Skipped + " skipped");
            w.Flush();
            return t.Failed == 0 ? 0 : 1;
        }

        /// <summary>Passes everything on to the output and counts the PASS and FAIL lines.</summary>
        private sealed class Tally : TextWriter
        {
            private readonly TextWriter inner;
            internal int Passed, Failed, Skipped;
            internal Tally(TextWriter inner) { this.inner = inner; }
            public override System.Text.Encoding Encoding { get { return inner.Encoding; } }
            public override void Write(char value) { inner.Write(value); }
            public override void Write(string value) { inner.Write(value); }
            public override void WriteLine(string value)
            {
                if (value != null && value.StartsWith("PASS ", StringComparison.Ordinal)) Passed++;
                if (value != null && value.StartsWith("FAIL ", StringComparison.Ordinal)) Failed++;
                if (value != null && value.StartsWith("SKIP ", StringComparison.Ordinal)) Skipped++;
                inner.WriteLine(value);
            }
            public override void Flush() { inner.Flush(); }
        }
    }
}
