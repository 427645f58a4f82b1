/*
 * Reads a JSON status file about the Windows cache cleanup and reduces it to one PurgeView state
 * plus a display sentence. Read loads the file as UTF-8 and turns file errors into NoData or
 * ReadError. Parse checks the JSON, requires a check time, tests how fresh it is, and only then
 * trusts the enabled flag. Text chooses the sentence from the final state, while Detail keeps a
 * short tag saying why that state was chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace CynoRen.MemGuard {
// The status of the Windows working-memory cleanup. What is known is whether the feature
// was switched on and how recently the machine last checked it.
internal enum PurgeView { Scheduled, Off, NoData, Stale, Unknown, ReadError }

internal sealed class PurgeStatus {
    public PurgeView State = PurgeView.NoData;
    public DateTime CheckedUtc = DateTime.MinValue;
    public DateTime LastPurgeUtc = DateTime.MinValue;
    public double LastFreedGiB = double.NaN;
    public string Detail = "";

    public string Text() {
        switch (State) {
        case PurgeView.Scheduled: return UiText.T("Очистка кэша Windows: работает по расписанию", "Windows cache cleanup: running on a schedule");
        case PurgeView.Off: return UiText.T("Плановая очистка кэша выключена", "Scheduled cache cleanup is off");
        case PurgeView.Stale: return UiText.T("Давно не было проверки очистки", "Cleanup has not been checked recently");
        case PurgeView.ReadError: return UiText.T("Не получилось прочитать состояние очистки", "Could not read the cleanup status");
        // Unknown and ReadError show the same sentence; only Detail tells them apart.
        case PurgeView.Unknown: return UiText.T("Не получилось прочитать состояние очистки", "Could not read the cleanup status");
        default: return UiText.T("Нет данных о плановой очистке", "No scheduled cleanup data");
        }
    }

    public static PurgeStatus Parse(string json, DateTime nowUtc) {
        var s = new PurgeStatus();
        Dictionary<string, object> d;
        try { d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>; }
        catch (Exception) { s.State = PurgeView.ReadError; s.Detail = "invalid-json"; return s; }
        // The JSON can parse yet not be an object (an array or a bare value), which leaves the
        // cast null.
        if (d == null) { s.State = PurgeView.ReadError; s.Detail = "invalid-json"; return s; }

        DateTime checkedUtc;
        // Without checked_utc the status cannot be aged, so it is rejected as a read error.
        if (!TimeOf(d, "checked_utc", out checkedUtc)) { s.State = PurgeView.ReadError; s.Detail = "invalid-time"; return s; }
        s.CheckedUtc = checkedUtc;

        DateTime last;
        // These two fields are optional; if last_freed_gib does not convert, it stays NaN.
        if (TimeOf(d, "last_purge_utc", out last)) s.LastPurgeUtc = last;
        object freed;
        if (d.TryGetValue("last_freed_gib", out freed) && freed != null) {
            try { s.LastFreedGiB = Convert.ToDouble(freed, CultureInfo.InvariantCulture); } catch (Exception) { }
        }

        // Up to two minutes in the future is tolerated as clock skew. Older than fifteen minutes
        // counts as Stale: a check 16 minutes ago gives age 960 > 900. Stale is decided before
        // enabled is read.
        double age = (nowUtc - checkedUtc).TotalSeconds;
        if (age < -120) { s.State = PurgeView.Unknown; s.Detail = "future"; return s; }
        if (age > 900) { s.State = PurgeView.Stale; return s; }

        object enabled;
        // Only a JSON boolean counts; the string "true" deserializes as a string and gives
        // Unknown.
        if (!d.TryGetValue("enabled", out enabled) || !(enabled is bool)) { s.State = PurgeView.Unknown; s.Detail = "enabled-unknown"; return s; }
        s.State = (bool)enabled ? PurgeView.Scheduled : PurgeView.Off;
        return s;
    }

    static bool TimeOf(Dictionary<string, object> d, string key, out DateTime t) {
        t = DateTime.MinValue;
        object v;
        if (!d.TryGetValue(key, out v) || !(v is string)) return false;
        // A time without an offset is taken as UTC, and every time is converted to UTC.
        return DateTime.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t);
    }

    /// <summary>
    /// Every exception is caught, so callers always get a status object.
    /// </summary>
    public static PurgeStatus Read(string path, DateTime nowUtc) {
        try { return Parse(File.ReadAllText(path, Encoding.UTF8), nowUtc); }
        catch (FileNotFoundException) { return new PurgeStatus { State = PurgeView.NoData, Detail = "missing" }; }
        catch (DirectoryNotFoundException) { return new PurgeStatus { State = PurgeView.NoData, Detail = "missing" }; }
        catch (UnauthorizedAccessException) { return new PurgeStatus { State = PurgeView.ReadError, Detail = "access-denied" }; }
        catch (Exception e) { return new PurgeStatus { State = PurgeView.ReadError, Detail = e.GetType().Name }; }
    }
}
}
