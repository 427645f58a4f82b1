/*
 * Runs update checks, staging and base installs, both when a user asks and from a background timer
 * that reschedules itself, and reports each outcome as an UpdateState snapshot. LocalUpdater first
 * checks eligibility: the user token, the session, install paths, the journal and the active
 * manifest must all agree. It then gets a candidate from an HTTP channel or from a local source
 * directory, has UpdateStore stage it, and publishes a notice code. The `operation` flag is taken
 * with CompareExchange, so a manual Execute and an automatic run never overlap. A timer tick that
 * finds the flag busy is replayed later by FinishOperation. After Dispose sets `stopped`, every
 * path stops writing state.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Management;
using System.Security.Cryptography;
namespace CynoRen.MemGuard
{
    internal sealed class LocalUpdater : IUpdater, IDisposable
    {
        /// <summary>
        /// Scheduling delays in milliseconds, measured on the automaticNow clock. The first check
        /// runs 20 s after StartAutomatic. A run that finds no newer release waits one hour. Every
        /// other outcome that does not finish the schedule waits ten minutes.
        /// </summary>
        internal const int AutomaticFirstMilliseconds = 20000;
        internal const int AutomaticSuccessMilliseconds = 3600000;
        internal const int AutomaticRetryMilliseconds = 600000;
        private readonly object sync = new object();
        private readonly UpdateStore store;
        private readonly CancellationTokenSource automaticCancellation = new CancellationTokenSource();
        private readonly CancellationToken automaticToken;
        private readonly Stopwatch automaticClock = Stopwatch.StartNew();
        /// <summary>
        /// An int so Interlocked and Volatile can read it outside the lock: 0 while running, 1 once
        /// Dispose has begun.
        /// </summary>
        private int stopped;
        /// <summary>
        /// Makes sure automaticCancellation is disposed once, by Dispose or by the FinishOperation
        /// that ends the last running operation.
        /// </summary>
        private int cancellationDisposed;
        private bool automaticStarted;
        private bool automaticEnabled;
        /// <summary>
        /// Set when a due tick found `operation` busy; FinishOperation reads it to replay the tick.
        /// </summary>
        private bool automaticDeferred;
        /// <summary>
        /// Absolute due time in automaticNow units, which by default are milliseconds since
        /// construction on automaticClock.
        /// </summary>
        private long automaticDue;
        private Timer automaticTimer;
        private UpdateTransport automaticChannel;
        private Func<bool> automaticEligible;
        private Func<long> automaticNow;
        private Func<Action, bool> automaticQueue;
        /// <summary>
        /// 0 when idle, 1 while a Check, Stage, InstallBase or automatic run holds the single
        /// update slot.
        /// </summary>
        private int operation;
        private UpdateState state;
        /// <summary>
        /// Read under the lock so the value is consistent with concurrent rescheduling.
        /// </summary>
        internal long AutomaticDueForChecks
        {
            get { lock (sync) { return automaticDue; } }
        }
        internal bool AutomaticEnabledForChecks
        {
            get { lock (sync) { return automaticEnabled; } }
        }
        /// <summary>
        /// Returns true only if every condition holds. The token must be admitted, the session
        /// interactive, and the process neither tooling nor an isolated instance. The candidate
        /// root must equal expectedRoot, and dataDirectory must be root\data. The installation id
        /// and running version must match the journal, and the journal must be in a settled phase.
        /// The executable must be versions\&lt;current&gt;\MemGuard.exe, and that directory's
        /// manifest must match the journal digest and version. Any exception counts as not
        /// eligible.
        /// </summary>
        internal static bool EligibleGui(
            UpdateStore candidate,
            string executable,
            string dataDirectory,
            string expectedRoot,
            int elevationType,
            bool isSystem,
            bool interactive,
            bool tooling,
            bool isolatedInstance)
        {
            if (candidate == null || !UserTokenAdmission.Allows(elevationType, isSystem)
                || !interactive || tooling || isolatedInstance) return false;
            try
            {
                // Trailing separators are trimmed so that "C:\App\" and "C:\App" compare equal;
                // the comparison ignores case, as Windows paths do.
                string expected = UpdateFiles.PathOf(expectedRoot).TrimEnd('\\', '/');
                string completeRoot = candidate.Root.TrimEnd('\\', '/');
                if (!string.Equals(completeRoot, expected, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(UpdateFiles.PathOf(dataDirectory).TrimEnd('\\', '/'),
                        Path.Combine(expected, "data"), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(UpdateStore.ExistingInstallationId(expected),
                        candidate.InstallationId, StringComparison.Ordinal)) return false;
                UpdateJournal journal = UpdateJournal.Read(expected);
                // startup_unknown, or a phase such as trial or unknown, means the last launch
                // outcome is unresolved, so automatic updating is refused.
                if (journal.Reason == "startup_unknown"
                    || (journal.Phase != "confirmed" && journal.Phase != "ready"
                        && journal.Phase != "rolled_back")
                    || journal.Current != candidate.RunningVersion.ToString(4)) return false;
                string versionDirectory = Path.Combine(expected, "versions", journal.Current);
                if (!string.Equals(UpdateFiles.PathOf(executable),
                    Path.Combine(versionDirectory, "MemGuard.exe"),
                    StringComparison.OrdinalIgnoreCase)) return false;
                // The manifest is read with the store's public key and must agree with the journal
                // on both digest and version.
                UpdateManifest active = UpdateManifest.Read(versionDirectory, candidate.PublicKey);
                return active.Digest == journal.CurrentDigest && active.Version == journal.Current;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Gathers the live process facts and hands them to EligibleGui: entry assembly path, token
        /// elevation, interactivity, whether a tool profile root is set, and whether an instance
        /// name was given. A missing entry assembly, write effects being off, an unreadable token
        /// or any exception all give false.
        /// </summary>
        private bool EligibleCurrentGui(string dataDirectory)
        {
            try
            {
                Assembly entry = Assembly.GetEntryAssembly();
                return entry != null && UpdateEffects.MayWrite
                    && UserTokenAdmission.TryReadCurrent(out int elevationType, out bool isSystem)
                    && EligibleGui(store, entry.Location, dataDirectory, UpdateTrust.Root,
                        elevationType, isSystem, Environment.UserInteractive,
                        ToolProfile.Root != null, Program.Instance.Length > 0);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// The closure is kept and re-run before every automatic run. If eligibility is later lost,
        /// RunAutomatic finishes and disables the schedule. An empty Source selects the public HTTP
        /// channel; otherwise the local source is used and the channel is null.
        /// </summary>
        internal bool StartAutomaticForGui(string dataDirectory)
        {
            Func<bool> eligible = () => EligibleCurrentGui(dataDirectory);
            if (!eligible()) return false;
            return StartAutomatic(store.Source == "" ?
                new UpdateTransport("https://updates.example/",
                    new HttpUpdateChannelFetch()) : null, eligible);
        }
        /// <summary>
        /// Production wiring: the clock is the stopwatch, work goes to the thread pool, and a real
        /// timer is armed.
        /// </summary>
        internal bool StartAutomatic(
            UpdateTransport publicChannel,
            Func<bool> eligible)
        {
            return StartAutomatic(publicChannel, eligible, () => automaticClock.ElapsedMilliseconds,
                action => ThreadPool.QueueUserWorkItem(delegate { action(); }), true);
        }
        /// <summary>
        /// Injectable overload: tests or hosts can supply the clock and queue, and with armTimer
        /// false they call AutomaticTick themselves.
        /// </summary>
        internal bool StartAutomatic(
            UpdateTransport publicChannel,
            Func<bool> eligible,
            Func<long> now,
            Func<Action, bool> queue,
            bool armTimer)
        {
            if (eligible == null || now == null || queue == null)
                throw new ArgumentNullException("automatic update dependencies");
            // Returns false without touching shared state when already stopped or not currently
            // eligible.
            if (Volatile.Read(ref stopped) != 0 || !eligible()) return false;
            // A null channel is accepted only when a local source directory is configured.
            if (store.Source == "" && publicChannel == null)
                throw new ArgumentNullException("publicChannel");
            lock (sync)
            {
                if (stopped != 0) return false;
                // Calling again returns true but keeps the first call's dependencies. A schedule
                // disabled by RunAutomatic is not re-enabled here.
                if (automaticStarted) return true;
                automaticChannel = publicChannel;
                automaticEligible = eligible;
                automaticNow = now;
                automaticQueue = queue;
                // Example: if now() is 5000, the first check is due at 25000.
                automaticDue = now() + AutomaticFirstMilliseconds;
                automaticStarted = true;
                automaticEnabled = true;
                // The timer is created disarmed and only armed by ArmAutomaticLocked below. Its
                // callback therefore cannot run before the fields above are set.
                if (armTimer)
                    automaticTimer = new Timer(delegate { AutomaticTick(); }, null,
                        Timeout.Infinite, Timeout.Infinite);
                ArmAutomaticLocked();
                return true;
            }
        }
        /// <summary>
        /// Caller must hold sync. The delay is clamped to 0..int.MaxValue because Timer.Change
        /// takes an int. For example, due 25000 at now 5000 arms 20000 ms, and an overdue time arms
        /// 0, firing at once. The period is Infinite, so each run must re-arm explicitly.
        /// </summary>
        private void ArmAutomaticLocked()
        {
            if (stopped != 0 || !automaticEnabled || automaticTimer == null) return;
            long delay = Math.Max(0, automaticDue - automaticNow());
            automaticTimer.Change((int)Math.Min(int.MaxValue, delay), Timeout.Infinite);
        }
        /// <summary>
        /// Returns true only when RunAutomatic was queued. An early call just re-arms for the
        /// remaining time. If another operation holds the slot, the tick is marked deferred and
        /// FinishOperation replays it. Otherwise the tick takes the slot itself, and RunAutomatic's
        /// finally releases it.
        /// </summary>
        internal bool AutomaticTick()
        {
            Func<Action, bool> queue;
            lock (sync)
            {
                if (stopped != 0 || !automaticEnabled) return false;
                if (automaticNow() < automaticDue)
                {
                    ArmAutomaticLocked();
                    return false;
                }
                if (Interlocked.CompareExchange(ref operation, 1, 0) != 0)
                {
                    automaticDeferred = true;
                    return false;
                }
                automaticDeferred = false;
                queue = automaticQueue;
            }
            bool started = false;
            // A throwing queue is treated the same as one that declined the work.
            try { started = queue(RunAutomatic); }
            catch
            {
            }
            // Nothing was queued, so the slot taken above must be released here. The check is
            // retried ten minutes later.
            if (!started)
            {
                PublishAutomatic("U-review", "error", "");
                lock (sync)
                    if (stopped == 0 && automaticEnabled)
                {
                    automaticDue = automaticNow() + AutomaticRetryMilliseconds;
                    ArmAutomaticLocked();
                }
                FinishOperation();
            }
            return started;
        }
        /// <summary>
        /// Ignored after Dispose. An empty notice, meaning a quiet idle result, does not overwrite
        /// U-applied or U-rollback; it only refreshes CheckedUtc, so those messages stay visible.
        /// Any other notice replaces stage and availability and clears Reason.
        /// </summary>
        private void PublishAutomatic(string notice, string stage, string available)
        {
            lock (sync)
            {
                if (stopped != 0) return;
                if (notice == "" && (state.Notice == "U-applied"
                    || state.Notice == "U-rollback"))
                {
                    state.CheckedUtc = DateTime.UtcNow;
                    return;
                }
                state.Notice = notice;
                state.Stage = stage;
                state.Available = available;
                state.Reason = "";
                state.CheckedUtc = DateTime.UtcNow;
            }
        }
        /// <summary>
        /// A non-empty Pending means a staged update already awaits the next launch; it is
        /// published as U-wait with that version.
        /// </summary>
        private bool PublishPending(UpdateJournal journal)
        {
            if (journal.Pending == "") return false;
            PublishAutomatic("U-wait", "ready", journal.Pending);
            return true;
        }
        /// <summary>
        /// Ends in one of two ways. If `finish` is set, the schedule is disabled: a staged or
        /// pending update, or lost eligibility. Otherwise the next run is rescheduled after
        /// `delay`, which is the retry interval unless no newer release was found. `noNew`
        /// separates the "no newer release" InvalidOperationException from all others.
        /// </summary>
        private void RunAutomatic()
        {
            long delay = AutomaticRetryMilliseconds;
            bool finish = false;
            bool noNew = false;
            try
            {
                if (Volatile.Read(ref stopped) != 0) return;
                automaticToken.ThrowIfCancellationRequested();
                // Losing eligibility disables the schedule for the rest of this instance's life.
                if (!automaticEligible()) { finish = true; return; }
                UpdateJournal snapshot;
                try
                {
                    // A cold host must not contact the public channel while
                    // a verified local update is pending.
                    snapshot = store.AutomaticBaseSnapshot();
                }
                catch
                {
                    PublishAutomatic("U-review", "error", "");
                    // `finish` stays false here, so finally reschedules after the retry interval.
                    return;
                }
                if (PublishPending(snapshot))
                {
                    finish = true;
                    return;
                }
                UpdateStore source = store;
                if (store.Source == "")
                {
                    // The validator callback throws to abort the download when the candidate is
                    // not newer; it sets noNew first so the catch can recognise that case. The
                    // returned directory becomes the source of a fresh UpdateStore used only for
                    // staging.
                    string directory = automaticChannel.Download(store.Root, store.PublicKey,
                        delegate (UpdateManifest candidate)
                        {
                            if (!store.IsNewCandidate(candidate))
                            {
                                noNew = true;
                                throw new InvalidOperationException(
                                    "Нового выпуска нет / No newer release");
                            }
                        }, automaticToken);
                    automaticToken.ThrowIfCancellationRequested();
                    // Returning after Dispose skips rescheduling, because finally checks
                    // `stopped`.
                    if (Volatile.Read(ref stopped) != 0) return;
                    source = new UpdateStore(store.Root, directory, store.PublicKey,
                        store.InstallationId, store.RunningVersion.ToString(4));
                }
                else
                {
                    // With a local source, the manifest is read only to decide newness; staging
                    // goes through `store` itself.
                    UpdateManifest fileCandidate = UpdateManifest.Read(store.Source,
                        store.PublicKey);
                    if (!store.IsNewCandidate(fileCandidate))
                    {
                        noNew = true;
                        throw new InvalidOperationException(
                            "Нового выпуска нет / No newer release");
                    }
                }
                automaticToken.ThrowIfCancellationRequested();
                if (Volatile.Read(ref stopped) != 0) return;
                UpdateManifest manifest = source.Stage(automaticToken);
                automaticToken.ThrowIfCancellationRequested();
                PublishAutomatic("U-wait", "ready", manifest.Version);
                finish = true;
            }
            catch (OperationCanceledException)
            {
                if (Volatile.Read(ref stopped) == 0)
                    PublishAutomatic("U-net", "error", "");
            }
            catch (HttpRequestException)
            {
                PublishAutomatic("U-net", "error", "");
            }
            catch (UpdateChannelUnavailableException)
            {
                PublishAutomatic("U-net", "error", "");
            }
            catch (CryptographicException)
            {
                PublishAutomatic("U-refused", "error", "");
            }
            catch (InvalidDataException)
            {
                PublishAutomatic("U-refused", "error", "");
            }
            catch (UnauthorizedAccessException)
            {
                PublishAutomatic("U-space", "error", "");
            }
            catch (IOException)
            {
                PublishAutomatic("U-space", "error", "");
            }
            catch (InvalidOperationException)
            {
                // Re-reads the journal for no newer release. A pending update finishes the
                // schedule. A rolled_back phase is published as U-rollback. Otherwise an empty
                // notice is published, which keeps an applied or rollback message. The next check
                // waits one hour.
                if (noNew)
                {
                    try
                    {
                        UpdateJournal later = store.AutomaticBaseSnapshot();
                        if (PublishPending(later)) finish = true;
                        else
                        {
                            if (later.Phase == "rolled_back")
                                PublishAutomatic("U-rollback", "rolled_back", "");
                            else
                                PublishAutomatic("", "idle", "");
                            delay = AutomaticSuccessMilliseconds;
                        }
                    }
                    catch
                    {
                        PublishAutomatic("U-review", "error", "");
                    }
                }
                else
                {
                    PublishAutomatic("U-review", "error", "");
                }
            }
            catch
            {
                PublishAutomatic("U-review", "error", "");
            }
            finally
            {
                // Scheduling is skipped once stopped or disabled. The slot is still released
                // afterwards in every case.
                lock (sync)
                    if (stopped == 0 && automaticEnabled)
                {
                    automaticDeferred = false;
                    if (finish)
                    {
                        automaticEnabled = false;
                        // The timer is only disarmed here; Dispose disposes it.
                        if (automaticTimer != null)
                            automaticTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    else
                    {
                        automaticDue = automaticNow() + delay;
                        ArmAutomaticLocked();
                    }
                }
                FinishOperation();
            }
        }
        private void DisposeAutomaticCancellation()
        {
            // Exchange lets exactly one of Dispose and FinishOperation dispose the source.
            if (Interlocked.CompareExchange(ref cancellationDisposed, 1, 0) == 0)
                automaticCancellation.Dispose();
        }
        /// <summary>
        /// Releases the slot before replaying a deferred tick, so the replay can take it. The
        /// deferred flag is read and cleared under the lock. If Dispose ran while an operation held
        /// the slot, Dispose did not dispose the cancellation source, so it is disposed here.
        /// </summary>
        private void FinishOperation()
        {
            Interlocked.Exchange(ref operation, 0);
            bool runNow;
            lock (sync)
            {
                runNow = automaticDeferred && automaticEnabled && stopped == 0;
                automaticDeferred = false;
            }
            if (Volatile.Read(ref stopped) != 0)
                DisposeAutomaticCancellation();
            else
            {
                // The timer may have expired while a user-started install was
                // running. Without this recovery it would stay silent forever.
                if (runNow) AutomaticTick();
            }
        }
        /// <summary>
        /// Idempotent through Exchange on `stopped`. Disables scheduling, disposes the timer
        /// outside the lock, and cancels in-flight work. The cancellation source is disposed now
        /// only if no operation is running.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref stopped, 1) != 0) return;
            Timer timer;
            lock (sync)
            {
                automaticEnabled = false;
                automaticDeferred = false;
                timer = automaticTimer;
                automaticTimer = null;
            }
            if (timer != null) timer.Dispose();
            // Cancel can throw AggregateException from registered callbacks; it is ignored so
            // Dispose completes.
            try { automaticCancellation.Cancel(); }
            catch (AggregateException) { }
            if (Volatile.Read(ref operation) == 0) DisposeAutomaticCancellation();
        }
        internal LocalUpdater(string localSource) : this(localSource,
            ReleaseVersion.Normalize("0.26.0"))
        {
        }
        /// <summary>
        /// Binds to UpdateTrust.Root and an embedded public key. When writes are allowed the
        /// installation id comes from StableInstallationId, otherwise only ExistingInstallationId
        /// is read.
        /// </summary>
        private LocalUpdater(string localSource, string normalizedVersion)
            : this(UpdateTrust.Root, localSource,
                "RUNTMSAAAABMIhD4QhKVgEGId728FMNzzrxrbPYkGcp+j5GWeKmaevgOwQ2oQxGVkLP77npEoPkS/VomMBXpy36V48/IXeuM",
                UpdateEffects.MayWrite ?
                    UpdateStore.StableInstallationId(UpdateTrust.Root) :
                    UpdateStore.ExistingInstallationId(UpdateTrust.Root),
                normalizedVersion)
        {
        }
        /// <summary>
        /// Seeds the state from the journal. startup_unknown gives an error with U-review.
        /// rolled_back gives a reason by journal reason, with U-rollback only for
        /// startup_unconfirmed when the journal's current equals the running version. unknown or
        /// trial gives an error with no notice, and ready gives ready. An unreadable journal gives
        /// an error naming the exception type.
        /// </summary>
        internal LocalUpdater(string root, string source, string publicKey,
            string installationId, string currentVersion)
        {
            currentVersion = ReleaseVersion.Normalize(currentVersion);
            // Manual Stage and automatic runs share this one token, so Dispose cancels both.
            automaticToken = automaticCancellation.Token;
            store = new UpdateStore(root, source, publicKey, installationId, currentVersion);
            state = new UpdateState { Current = currentVersion };
            try
            {
                UpdateJournal journal = UpdateJournal.Read(root);
                state.Available = journal.Pending;
                if (journal.Reason == "startup_unknown")
                {
                    state.Stage = "error";
                    state.Notice = "U-review";
                    state.Reason = "Исход запуска ещё не известен / Startup outcome unknown";
                }
                else if (journal.Phase == "rolled_back")
                {
                    state.Stage = "rolled_back";
                    state.Reason = journal.Reason == "pending_rejected"
                        ? "Обновление отклонено проверкой; запущена прежняя версия / " +
                          "Pending update rejected; previous version restored"
                        : "Новый запуск не подтверждён; возвращена прежняя версия / " +
                          "Startup unconfirmed; previous version restored";
                    if (journal.Reason == "startup_unconfirmed" && journal.Current == currentVersion)
                        state.Notice = "U-rollback";
                }
                else if (journal.Phase == "unknown" || journal.Phase == "trial")
                {
                    state.Stage = "error";
                    state.Reason = "Исход запуска ещё не известен / Startup outcome unknown";
                }
                else if (journal.Phase == "ready") state.Stage = "ready";
            }
            catch (Exception exception)
            {
                state.Stage = "error";
                state.Reason = "Журнал обновления не прочитан / Update journal unreadable: " +
                               exception.GetType().Name;
            }
        }
        /// <summary>
        /// Returns a copy taken under the lock, so callers see consistent fields and cannot change
        /// live state.
        /// </summary>
        public UpdateState State
        {
            get
            {
                lock (sync)
                    return new UpdateState
                    {
                        Current = state.Current, Available = state.Available,
                        Stage = state.Stage, Reason = state.Reason,
                        Notice = state.Notice, CheckedUtc = state.CheckedUtc
                    };
            }
        }
        public UpdateState Check()
        {
            return Execute(0, null);
        }
        public UpdateState Stage()
        {
            return Execute(1, null);
        }
        internal UpdateState InstallBase(string releaseDirectory)
        {
            return Execute(2, releaseDirectory);
        }
        /// <summary>
        /// operationKind is 0 for check, 1 for stage and 2 for base install. If writes are off, the
        /// updater has stopped, or another operation holds the slot, the current state is returned
        /// without waiting.
        /// </summary>
        private UpdateState Execute(int operationKind, string releaseDirectory)
        {
            if (!UpdateEffects.MayWrite) return State;
            if (Volatile.Read(ref stopped) != 0 ||
                Interlocked.CompareExchange(ref operation, 1, 0) != 0) return State;
            UpdateManifest manifest;
            try
            {
                lock (sync)
                    if (stopped != 0) return State;
                    else if (state.Stage != "rolled_back") state.Notice = "";
                try
                {
                    manifest = operationKind == 2 ? store.InstallBase(releaseDirectory)
                        : operationKind == 1 ? store.Stage(automaticToken) : store.Check();
                    lock (sync) if (stopped == 0)
                    {
                        state.Available = manifest.Version;
                        state.Stage = operationKind == 2 ? "applied" : operationKind == 1 ? "ready" : "idle";
                        state.Notice = operationKind == 1 ? "U-wait" : "";
                        state.Reason = operationKind == 2 ? "Базовая версия установлена / Base version installed"
                            : operationKind == 1 ? "Будет установлено при следующем запуске / Ready for next launch"
                            : "Есть проверенное обновление / Verified update available";
                    }
                }
                catch (InvalidOperationException exception)
                {
                    lock (sync) if (stopped == 0)
                        if (state.Stage != "rolled_back")
                        {
                            state.Stage = "idle";
                            state.Reason = exception.Message;
                        }
                }
                catch (Exception exception)
                {
                    lock (sync) if (stopped == 0) { state.Stage = "error"; state.Reason = "Обновление не принято / Update refused: " + exception.GetType().Name; }
                }
                lock (sync) if (stopped == 0) state.CheckedUtc = DateTime.UtcNow;
                return State;
            }
            finally { FinishOperation(); }
        }
        /// <summary>
        /// Acts only when a writable trial exists. A true result marks the running version applied
        /// with U-applied; false leaves state unchanged, and a failure is recorded as an error.
        /// </summary>
        public void ConfirmHealthy()
        {
            if (Volatile.Read(ref stopped) != 0) return;
            UpdateTrial trial = UpdateEffects.Trial;
            if (trial == null || !trial.MayWrite) return;
            try
            {
                if (trial.ConfirmHealthy())
                    lock (sync) if (stopped == 0)
                    {
                        state.Current = store.RunningVersion.ToString(4);
                        state.Available = "";
                        state.Stage = "applied";
                        state.Notice = "U-applied";
                        state.Reason = "Запуск подтверждён / Startup confirmed";
                    }
            }
            catch (Exception exception)
            {
                lock (sync)
                    if (stopped == 0)
                { state.Stage = "error"; state.Reason = "Подтверждение не записано / Confirmation not saved: " + exception.GetType().Name; }
            }
        }
    }

    /// <summary>
    /// An IOException subtype, so RunAutomatic reports it as a network notice rather than a disk
    /// one. The inner-exception form reports an interrupted read.
    /// </summary>
    internal sealed class UpdateChannelUnavailableException : IOException
    {
        internal UpdateChannelUnavailableException()
            : base("Канал обновления недоступен / Update channel unavailable")
        {
        }

        internal UpdateChannelUnavailableException(Exception inner)
            : base("Чтение канала прервано / Update channel read interrupted", inner)
        {
        }
    }

    /// <summary>
    /// Owns one HTTP response for the caller. Dispose runs once, disposes Body, then runs `close`
    /// even if that throws.
    /// </summary>
    internal sealed class UpdateChannelResponse : IDisposable
    {
        internal readonly Uri Address;
        internal readonly int Status;
        internal readonly long? Length;
        internal readonly Stream Body;
        private readonly Action close;
        private int disposed;

        internal UpdateChannelResponse(Uri address, int status, long? length, Stream body,
            Action close)
        {
            Address = address;
            Status = status;
            Length = length;
            Body = body;
            this.close = close;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            try { if (Body != null) Body.Dispose(); }
            finally { if (close != null) close(); }
        }
    }

    internal sealed class HttpUpdateChannelFetch : IUpdateChannelFetch
    {
        private readonly bool useProxy;

        internal HttpUpdateChannelFetch() : this(true) { }
        internal HttpUpdateChannelFetch(bool useProxy) { this.useProxy = useProxy; }

        public UpdateChannelResponse Open(Uri address, CancellationToken cancellation)
        {
            // The handler is disposed together with the client, because the client is built with
            // disposeHandler true.
            HttpClientHandler handler = new HttpClientHandler();
            HttpClient client = null;
            HttpResponseMessage response = null;
            try
            {
                // Trust is pinned from the immutable official URL. A redirect,
                // injected authorization material or proxy credential must not
                // become an implicit second origin.
                handler.AllowAutoRedirect = false;
                handler.UseCookies = false;
                handler.UseDefaultCredentials = false;
                handler.UseProxy = useProxy;
                handler.Credentials = null;
                handler.PreAuthenticate = false;
                handler.AutomaticDecompression = DecompressionMethods.None;
                client = new HttpClient(handler, true);
                // The client has no timeout of its own; the linked 10-second source limits
                // SendAsync up to the response headers.
                client.Timeout = Timeout.InfiniteTimeSpan;
                using (CancellationTokenSource attempt =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, address))
                {
                    attempt.CancelAfter(10000);
                    // Only the stable manifest path asks caches to revalidate, so a stale manifest
                    // is not served; other files keep normal caching.
                    if (address.AbsolutePath.EndsWith("/memguard/stable/manifest.txt",
                        StringComparison.Ordinal))
                        request.Headers.CacheControl =
                            new System.Net.Http.Headers.CacheControlHeaderValue
                            { NoCache = true };
                    // Blocks synchronously. ConfigureAwait(false) keeps continuations off any
                    // captured context.
                    response = client.SendAsync(request,
                        HttpCompletionOption.ResponseHeadersRead, attempt.Token)
                        .ConfigureAwait(false).GetAwaiter().GetResult();
                    Stream body = response.Content.ReadAsStreamAsync()
                        .ConfigureAwait(false).GetAwaiter().GetResult();
                    // Status is not checked here; with auto-redirect off a redirect reaches the
                    // caller as a 3xx status. Ownership of the response and client passes to the
                    // returned object's close callback.
                    HttpResponseMessage ownedResponse = response;
                    return new UpdateChannelResponse(response.RequestMessage.RequestUri,
                        (int)response.StatusCode, response.Content.Headers.ContentLength, body,
                        delegate
                        {
                            try { ownedResponse.Dispose(); }
                            finally { client.Dispose(); }
                        });
                }
            }
            catch (ObjectDisposedException exception)
            {
                if (response != null) response.Dispose();
                if (client != null) client.Dispose();
                throw new UpdateChannelUnavailableException(exception);
            }
            catch
            {
                if (response != null) response.Dispose();
                if (client != null) client.Dispose();
                throw;
            }
        }
    }
}
