/*
 * Carries out one startup toggle against an IStartupStore and reports it as a StartupResult.
 * Toggle checks permission, existence and the current state, writes the new value, then reads it
 * back to confirm. Every exception becomes an outcome. The optional log callback sees the result
 * on every path except the early returns for not allowed, already set and unknown value.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CynoRen.MemGuard
{
    internal static class StartupAction
    {
        public static StartupResult Toggle(IStartupStore store, StartupItem it,
            bool on, Action<StartupItem, bool, StartupResult> log)
        {
            var r = new StartupResult();
            if (!it.UserCanChange) { r.Outcome = StartupOutcome.NotAllowed;
                r.Why = "not user-changeable"; return r; }
            try
            {
                // Строка списка могла устареть: перед записью элемент проверяется заново.
                if (!store.Exists(it))
                { r.Outcome = StartupOutcome.Gone; r.Why = "gone"; Log(log, it, on, r); return r; }

                byte[] old;
                r.Before = store.Read(it, out old);
                r.OldHex = StartupApproved.Hex(old);
                var want = on ? StartupState.On : StartupState.Off;
                // Returns without writing or logging, with After mirroring Before.
                if (r.Before == want) { r.Outcome = StartupOutcome.Already;
                    r.After = r.Before; return r; }
                // Непонятное значение не перезаписывается.
                if (r.Before == StartupState.Unknown) { r.Outcome = StartupOutcome.NotAllowed;
                    r.Why = "unknown value"; return r; }

                byte[] written;
                // Success is judged only from the second Read, not from Write returning. it.State
                // changes only on a matching read-back, so on Failed the caller's item keeps its
                // old state.
                store.Write(it, on, out written);
                r.NewHex = StartupApproved.Hex(written);

                byte[] now;
                r.After = store.Read(it, out now);
                if (r.After == want)
                { r.Outcome = StartupOutcome.Done; it.State = r.After; }
                else
                { r.Outcome = StartupOutcome.Failed; r.Why = "read-back mismatch"; }
            }
            catch (UnauthorizedAccessException e) { r.Outcome = StartupOutcome.Denied; r.Why = e.GetType().Name; }
            catch (System.Security.SecurityException e) { r.Outcome = StartupOutcome.Denied; r.Why = e.GetType().Name; }
            catch (COMException e)
            {
                // Only this one HRESULT maps to Denied; any other COM error becomes TaskFailed.
                // Why keeps the code as eight hex digits, for example 0x80070005.
                r.Outcome = e.ErrorCode == unchecked((int)0x80070005)
                    ? StartupOutcome.Denied : StartupOutcome.TaskFailed;
                r.Why = "0x" + e.ErrorCode.ToString("X8",
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e) { r.Outcome = StartupOutcome.Failed; r.Why = e.GetType().Name; }

            // Once the task is marked as denied, UserCanChange is false, so the item is no longer
            // offered for change.
            if (r.Outcome == StartupOutcome.Denied && it.Source == StartupSource.Task)
                it.TaskDenied = true;
            Log(log, it, on, r);
            return r;
        }

        private static void Log(Action<StartupItem, bool, StartupResult> log, StartupItem it,
            bool on, StartupResult r)
        {
            if (log == null) return;
            // A throwing callback is swallowed, so logging cannot alter or replace the returned
            // result.
            try { log(it, on, r); } catch (Exception) { }
        }
    }
}
