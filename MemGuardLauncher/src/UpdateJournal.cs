/*
 * Holds the launcher's update state as one record: installed, previous and pending versions with
 * their digests, a phase, a token, a highest sequence and a reason. The record is stored as
 * newline-separated text in "update-state.txt" under the given root. Encode writes the version-2
 * form. Read accepts version 1 or 2, returns an empty idle journal when the file is absent, and
 * rejects any record whose fields or phase combination are out of range.
 */
using System;
using System.Globalization;
using System.IO;

namespace CynoRen.MemGuard
{
    // Durable local update state.
    internal sealed class UpdateJournal
    {
        internal string Current = "", Previous = "", Pending = "", Phase = "idle", Token = "",
            Reason = "";
        internal string CurrentDigest = "", PreviousDigest = "", PendingDigest = "";
        internal long MaxSequence;

        /// <summary>
        /// Eleven fields plus a trailing empty string make the text end in "\n", so splitting it
        /// yields the 12 parts Read expects.
        /// </summary>
        internal byte[] Encode()
        {
            string terminator = "\n";
            return UpdateManifest.Utf8.GetBytes(string.Join(terminator,
                "MEMGUARD-STATE-2", Phase, Current, CurrentDigest, Previous, PreviousDigest,
                Pending, PendingDigest, Token, MaxSequence.ToString(CultureInfo.InvariantCulture), Reason, ""));
        }

        internal static UpdateJournal Read(string root)
        {
            string path = Path.Combine(root, "update-state.txt");
            if (!File.Exists(UpdateFiles.PathOf(path))) return new UpdateJournal();
            byte[] bytes = UpdateFiles.Read(path, 4096);
            string text = UpdateManifest.Utf8.GetString(bytes);
            string[] fields = text.Split('\n');
            // Version-1 records lack Reason, giving 11 parts, and they load with an empty Reason.
            bool version_one = fields.Length == 11 && fields[0] == "MEMGUARD-STATE-1" && fields[10] == "";
            if (!version_one && (fields.Length != 12 || fields[0] != "MEMGUARD-STATE-2" || fields[11] != ""))
                throw new InvalidDataException("Повреждён журнал обновления / Update journal damaged");
            UpdateJournal result = new UpdateJournal { Phase = fields[1], Current = fields[2],
                CurrentDigest = fields[3], Previous = fields[4], PreviousDigest = fields[5],
                Pending = fields[6], PendingDigest = fields[7], Token = fields[8],
                MaxSequence = UpdateManifest.Number(fields[9]), Reason = version_one ? "" : fields[10] };
            if (result.Reason != "" && result.Reason != "pending_rejected" &&
                result.Reason != "startup_unconfirmed" && result.Reason != "startup_unknown" &&
                result.Reason != "existing_instance")
                throw new InvalidDataException("Причина обновления / Invalid update reason");
            if (result.Phase != "idle" && result.Phase != "ready" && result.Phase != "trial" &&
                result.Phase != "unknown" && result.Phase != "confirmed" && result.Phase != "rolled_back")
                throw new InvalidDataException("Состояние обновления / Invalid update state");
            CheckPair(result.Current, result.CurrentDigest);
            CheckPair(result.Previous, result.PreviousDigest);
            CheckPair(result.Pending, result.PendingDigest);
            Guid token;
            // The token, if present, must be 32 hex digits in GUID "N" form. The trial, ready and
            // unknown phases require both Pending and Token, while idle, confirmed and rolled_back
            // require both to be empty.
            if (result.MaxSequence < 0 || (result.Token != "" && !Guid.TryParseExact(result.Token, "N", out token)) ||
                ((result.Phase == "trial" || result.Phase == "ready" || result.Phase == "unknown") &&
                 (result.Pending == "" || result.Token == "")) ||
                ((result.Phase == "idle" || result.Phase == "confirmed" || result.Phase == "rolled_back") &&
                 (result.Pending != "" || result.Token != "")))
                throw new InvalidDataException("Несогласованный журнал / Inconsistent update journal");
            return result;
        }

        private static void CheckPair(string version, string digest)
        {
            if (version == "" && digest == "") return;
            Version parsed;
            if (!Version.TryParse(version, out parsed) || parsed.Revision < 0 ||
                parsed.ToString(4) != version || !UpdateFiles.IsHash(digest))
                throw new InvalidDataException("Версия журнала / Invalid journal version");
        }
    }
}
