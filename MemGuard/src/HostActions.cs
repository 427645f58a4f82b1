namespace CynoRen.MemGuard
{
    /// <summary>Every bool result means "the setting was saved".</summary>
    internal interface IDHostActions
    {
        ManualFlow Manual { get; }
        PurgeInstallView CleanupView { get; }
        bool SetTheme(string mode);
        bool SetLanguage(string lang);
        bool SetSimple(bool simple);
        bool ToggleMini();
        bool MiniOn { get; }
        bool LegacyAvailable { get; }
        void RefreshData();
        void ShowLegacy(int section);
        void ExplanationShown();
        void InstallCleanup();
        void CheckCleanup();
    }

    /// <summary>Hosts that can run the indicator's own close and free actions.</summary>
    internal interface IIndicatorHostActions
    {
        ManualBatchReceiver IndicatorManual { get; }
    }
}
