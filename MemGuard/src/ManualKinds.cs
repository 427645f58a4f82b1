using System;
using System.Collections.Generic;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// Вид ручного действия. Имя пишется в журнал и индекс (ToString), поэтому значения различны.
    /// Terminate — вид пакета, прочитанного из журнала без вида Trim/Force.
    /// </summary>
    internal enum ManualKind { Soft, Trim, Force, Terminate }

    internal enum ManualStage { Idle, Planning, Ready, Running, Done }

    /// <summary>
    /// Процессы для ManualFlow. Close: 0 — команда принята, 1 — нет прав, 2 — уже завершился,
    /// 5 — защищён. Trim: 0 — сжат, 1 — нет прав, иначе не удалось.
    /// </summary>
    internal interface IManualProcs
    {
        KillPlan Plan(string family);
        int Close(KillItem item, out string error);
        bool Alive(KillItem item);
        int Trim(KillItem item, out ulong freed);
        KillOutcome Force(KillPlan plan);
        string Begin(string kind, KillPlan plan);
        void End(string op, string kind, string result, KillPlan plan);
        void Sleep(int ms);
    }

    /// <summary>Пакетные действия индикатора (ManualBatchReceiver). IsSameAlive: null — неизвестно.</summary>
    internal interface IManualBatchProcs
    {
        KillPlan PlanKeys(IEnumerable<ProcessKey> keys, bool trim);
        KillPlan PlanFree(Func<ProcessKey, bool> blocked);
        bool? IsSameAlive(KillItem item);
        ManualRecovery RestoreBatches();
        bool BeginBatch(ManualPlan plan);
        bool EndBatch(ManualPlan plan, ManualResult result);
        ManualResult ReadBatch(string intentId);
    }
}
