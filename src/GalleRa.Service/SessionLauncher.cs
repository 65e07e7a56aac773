/*
 * Turns a session number into a process on that session's interactive desktop. The session's user
 * token is fetched, duplicated as a primary token, used to build the user's environment block, and
 * then passed with that block to CreateProcessAsUser. The handles and the block are released in
 * the finally block whether or not a step failed. Each failing call raises a Win32Exception
 * carrying the last Win32 error, which SetLastError on every import makes available.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace GalleRa.Service;

/// <summary>
/// Opens a program on a user's desktop from the SYSTEM service: the service's own session has no
/// desktop, so the process is created with the user's token. Windows only; elsewhere the first call
/// fails and the caller's catch logs it.
/// </summary>
internal static class SessionLauncher
{
    private const uint MaximumAllowed = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    public static void StartInUserSession(string exe, string args, uint sessionId)
    {
        // All three start at zero so the finally block frees only what was actually obtained; if
        // the duplicate fails, environment and primaryToken are still zero and only userToken is
        // closed.
        IntPtr userToken = IntPtr.Zero, primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            if (!WTSQueryUserToken(sessionId, out userToken)) throw new Win32Exception();
            // The duplicate is asked for as a primary token with MaximumAllowed access, and it is
            // this copy, not the queried token, that builds the environment and starts the
            // process.
            if (!DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                throw new Win32Exception();
            // The user's own environment, not SYSTEM's, so the app finds the user's profile folders.
            if (!CreateEnvironmentBlock(out environment, primaryToken, false)) throw new Win32Exception();

            // cb must hold the struct's marshalled size for the call to accept it; lpDesktop names
            // the interactive window station and its default desktop, where the user sees the
            // window.
            var si = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            // The exe path is quoted so a path with spaces stays one argument, while args are
            // appended as they are, so the caller quotes its own arguments; a StringBuilder is
            // passed because CreateProcessAsUser may write into the command-line buffer.
            var commandLine = new StringBuilder($"\"{exe}\" {args}");
            // CreateUnicodeEnvironment matches the block CreateEnvironmentBlock builds, and the
            // new process starts in the exe's own folder.
            if (!CreateProcessAsUser(primaryToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    CreateUnicodeEnvironment, environment, Path.GetDirectoryName(exe), ref si, out var pi))
                throw new Win32Exception();
            // The started process keeps running; its handles are closed at once since nothing here
            // waits on it.
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
            if (userToken != IntPtr.Zero) CloseHandle(userToken);
        }
    }

    /// <summary>
    /// Field order and types follow the Win32 STARTUPINFOW layout with Unicode strings, so the
    /// marshalled size and offsets line up.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// Filled by CreateProcessAsUser; only the two handles are used, and only to close them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment,
        string? currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
