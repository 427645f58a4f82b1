/*
 * Turns a flow's state and latest read into the text, flags and button choices of one
 * scheduled-cleanup card, in Russian or English. Create fills the view in layers. First come early
 * returns for a not-started outcome or a missing read, then copy and task lines from the read,
 * then the outcome from the intent state, then the warnings. Each later step can overwrite or
 * clear what an earlier one set. CanStart and ShowInstall come from the flow's CanBegin,
 * CurrentMatches and IsUnresolved, so the buttons follow the same rules as admission.
 */
using System;
using System.Globalization;

namespace CynoRen.MemGuard
{
    internal sealed class PurgeInstallView
    {
        public bool CanStart,CanCheck,ShowLater;
        public string Title="",Copy="",CopySummary="",Task="",Outcome="",Warning="";
        public string ActionText="";
        public bool ShowInstall=true;
    }
    // Pure view model: builds the card's strings; no dialogs live here.
    internal static class PurgeInstallPresentation
    {
        /// <summary>
        /// Returns the English text when english is set, otherwise the Russian.
        /// </summary>
        private static string T(bool english,string ru,string en){return english?en:ru;}
        public static PurgeInstallView Create(PurgeInstallFlow flow,bool english,bool writable,bool busy)
        {
            // Checking is possible whenever nothing is busy, including in both early returns.
            var view=new PurgeInstallView();view.CanCheck=!busy;PurgeInstallRead read=flow.Read;
            view.ActionText=T(english,"Обновить задачу","Update task");
            // The administrator warning is a default that later steps clear when starting is not
            // possible.
            view.Warning=T(english,"Windows запросит права администратора. Очистка будет запускаться по расписанию.",
                "Windows will ask for administrator permission. Cleanup will run on its schedule.");
            string probe=T(english,"Не удалось проверить плановую очистку.","Scheduled cleanup could not be checked.");
            // Until a user check asks for it, a not_started intent shows only this outcome;
            // CanStart keeps its false default here.
            if(flow.ShowNotStartedOutcome){
                view.Title=T(english,"Плановая очистка","Scheduled cleanup");
                // The action reads as a fresh install only when neither the task nor the copy
                // exists.
                if(read!=null&&read.Task==PurgeTaskQuality.NotFound&&read.Copy.ReadQuality==PurgeCopyQuality.Missing)view.ActionText=T(english,"Установить плановую очистку","Install scheduled cleanup");
                view.Outcome=T(english,"Установщик не запущен. Проверьте состояние и попробуйте снова.",
                    "The installer was not started. Check the status and try again.");
                view.Warning="";return view;
            }
            // While busy, a not_started intent or a stale read with nothing unresolved shows only
            // the checking title, so lines from the old read are hidden.
            if(read==null||busy&&(flow.IsNotStarted||(!flow.HasCurrentRead&&!flow.IsUnresolved))){
                view.Title=T(english,"Проверяем плановую очистку","Checking scheduled cleanup");view.Warning="";return view;
            }
            // The copy is compared with the source only when the source read matched and its
            // normalized version is the running one.
            bool sourceMatches=read.Source.ReadQuality==PurgeCopyQuality.Match&&read.Source.Version==PurgeInstallIntent.VersionOf(flow.CurrentVersion);
            // Without a matching source, an existing copy is reported as Unknown rather than
            // compared, while a missing copy stays Missing.
            PurgeCopyQuality copy=sourceMatches?read.Copy.For(read.Source.Sha256,flow.CurrentVersion):
                (read.Copy.ReadQuality==PurgeCopyQuality.Missing?PurgeCopyQuality.Missing:PurgeCopyQuality.Unknown);
            // A missing copy together with a missing task is a first install, so the title carries
            // the message and no copy line is set.
            if(copy==PurgeCopyQuality.Missing&&read.Task==PurgeTaskQuality.NotFound){
                view.Title=T(english,"Плановая очистка не установлена.","Scheduled cleanup is not installed.");view.ActionText=T(english,"Установить плановую очистку","Install scheduled cleanup");
            }else if(copy==PurgeCopyQuality.Missing) view.Copy=T(english,"Копия программы для плановой очистки не найдена. Обновите задачу.","The scheduled-cleanup copy was not found. Update the task.");
            else if(copy==PurgeCopyQuality.Unknown)view.Copy=read.Task==PurgeTaskQuality.Readable&&read.TaskMatches?
                T(english,"Не удалось проверить копию программы для плановой очистки.","The program copy for scheduled cleanup could not be checked."):probe;
            else if(copy==PurgeCopyQuality.Match) view.Copy=string.Format(CultureInfo.CurrentCulture,
                T(english,"Копия программы для плановой очистки обновлена до {0}.","The scheduled-cleanup copy of the program is updated to {0}."),flow.CurrentVersion);
            else if(read.Copy.Version==flow.CurrentVersion) view.Copy=T(english,"Копия программы для плановой очистки отличается от текущего выпуска.",
                "The scheduled-cleanup copy differs from the current release.");
            else if(read.Task==PurgeTaskQuality.Readable&&read.TaskMatches) {
                // Reached when the copy has another version but the task still matches, so the
                // card offers postponing. For example, a copy of 3.1.0 with 3.2.0 open gets the
                // full advice, a shorter CopySummary and ShowLater.
                view.Copy=string.Format(CultureInfo.CurrentCulture,
                    T(english,"Плановая очистка использует версию {0}; открыта версия {1}. Обновите задачу, чтобы она использовала текущую версию. Если отложить, существующая задача продолжит работать со своей версией.",
                        "Scheduled cleanup uses version {0}; version {1} is open. Update the task to use the current version. If you postpone, the existing task will keep using its own version."),
                    read.Copy.Version,flow.CurrentVersion);
                view.CopySummary=string.Format(CultureInfo.CurrentCulture,
                    T(english,"Копия программы для плановой очистки — версия {0}; открыта версия {1}.","The scheduled-cleanup copy is version {0}; version {1} is open."),read.Copy.Version,flow.CurrentVersion);
                view.ShowLater=true;
            }else view.Copy=string.Format(CultureInfo.CurrentCulture,
                T(english,"Копия программы для плановой очистки — версия {0}; открыта версия {1}.","The scheduled-cleanup copy is version {0}; version {1} is open."),
                read.Copy.Version,flow.CurrentVersion);
            // Task lines follow a priority order: access denied, missing task (unless the missing
            // copy already says so), changed task, unknown task, full match, then a found task
            // with an unconfirmed copy.
            if(read.Task==PurgeTaskQuality.AccessDenied)view.Task=T(english,"Расписание проверить без прав администратора нельзя",
                "The schedule cannot be checked without administrator rights");
            else if(read.Task==PurgeTaskQuality.NotFound&&copy!=PurgeCopyQuality.Missing)view.Task=T(english,"Задача плановой очистки не найдена. Обновите задачу.",
                    "The scheduled-cleanup task was not found. Update the task.");
            else if(read.Task==PurgeTaskQuality.Readable&&!read.TaskMatches)view.Task=T(english,"Задача плановой очистки изменена. Обновите задачу.",
                    "The scheduled-cleanup task has been changed. Update the task.");
            else if(read.Task==PurgeTaskQuality.Unknown)view.Task=probe;
            else if(flow.CurrentMatches){
                // A full match sets the title, so the default title below does not apply.
                view.Title=string.Format(CultureInfo.CurrentCulture,T(english,"Задача обновлена до версии {0}","Task updated to version {0}"),flow.CurrentVersion);
                view.Task=T(english,"Плановая очистка: каждые 5 минут.","Scheduled cleanup: every 5 minutes.");
            }else if(read.Task==PurgeTaskQuality.Readable&&read.TaskMatches&&(copy==PurgeCopyQuality.Missing||copy==PurgeCopyQuality.Unknown))view.Task=T(english,
                "Задача плановой очистки найдена.",
                "The scheduled-cleanup task was found.");
            // A malformed intent, a failed launch report and an unknown state all share one
            // outcome.
            if(flow.Malformed||flow.LaunchFailed||(flow.Intent!=null&&flow.Intent.State=="unknown")){
                view.Outcome=T(english,"Результат установки неизвестен. Чтобы попробовать снова, перезагрузите компьютер и откройте MemGuard.",
                  "The installation result is unknown. To try again, restart the computer and open MemGuard.");
            }else if(flow.Intent!=null&&flow.Intent.State=="pending"){
                view.Outcome=T(english,"Ожидаем завершения установки","Waiting for installation to finish");
            }
            // Save failures override the state outcome. A failed first save or a failed
            // not_started save also means no installer ran.
            if(flow.InitialSaveFailed||(flow.LaunchNotStarted&&flow.SaveFailed)){
                view.Outcome=T(english,"Не удалось сохранить состояние установки. Установщик не запущен.",
                    "Could not save the installation state. The installer was not started.");
            }else if(flow.SaveFailed)view.Outcome=T(english,
                "Не удалось сохранить результат проверки установки. Прежнее состояние осталось; проверьте состояние ещё раз.",
                "Could not save the installation check result. The previous state was retained; check the status again.");
            // The missing-installer warning is kept by the reset below, but the later warnings can
            // replace it.
            if(read.Script==PurgeScriptQuality.Missing)view.Warning=T(english,
                "Не найден установщик плановой очистки. Откройте папку установленной программы или обратитесь к администратору.",
                "The scheduled-cleanup installer was not found. Open the installed program folder or contact your administrator.");
            if(view.Title.Length==0)view.Title=T(english,"Плановая очистка","Scheduled cleanup");
            view.CanStart=!busy&&flow.CanBegin(writable);
            // The install action stays visible while anything is unresolved, even when the task
            // already matches.
            view.ShowInstall=!flow.CurrentMatches||flow.IsUnresolved;
            // Clears the default administrator warning when starting is not possible, unless the
            // missing-installer warning is set.
            if(!flow.CanBegin(writable)&&read.Script!=PurgeScriptQuality.Missing)view.Warning="";
            // Unreadable settings replace any earlier warning; only the chain, guard and probe
            // steps below can change it again.
            if(!writable)view.Warning=T(english,"Не удалось прочитать настройки. Изменения не сохранятся до перезапуска программы.",
                "Settings could not be read. Changes will not be saved until the program restarts.");
            else if(read.Script==PurgeScriptQuality.Unknown)view.Warning=T(english,
                "Не удалось проверить установщик плановой очистки.",
                "The scheduled-cleanup installer could not be checked.");
            else if(!read.InstallerSourceMatches&&view.ShowInstall&&!flow.IsUnresolved&&read.Script==PurgeScriptQuality.Readable)view.Warning=T(english,
                "Не удалось проверить файлы установщика плановой очистки.",
                "The scheduled-cleanup installer files could not be verified.");
            // An old-style task or an untrusted chain blocks changes. Unless the task matches or a
            // guard is present, the card says nothing was changed and drops the warning.
            if(read.LegacyTask||read.ChainUntrusted){
                if(!flow.CurrentMatches&&read.Guard!=PurgeGuardQuality.Present){
                    view.Task=T(english,"Не удалось подтвердить прежнюю установку плановой очистки. Ничего не изменено.",
                        "The previous scheduled cleanup installation could not be verified. Nothing was changed.");
                    view.Warning="";
                }
            }
            else if(read.ChainUnknown&&!flow.CurrentMatches&&read.Guard!=PurgeGuardQuality.Present){view.Task=probe;view.Warning="";}
            // A running guard replaces the warning and removes copy or task lines that only report
            // unknown results or denied access.
            if(read.Guard==PurgeGuardQuality.Present){
                view.Warning=T(english,"Плановая очистка здесь не ставится: на этом компьютере уже работает сторож MemGuard.",
                    "Scheduled cleanup can't be installed here: MemGuard guard already runs on this computer.");
                if(copy==PurgeCopyQuality.Unknown)view.Copy="";
                if(read.Task==PurgeTaskQuality.AccessDenied||view.Task==probe)view.Task="";
            }else if(read.Guard==PurgeGuardQuality.Unknown||(!flow.IsUnresolved&&(!flow.HasCurrentRead||!read.HasQualifiedTarget(read.Source.Sha256,flow.CurrentVersion)))){
                bool knownLimit=read.Task==PurgeTaskQuality.AccessDenied||(copy==PurgeCopyQuality.Unknown&&read.Task==PurgeTaskQuality.Readable&&read.TaskMatches);
                view.Warning=knownLimit?"":probe;
                if(view.Copy==probe)view.Copy="";
                if(view.Task==probe)view.Task="";
            }
            // Postponing is offered only for a resolved flow with writable settings.
            view.ShowLater=view.ShowLater&&!flow.IsUnresolved&&writable;return view;
        }
    }
}
