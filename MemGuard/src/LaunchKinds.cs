namespace CynoRen.MemGuard
{
    /// <summary>
    /// Запуск без режима — пользователь открыл программу (UserOpen, он же GuiDefault); /startup из
    /// автозагрузки Windows (WindowsStartup, он же SessionStartup).
    /// </summary>
    internal enum LaunchKind
    {
        UserOpen, WindowsStartup, ServiceGuard, UpdateResume, LegacyCLI,
        GuiDefault = UserOpen, SessionStartup = WindowsStartup
    }

    internal enum ResumeSurface { Compact, Full }
}
