/*
 * Builds the tray app and dashboard in this process on an STA thread, with user state and config
 * loaded from an empty temporary folder. The tests then drive them with menu clicks, window
 * messages sent straight to a control, and rendering into bitmaps. Private fields are read by
 * reflection. An exception on the STA thread is stored and thrown again on the test thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CynoRen.MemGuard;
using Xunit;

namespace MemGuard.Tests
{
    /// <summary>The live screens of the tray program, built as the program builds them, on an STA thread.</summary>
    public class ScreenTests
    {
        private static void OnSta(Action<Config> body)
        {
            string dir = Path.Combine(Path.GetTempPath(), "memguard-screens-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // Loads from an empty folder, so defaults apply; each call gets a new folder.
                    UserState.Load(dir);
                    body(Config.Load(dir, Path.Combine(dir, "memguard.ini")));
                }
                catch (Exception e) { failure = e; }
            });
            // WinForms controls need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            try { Directory.Delete(dir, true); } catch (IOException) { }
            // The original exception is kept as the inner exception, so its stack trace is not
            // lost.
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        private static Dashboard NewDashboard(Config cfg)
        {
            // No snapshot source and callbacks that do nothing.
            return new Dashboard(() => null, cfg, () => { }, () => { });
        }

        private static T Field<T>(object owner, string name)
        {
            // GetField returns null for a name that does not match, and the call then fails on
            // GetValue.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        [Fact]
        public void TrayMenuOpensTheSectionsOfTheDashboardAndExitClosesIt()
        {
            OnSta(cfg =>
            {
                // Never disposed: the program's stop thread still waits on it after the exit.
                var stop = new EventWaitHandle(false, EventResetMode.ManualReset);
                // Empty arguments give a plain launch by the user.
                var app = new TrayApp(cfg, stop, -1, LaunchArgs.ParseIntent(new string[0]));
                ToolStripItem[] items = Field<NotifyIcon>(app, "icon").ContextMenuStrip.Items.Cast<ToolStripItem>().ToArray();
                // Items are found by ordinal prefix of their text; First throws if none matches.
                Func<string, ToolStripItem> item = text => items.First(i => i.Text.StartsWith(text, StringComparison.Ordinal));
                Dashboard dash = Field<Dashboard>(app, "dash");
                // A plain launch by the user opens the overview.
                Assert.True(dash.Visible);
                // Section 3 is the overview and section 2 holds the tasks.
                Assert.Equal(3, dash.Section);
                item("Задачи").PerformClick();
                Assert.Equal(2, dash.Section);
                item("Показатели").PerformClick();
                Assert.Equal("MemGuard 0.26.0 — MemGuard — показатели ПК", dash.Text);
                ToolStripItem unload = item("Разгрузка фона");
                Assert.Equal("Разгрузка фона: вкл", unload.Text);
                // Each click flips the label between on and off.
                unload.PerformClick();
                Assert.Equal("Разгрузка фона: выкл", unload.Text);
                item("Выход").PerformClick();
                Assert.True(dash.IsDisposed);
                // Set after the exit so the waiting stop thread can end.
                stop.Set();
            });
        }

        [Fact]
        public void TasksSectionTakesTypedSearchWhileANavigationButtonHasFocus()
        {
            OnSta(cfg =>
            {
                using (Dashboard dash = NewDashboard(cfg))
                {
                    _ = dash.Handle; // as TrayApp does before the window is first shown
                    dash.ShowSection(2);
                    dash.Tasks.Refresh();
                    // The keys reach the focused navigation button first, as after a click on it.
                    Button focused = dash.Controls.OfType<ShellNavigation>().Single().Controls.OfType<FlowLayoutPanel>()
                        .SelectMany(p => p.Controls.OfType<Button>()).First();
                    // The current process's PID is typed one digit at a time as the search.
                    string pid = Process.GetCurrentProcess().Id.ToString();
                    foreach (char c in pid)
                    {
                        // WM_CHAR is handed directly to the button's window target, bypassing the
                        // message queue.
                        Message m = Message.Create(focused.Handle, 0x0102 /* WM_CHAR */, (IntPtr)c, IntPtr.Zero);
                        focused.WindowTarget.OnMessage(ref m);
                    }
                    using (var bmp = new Bitmap(900, 700))
                    using (Graphics g = Graphics.FromImage(bmp)) dash.Render(g, bmp.Width, bmp.Height);
                    // Hit targets come from the render; the trailing colon in the prefix keeps PID
                    // 12 from matching row 123.
                    string[] rows = dash.hits.Select(h => h.Value).Where(v => v.StartsWith("task:row:", StringComparison.Ordinal)).ToArray();
                    Assert.NotEmpty(rows);
                    Assert.All(rows, r => Assert.StartsWith("task:row:" + pid + ":", r));
                }
            });
        }

        // The bar is laid out on every paint of the window; a paint that changes its size asks for
        // the next paint, so the window never rests and the bar is never drawn.
        [Fact]
        public void NavigationBarKeepsItsSizeWhenItIsLaidOutAgain()
        {
            OnSta(cfg =>
            {
                using (Dashboard dash = NewDashboard(cfg))
                using (var bmp = new Bitmap(600, 700))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    _ = dash.Handle;
                    dash.ShowSection(1);
                    var nav = dash.Controls.OfType<ShellNavigation>().Single();
                    // Render lays the bar out at width 600 and returns its height.
                    int first = nav.Render(g, 600);
                    int resized = 0;
                    // The handler is attached after the first layout, so only a resize caused by
                    // the second one counts.
                    nav.Resize += delegate { resized++; };
                    Assert.Equal(first, nav.Render(g, 600));
                    Assert.Equal(0, resized);
                    Assert.Equal(first, nav.Height);
                }
            });
        }

        // Back to the overview, the next snapshot must not bring the buttons back for a target it
        // no longer shows.
        [Fact]
        public void MemorySectionOffersNoActionOnceBackToTheOverview()
        {
            OnSta(cfg =>
            {
                using (Dashboard dash = NewDashboard(cfg))
                {
                    dash.Show();
                    dash.ShowSection(3);
                    DHost page = dash.DView.Page;
                    page.OpenMemoryOffer();
                    var memory = (MemoryBody)page.Controls.Find("body-memory", true)[0];
                    var plan = new KillPlan();
                    plan.Items.Add(new KillItem { Name = "x.exe" });
                    // A manual target for x.exe with a plan of one item.
                    page.Actions.Manual.Target = new ManualTarget { Family = "x.exe", Plan = plan };
                    // With a target set, applying details shows the trim button.
                    page.ApplyDetails(new DHostDetails());
                    Assert.True(Field<DButton>(memory, "trim").Visible);
                    // Escape returns to the overview, so the next details must hide both buttons.
                    memory.Escape();
                    page.ApplyDetails(new DHostDetails());
                    Assert.False(Field<DButton>(memory, "trim").Visible);
                    Assert.False(Field<DButton>(memory, "force").Visible);
                }
            });
        }

        [Fact]
        public void TrayTooltipNamesTheVersionOnceAndKeepsWithinTheTrayLimit()
        {
            // The "MemGuard: " prefix is replaced by the version and a dash, so the name appears
            // once.
            Assert.Equal("MemGuard 0.26.0 — Норма 41%", TrayApp.TooltipText("MemGuard: Норма 41%"));
            string tip = TrayApp.TooltipText(new string('x', 100));
            // A 100-character status is cut so the whole tooltip is 63 characters, the NotifyIcon
            // text limit.
            Assert.Equal(63, tip.Length);
            Assert.StartsWith("MemGuard 0.26.0 — xx", tip);
        }
    }
}
