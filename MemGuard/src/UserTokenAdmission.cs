using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CynoRen.MemGuard {

/// <summary>What ResolveUnconfirmedTrial tells the launcher about a trial that did not confirm in time.</summary>
internal enum TrialDisposition { Confirmed, StopUnconfirmed }

/// <summary>
/// Installing, updating and the update trial run only under an ordinary user token: a SYSTEM token
/// and a fully elevated administrator token are refused. The token is read the way Windows gives it
/// (advapi32), not through WindowsIdentity.
/// </summary>
internal static class UserTokenAdmission {
    private const uint TokenQuery = 0x0008;
    private const int TokenUser = 1, TokenElevationType = 18;
    private const int ElevationFull = 2;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info, int length,
        out int returned);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    internal static bool Allows(int elevationType, bool isSystem) {
        return !isSystem && elevationType != ElevationFull;
    }

    internal static bool CurrentIsAllowed() {
        return TryReadCurrent(out int elevationType, out bool isSystem) && Allows(elevationType, isSystem);
    }

    /// <summary>Reads the elevation type and whether the token user is LocalSystem; false when the token cannot be read.</summary>
    internal static bool TryReadCurrent(out int elevationType, out bool isSystem) {
        elevationType = 0;
        isSystem = false;
        IntPtr token;
        if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out token)) return false;
        IntPtr buffer = Marshal.AllocHGlobal(256);
        try {
            int returned;
            if (!GetTokenInformation(token, TokenElevationType, buffer, 256, out returned)) return false;
            elevationType = Marshal.ReadInt32(buffer);
            // TOKEN_USER starts with the pointer to the user's SID.
            if (!GetTokenInformation(token, TokenUser, buffer, 256, out returned)) return false;
            isSystem = new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).IsWellKnown(WellKnownSidType.LocalSystemSid);
            return true;
        } finally {
            Marshal.FreeHGlobal(buffer);
            CloseHandle(token);
        }
    }
}
}
