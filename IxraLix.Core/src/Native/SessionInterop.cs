using System.Diagnostics;
using System.Runtime.InteropServices;

namespace IxraLix.Native;

/// <summary>
/// Finds the interactive Windows session and starts a process on its desktop with the service's own (SYSTEM) token.
/// On other systems there is no session: GetActiveInteractiveSessionId returns uint.MaxValue and nothing is launched.
/// </summary>
public static class SessionInterop
{
    private const uint NoSession = 0xFFFFFFFF;
    private const uint TOKEN_ALL_ACCESS = 0xF01FF;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const int TokenSessionId = 12;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const int WTSActive = 0;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public IntPtr pWinStationName;
        public int State;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pMemory);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, ref uint tokenInformation, int tokenInformationLength);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        bool inheritHandles, uint creationFlags, IntPtr environment, string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// The physical console's session, else the first active (e.g. remote desktop) session; uint.MaxValue when none.
    /// </summary>
    public static uint GetActiveInteractiveSessionId()
    {
        if (!OperatingSystem.IsWindows()) return NoSession;

        try
        {
            uint consoleSession = WTSGetActiveConsoleSessionId();
            if (consoleSession != NoSession && consoleSession != 0) return consoleSession;

            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr sessions, out int count)) return consoleSession;
            try
            {
                int size = Marshal.SizeOf<WTS_SESSION_INFO>();
                for (int i = 0; i < count; i++)
                {
                    var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(sessions + i * size);
                    if (info.State == WTSActive && info.SessionId != 0) return info.SessionId;
                }
            }
            finally
            {
                WTSFreeMemory(sessions);
            }
            return consoleSession;
        }
        catch
        {
            return NoSession;
        }
    }

    public static bool TryLaunchInSession(uint sessionId, string exePath, string args, out Process? process, out string error)
    {
        process = null;
        error = "";
        if (!OperatingSystem.IsWindows())
        {
            error = "Windows oturumu yok.";
            return false;
        }

        IntPtr processToken = IntPtr.Zero, sessionToken = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ALL_ACCESS, out processToken) ||
                !DuplicateTokenEx(processToken, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out sessionToken) ||
                !SetTokenInformation(sessionToken, TokenSessionId, ref sessionId, sizeof(uint)))
            {
                error = "Belirteç hazırlanamadı (Win32 hata " + Marshal.GetLastWin32Error() + ").";
                return false;
            }

            CreateEnvironmentBlock(out environment, sessionToken, false);

            var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            string commandLine = $"\"{exePath}\" {args}";
            if (!CreateProcessAsUser(sessionToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, environment, Path.GetDirectoryName(exePath), ref startupInfo, out var pi))
            {
                error = "CreateProcessAsUser başarısız (Win32 hata " + Marshal.GetLastWin32Error() + ").";
                return false;
            }

            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            process = Process.GetProcessById(pi.dwProcessId);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (sessionToken != IntPtr.Zero) CloseHandle(sessionToken);
            if (processToken != IntPtr.Zero) CloseHandle(processToken);
        }
    }
}
