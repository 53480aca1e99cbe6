using System.Runtime.InteropServices;

namespace IxraLix.Native;

/// <summary>
/// Windows security actions for a remote session. On other systems each call does nothing and returns false.
/// </summary>
public static class NativeMethods
{
    [DllImport("user32.dll", EntryPoint = "LockWorkStation", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LockWorkStationNative();

    [DllImport("user32.dll", EntryPoint = "BlockInput", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BlockInputNative([MarshalAs(UnmanagedType.Bool)] bool fBlockIt);

    // Secure Attention Sequence; works from a service or where the SoftwareSASGeneration policy allows it.
    [DllImport("sas.dll")]
    private static extern void SendSAS([MarshalAs(UnmanagedType.Bool)] bool asUser);

    /// <summary>
    /// Sends Ctrl+Alt+Del through SendSAS; where that is not possible, opens the Task Manager.
    /// </summary>
    public static bool TriggerCtrlAltDelOrTaskManager()
    {
        if (!OperatingSystem.IsWindows()) return false;

        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            SendSAS(!identity.IsSystem);
            return true;
        }
        catch { }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("taskmgr.exe") { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool LockWorkStation()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try { return LockWorkStationNative(); }
        catch { return false; }
    }

    /// <summary>
    /// Blocks (true) or unblocks (false) the local keyboard and mouse. Needs an elevated process.
    /// </summary>
    public static bool BlockInput(bool block)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try { return BlockInputNative(block); }
        catch { return false; }
    }
}
