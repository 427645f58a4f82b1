/*
 * LiveActions and FixtureActions are two implementations of the same host action set. LiveActions
 * forwards each request to a Dashboard and stores settings through UserState. FixtureActions
 * appends a tag for each request to Attempts and blocks cleanup install and legacy sections. Both
 * build a ManualFlow from a process source, a runner for background work and a callback that
 * delivers completion. DLanguage applies the saved language to the current thread's UI culture,
 * remembering the first culture it saw so "auto" can fall back to it.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Pipes;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
namespace CynoRen.MemGuard {
    /// <summary>
    /// Besides Manual, exposes a second receiver, IndicatorManual, built with the same scheduling
    /// but whose LiveProcs also gets the feed's base directory.
    /// </summary>
    internal sealed class LiveActions : IDHostActions, IIndicatorHostActions {
        private readonly Dashboard dash;
        private readonly ManualFlow manual;
        private readonly ManualBatchReceiver indicatorManual;
        public ManualBatchReceiver IndicatorManual {
            get {
                return indicatorManual;
            }
        }

        public LiveActions(Dashboard dash) {
            this.dash = dash;
            // StartupJournal.Of reads dash.Log through a delegate, so each use sees the
            // dashboard's log at that moment.
            StartupJournal.Of = () => dash.Log;
            // Work runs on a thread-pool thread, and completion is sent back to the dashboard's UI
            // thread with BeginInvoke. It is dropped when the form is disposed or has no handle
            // yet, or when BeginInvoke throws InvalidOperationException because the handle went
            // away between the check and the call.
            manual = new ManualFlow(new LiveProcs(() => dash.Log, null), work => {
                ThreadPool.QueueUserWorkItem(_ => work());
            }, done => {
                try {
                    if (!dash.IsDisposed && dash.IsHandleCreated)
                        dash.BeginInvoke(done);
                } catch (InvalidOperationException) {
                }
            });
            // Same scheduling as Manual. The directory delegate reads dash.Feed.Cfg.BaseDir when
            // LiveProcs calls it, so a later config change is picked up.
            indicatorManual = new ManualBatchReceiver(new LiveProcs(() => dash.Log, () => dash.Feed.Cfg.BaseDir), work => {
                ThreadPool.QueueUserWorkItem(_ => work());
            }, done => {
                try {
                    if (!dash.IsDisposed && dash.IsHandleCreated)
                        dash.BeginInvoke(done);
                } catch (InvalidOperationException) {
                }
            });
        }

        public ManualFlow Manual {
            get {
                return manual;
            }
        }

        public PurgeInstallView CleanupView {
            get {
                return dash.CleanupView;
            }
        }

        public void InstallCleanup() {
            dash.InstallCleanup();
        }

        public void CheckCleanup() {
            dash.CheckCleanup();
        }

        public void RefreshData() {
            dash.Feed.Refresh();
        }

        /// <summary>
        /// The return value only reports whether the mode was stored. The theme is re-resolved,
        /// applied and ThemeChanged raised even when the store failed.
        /// </summary>
        public bool SetTheme(string mode) {
            bool ok = UserState.TrySet("ThemeMode", mode);
            dash.SetTheme(Theme.Resolve());
            if (dash.ThemeChanged != null)
                dash.ThemeChanged();
            return ok;
        }

        public bool SetLanguage(string lang) {
            bool ok = UserState.TrySet("Language", lang);
            // Apply reads the language back from UserState rather than using lang, so the culture
            // follows whatever the store now holds.
            DLanguage.Apply();
            return ok;
        }

        public bool SetSimple(bool simple) {
            return dash.SetSimpleChecked(simple);
        }

        /// <summary>
        /// Succeeds only if MiniOn actually differs after the toggle; with no toggle delegate wired
        /// nothing is called and false is returned.
        /// </summary>
        public bool ToggleMini() {
            if (dash.MiniToggle == null)
                return false;
            bool before = MiniOn;
            dash.MiniToggle();
            return MiniOn != before;
        }

        public bool MiniOn {
            get {
                return dash.MiniOn != null && dash.MiniOn();
            }
        }

        public bool LegacyAvailable {
            get {
                return true;
            }
        }

        public void ShowLegacy(int section) {
            dash.ShowSection(section);
        }

        /// <summary>
        /// Writes HelpSeen only when it is not already "1", so repeated showings don't rewrite the
        /// setting.
        /// </summary>
        public void ExplanationShown() {
            if (UserState.Get("HelpSeen", "0") != "1")
                UserState.TrySet("HelpSeen", "1");
        }
    }
    /// <summary>
    /// Never touches a dashboard: each request adds a tag such as "theme:" plus the mode to
    /// Attempts. Install, legacy and cleanup requests are only recorded, while theme, language and
    /// view settings still go to UserState.
    /// </summary>
    internal sealed class FixtureActions : IDHostActions {
        private readonly ManualFlow manual;
        private bool mini;
        public readonly List<string> Attempts = new List<string>();
        public readonly BlockedProcs Procs = new BlockedProcs();
        public string CleanupCase = "unknown";
        public DateTime CleanupAtUtc;
        public FixtureActions() {
            // Work and completion both run inline on the caller's thread, so a manual flow has
            // finished by the time the call returns.
            manual = new ManualFlow(Procs, work => work(), done => done());
        }

        public ManualFlow Manual {
            get {
                return manual;
            }
        }

        public void RefreshData() {
            Attempts.Add("refresh:fixture");
        }

        public bool SetTheme(string mode) {
            Attempts.Add("theme:" + mode);
            return UserState.TrySet("ThemeMode", mode);
        }

        public bool SetLanguage(string lang) {
            Attempts.Add("language:" + lang);
            return UserState.TrySet("Language", lang);
        }

        public bool SetSimple(bool simple) {
            Attempts.Add("simple:" + simple);
            // Maps true to the stored WindowViewV2 value "compact" and false to "full".
            return UserState.TrySet("WindowViewV2", simple ? "compact" : "full");
        }

        /// <summary>
        /// Always reports success and flips a private flag that MiniOn reads back.
        /// </summary>
        public bool ToggleMini() {
            mini = !mini;
            Attempts.Add("mini:" + mini);
            return true;
        }

        public bool MiniOn {
            get {
                return mini;
            }
        }

        public PurgeInstallView CleanupView {
            get {
                // Built on each read from CleanupCase and CleanupAtUtc with a fixed version string
                // and English text, so set those fields before reading the view.
                return PurgeInstallFixtureCases.View(CleanupCase, "0.26.0", CleanupAtUtc, UiText.English);
            }
        }

        public void InstallCleanup() {
            Attempts.Add("cleanup-install:blocked");
        }

        public void CheckCleanup() {
            Attempts.Add("cleanup-check:fixture");
        }

        public bool LegacyAvailable {
            get {
                return false;
            }
        }

        public void ShowLegacy(int section) {
            Attempts.Add("legacy:" + section + ":blocked");
        }

        public void ExplanationShown() {
            Attempts.Add("explanation-shown");
        }
    }
    internal static class DLanguage {
        private static System.Globalization.CultureInfo windows;

        /// <summary>
        /// On the first call, captures the thread's current UI culture as the fallback. "ru"
        /// selects ru-RU, "en" selects en-US, and any other value, including the default "auto",
        /// restores the captured culture. Only the calling thread's culture changes.
        /// </summary>
        public static void Apply() {
            if (windows == null)
                windows = System.Threading.Thread.CurrentThread.CurrentUICulture;
            var lang = UserState.Get("Language", "auto");
            System.Threading.Thread.CurrentThread.CurrentUICulture = lang == "ru" ? System.Globalization.CultureInfo.GetCultureInfo("ru-RU") : lang == "en" ? System.Globalization.CultureInfo.GetCultureInfo("en-US") : windows;
        }
    }
}
