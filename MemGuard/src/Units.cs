using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    // memory figures are bytes where 1 GB is the binary GiB, as in Task Manager.
    internal static class Units
    {
        /// <summary>
        /// 1 GB here is 1,073,741,824 bytes; 8,375,000,000 bytes shows as 7.8.
        /// </summary>
        public const double Gb = 1024.0 * 1024.0 * 1024.0;

        // the localized unit ГБ/GB.
        public static string Unit { get { return UiText.T("ГБ", "GB"); } }

        // "7.8"; whole numbers from 100 up ("124"). Negative and non-finite
        // values render as the dash.
        public static string Number(double bytes)
        {
            if (double.IsNaN(bytes) || double.IsInfinity(bytes) || bytes < 0) return "—";
            var gb = bytes / Gb;
            // From 100 GB up decimals are dropped; below, one optional decimal, so 8.0 shows as 8.
            return (gb >= 100 ? gb.ToString("0") : gb.ToString("0.#"));
        }

        // the no-break space keeps the figure and its unit on one line.
        public static string WithUnit(double bytes)
        {
            return Number(bytes) + "\u00A0" + Unit;
        }

        public static string Tip { get { return UiText.T("Как в Диспетчере задач Windows: 1 ГБ = 1 073 741 824 байта", "Same as Windows Task Manager: 1 GB = 1,073,741,824 bytes"); } }
    }

    internal sealed class ReceiptView
    {
        public DateTime StartedUtc;
        public string ActionId = "";
        public string Target = "";
        public string State = "";
        public string Result = "";
        public string Reason = "";
        public double BeforeCommitGiB;
        public double? FreedNowGiB;
        public double? Freed30sGiB;
        public double? Freed5mGiB;
    }

    // The last outcome of the update check. `Stage` starts as idle.
    internal sealed class UpdateState
    {
        public DateTime CheckedUtc;
        public string Current = "";
        public string Available = "";
        /// <summary>
        /// Other fields stay empty until a check has run.
        /// </summary>
        public string Stage = "idle";
        public string Reason = "";
        public string Notice = "";
    }

    // ---------------------------------------------------------------------
    // Cooling state: a separate model with its own persistence.
    // ---------------------------------------------------------------------

    // One sampler tick's reading. Each part carries its own timestamp because
    // the two channels refresh at different times.
    internal sealed class CoolingSample
    {
        public DateTime AtUtc;
        public DateTime TempAtUtc;
        public DateTime SvcAtUtc;
        public double? TempC;
        // ok | none | error.
        public string TempState = "none";
        // per service: running | stopped | starting | stopping | none | error.
        // Missing service = none.
        public Dictionary<string, string> Services = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    // Cooling reads that must never stall the memory sampler.
    internal static class Cooling
    {
        public static readonly string[] ServiceNames = { "GCUService", "GCUBridge" };
        /// <summary>
        /// A part older than this is shown as out of date rather than current.
        /// </summary>
        public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(11);
        private const int ServiceProbeMs = 2000;

        // Bounded, never blocking: the WMI read runs on a background thread
        // with a 2s timeout, and every service is `error` unless the read
        // finished in time.
        public static Dictionary<string, string> ProbeServices()
        {
            Dictionary<string, string> found = null;
            var th = new Thread(delegate() { try { found = QueryServices(); } catch { found = null; } });
            th.IsBackground = true;
            th.Start();
            var res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A thread still running after 2 s is abandoned, not stopped; its late result is
            // discarded because done is fixed here.
            bool done = th.Join(ServiceProbeMs) && found != null;
            foreach (var name in ServiceNames)
                res[name] = done ? (found.TryGetValue(name, out var s) ? s : "none") : "error";
            return res;
        }

        // Pending states are kept, never compressed into stopped or running.
        // Paused counts as stopped.
        public static string ServiceState(string wmiState)
        {
            switch ((wmiState ?? "").Trim().ToLowerInvariant())
            {
                case "running": return "running";
                // Paused is folded into stopped, so the stop alarm also fires for a paused
                // service.
                case "stopped": case "paused": return "stopped";
                case "start pending": case "continue pending": return "starting";
                case "stop pending": case "pause pending": return "stopping";
                // Unknown or empty WMI states become error, never running.
                default: return "error";
            }
        }

        private static Dictionary<string, string> QueryServices()
        {
            var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The same 2 s bound applies inside WMI, so the abandoned thread also tends to end.
            var opts = new EnumerationOptions { Timeout = TimeSpan.FromMilliseconds(ServiceProbeMs), ReturnImmediately = true };
            var names = string.Join(" OR ", ServiceNames.Select(n => "Name='" + n + "'"));
            using (var s = new ManagementObjectSearcher(new ManagementScope(@"root\cimv2"), new ObjectQuery("SELECT Name, State FROM Win32_Service WHERE " + names), opts))
                foreach (ManagementObject m in s.Get())
                    using (m)
                    {
                        string name = Convert.ToString(m["Name"], CultureInfo.InvariantCulture) ?? "";
                        string state = Convert.ToString(m["State"], CultureInfo.InvariantCulture) ?? "";
                        found[name] = ServiceState(state);
                    }
            return found;
        }

        // True when a service is seen stopped again within 15 minutes of an
        // earlier stopped observation. Any other state clears the entry.
        public static bool AlarmStep(Dictionary<string, DateTime> alerts, string service, string state, DateTime nowUtc)
        {
            string seen = "cooling-seen:" + service;
            DateTime at;
            // The earlier stop counts only within 15 minutes; an entry older than that does not
            // raise the alarm.
            bool prior = alerts.TryGetValue(seen, out at) && (nowUtc - at).TotalMinutes <= 15;
            if (state == "stopped")
                alerts[seen] = nowUtc;             // refresh on each stopped observe
            else alerts.Remove(seen);
            // The first stopped observation only records the time and returns false; a second
            // within the window returns true.
            return state == "stopped" ? prior : false;
        }

        // The cooling record's JSON fields, without the enclosing braces.
        public static string LogFields(double? tempC, string tempState, DateTime tempAtUtc, Dictionary<string, string> services, DateTime svcAtUtc)
        {
            var sb = new StringBuilder("\"k\":\"cooling\",\"temp_c\":");
            sb.Append(tempC.HasValue ? Json.N(tempC.Value) : "null");
            sb.Append(",\"temp_state\":").Append(Json.S(tempState ?? "error"));
            sb.Append(",\"temp_t\":").Append(Json.T(tempAtUtc)).Append(",\"svc_t\":").Append(Json.T(svcAtUtc));
            string state;
            foreach (var name in ServiceNames)
                sb.Append(",\"svc_").Append(name).Append("\":").Append(Json.S(services != null && services.TryGetValue(name, out state) ? state : "error"));
            return sb.ToString();
        }

        // Reads one cooling log line; null when it is not a cooling record.
        public static CoolingSample Parse(string line)
        {
            // A cheap substring check skips non-cooling lines before the costlier JSON parse.
            if (string.IsNullOrEmpty(line) || line.IndexOf("\"k\":\"cooling\"", StringComparison.Ordinal) < 0) return null;
            var obj = new JavaScriptSerializer().DeserializeObject(line) as Dictionary<string, object>;
            if (obj == null) return null;
            object o;
            var sample = new CoolingSample();
            // A record without a parseable timestamp is dropped; the part timestamps fall back to
            // it below.
            if (!obj.TryGetValue("t", out o) || !DateTime.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out sample.AtUtc)) return null;
            sample.TempAtUtc = Time(obj, "temp_t", sample.AtUtc);
            sample.SvcAtUtc = Time(obj, "svc_t", sample.AtUtc);
            if (obj.TryGetValue("temp_c", out o) && o != null) sample.TempC = Convert.ToDouble(o, CultureInfo.InvariantCulture);
            if (obj.TryGetValue("temp_state", out o) && o != null) sample.TempState = Convert.ToString(o, CultureInfo.InvariantCulture);
            // A present temperature overrides any stored temp_state, so a reading is always ok.
            if (sample.TempC != null) sample.TempState = "ok";
            foreach (var name in ServiceNames)
                sample.Services[name] = obj.TryGetValue("svc_" + name, out o) && o != null ? Convert.ToString(o, CultureInfo.InvariantCulture) : "error";
            return sample;
        }

        private static DateTime Time(Dictionary<string, object> o, string key, DateTime fallback)
        {
            object timeObj;
            DateTime when;
            if (o.TryGetValue(key, out timeObj) && timeObj != null && DateTime.TryParse(
                Convert.ToString(timeObj, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when))
                return when;
            return fallback;
        }

        // Read-only restart recovery: current month, then previous month.
        // Only missing files are ignored.
        public static CoolingSample Load(string logDir, DateTime nowUtc)
        {
            // Near a month start the newest record may be in last month's file, so both are tried
            // in order.
            foreach (var month in new[] { nowUtc, nowUtc.AddMonths(-1) })
            {
                string path = Path.Combine(logDir ?? "", "guard-" + month.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".jsonl");
                CoolingSample last = null;
                // Errors other than a missing file or folder propagate to the caller.
                try { last = LastSample(path); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                if (last != null) return last;
            }
            return null;
        }

        // Reads at most 256 KiB from the end and returns the newest parseable
        // sample. ReadWrite|Delete sharing, since the log may already hold an
        // append handle. Malformed lines are skipped.
        private static CoolingSample LastSample(string path)
        {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // 262144 bytes is 256 KiB; a smaller file is read whole.
                long start = Math.Min(file.Length, 262144L);
                file.Seek(file.Length - start, SeekOrigin.Begin);
                var bytes = new byte[start];
                int count = 0, read;
                while (count < start && (read = file.Read(bytes, count, (int)start - count)) > 0) count += read;
                // The tail may begin mid-line or mid-character; that first fragment fails parsing
                // and is skipped.
                var lines = System.Text.Encoding.UTF8.GetString(bytes, 0, count).Split('\n');
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    CoolingSample sample = null;
                    // A parse exception on one line is treated as not a record, so scanning
                    // continues to older lines.
                    try { sample = Parse(lines[i].Trim()); }
                    catch { sample = null; }
                    if (sample != null) return sample;
                }
            }
            return null;
        }
    }

    // One observed memory state at a chart position. `Known` false when the
    // value is unknown, not zero.
    internal sealed class InsightPoint
    {
        public DateTime Utc;
        /// <summary>
        /// Meaningful only when Known is true; an unknown point keeps zero here.
        /// </summary>
        public double Share;
        public bool Known;
    }

    // One candidate for what is driving memory use right now.
    internal sealed class InsightCulprit
    {
        public string Resource = "";
        public string Family = "";
        public double Share;
        public double Confidence;
        public string Evidence = "";
        public List<InsightPoint> Trend = new List<InsightPoint>();
        public DateTime FromUtc;
        public DateTime ToUtc;
    }

    internal sealed class InsightReport
    {
        public bool Known;
        public bool Partial;
        public bool Calm;
        public InsightCulprit Top;
        public List<InsightCulprit> Others = new List<InsightCulprit>();
        public string Reason = "";
        public string Summary = "";
    }

    // Memory health score parts.
    internal sealed class HealthPart
    {
        public string Name = "";
        public bool Known = true;
        public int Points;
        public int Max;
        public string Hint = "";
    }

    internal sealed class HealthScore
    {
        public bool Known;
        public int Score;
        public List<HealthPart> Parts = new List<HealthPart>();
        public string Raise = "";
    }

    // ---------------------------------------------------------------------
    // Timeline: events with their UTC timestamps, and the moment at a point.
    // ---------------------------------------------------------------------

    internal sealed class TimelineEvent
    {
        public DateTime AtUtc;
        public string Kind = "";
        public int Sev;
        public string Title = "";
        public string Detail = "";
    }

    internal sealed class TimelineMoment
    {
        public DateTime AtUtc;
        public bool Known;
        public DateTime SampleUtc;
        public double CommitPct;
        public List<FamilyRow> Families = new List<FamilyRow>();
        public string Summary = "";
    }
}
