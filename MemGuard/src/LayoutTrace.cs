/*
 * Records layout changes of WinForms controls into a static in-memory list while Enabled is set.
 * Attach subscribes a control tree to location, size and font changes, including children added
 * later. Each change becomes an Event stamped with elapsed time and the current static Sequence,
 * Cause, Focus and OpenSection values, which callers set beforehand to label what is happening.
 * Violations counts bounds or font changes recorded while Cause was "sample" or "paint".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
namespace CynoRen.MemGuard {
    internal static class LayoutTrace {
        /// <summary>
        /// Every field is copied or formatted when the event is recorded, so an event keeps its
        /// values after the control changes again.
        /// </summary>
        public sealed class Event {
            public double FrameMs;
            public long Sequence;
            public string Control = "";
            public string Kind = "";
            public string Cause = "";
            public string Bounds = "";
            public string Font = "";
            public string Focus = "";
            public string Open = "";
        }
        public static bool Enabled;
        public static readonly List<Event> Events = new List<Event>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Guards against subscribing a control twice, which would record each change twice.
        /// Entries are never removed here, so attached controls stay referenced.
        /// </summary>
        private static readonly HashSet<Control> attached = new HashSet<Control>();
        public static long Sequence;
        public static string Cause = "init";
        public static string OpenSection = "";
        public static string Focus = "";
        public static void Record(Control c, string kind) {
            if (!Enabled || c == null)
                return;

            // Bounds is "left,top,width,height". Font is name, size and unit: a 9.75-point font
            // gives its name plus "/9.75Point", and a 10-point one "/10Point".
            Events.Add(new Event {
                FrameMs = clock.Elapsed.TotalMilliseconds,
                Sequence = Sequence,
                Control = Id(c),
                Kind = kind,
                Cause = Cause,
                Bounds = c.Left + "," + c.Top + "," + c.Width + "," + c.Height,
                Font = c.Font == null ? "" : c.Font.Name + "/" + c.Font.Size.ToString("0.##", CultureInfo.InvariantCulture) + c.Font.Unit,
                Focus = Focus,
                Open = OpenSection
            });
        }

        public static string Id(Control c) {
            // Unnamed controls get their type name plus the hex hash code, which tells instances
            // apart within one run only.
            return !string.IsNullOrEmpty(c.Name) ? c.Name : c.GetType().Name + "#" + c.GetHashCode().ToString("x", CultureInfo.InvariantCulture);
        }

        public static void Attach(Control root) {
            // Enabled is checked at attach time, so a tree attached while tracing was off has no
            // handlers and must be attached again after enabling.
            if (!Enabled || root == null || attached.Contains(root))
                return;

            attached.Add(root);
            root.LocationChanged += delegate {
                Record(root, "bounds");
            };
            root.SizeChanged += delegate {
                Record(root, "bounds");
            };
            root.FontChanged += delegate {
                Record(root, "font");
            };
            // Controls added later are attached as they arrive, so the whole tree stays covered.
            root.ControlAdded += delegate(object s, ControlEventArgs e) {
                Attach(e.Control);
            };
            foreach (Control child in root.Controls)
                Attach(child);
        }

        public static int Violations() {
            // Counts bounds or font events recorded while Cause was "sample" or "paint"; other
            // causes and kinds are ignored.
            return Events.Count(e => (e.Kind == "bounds" || e.Kind == "font") && (e.Cause == "sample" || e.Cause == "paint"));
        }
    }
}
