using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;

namespace Torderio.Service;

/// <summary>A logged-on Terminal Services session and the user signed in to it.</summary>
public sealed record SessionInfo(uint SessionId, string? UserName, string? DomainName)
{
    public string Describe() => string.IsNullOrEmpty(DomainName) ? UserName ?? "(no user)" : DomainName + "\\" + UserName;
}

/// <summary>
/// Win32 side of the launcher, for a LocalSystem service: lists the signed-in sessions and starts a
/// process as the user of one of them, on that session's interactive desktop.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProcessLauncher
{
    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public IntPtr pWinStationName;
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

    private const int WTSUserName = 5;
    private const int WTSDomainName = 7;
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "WTSEnumerateSessionsW", ExactSpelling = true, SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr hServer, uint reserved, uint version, out IntPtr ppSessionInfo, out uint pCount);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW", ExactSpelling = true, SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(IntPtr hServer, uint sessionId, int infoClass, out IntPtr ppBuffer, out uint pBytesReturned);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory", ExactSpelling = true)]
    private static extern void WTSFreeMemory(IntPtr pMemory);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQueryUserToken", ExactSpelling = true, SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

    [DllImport("advapi32.dll", EntryPoint = "DuplicateTokenEx", ExactSpelling = true, SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes,
        int impersonationLevel, int tokenType, out IntPtr phNewToken);

    [DllImport("userenv.dll", EntryPoint = "CreateEnvironmentBlock", ExactSpelling = true, SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

    [DllImport("userenv.dll", EntryPoint = "DestroyEnvironmentBlock", ExactSpelling = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW", ExactSpelling = true, SetLastError = true)]
    private static extern bool CreateProcessAsUserW(IntPtr hToken, string? lpApplicationName, StringBuilder lpCommandLine,
        IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
        IntPtr lpEnvironment, string? lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", ExactSpelling = true, SetLastError = true)]
    private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW", ExactSpelling = true, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", ExactSpelling = true)]
    private static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// Accounts Windows itself signs in with: the OOBE/setup accounts (<c>defaultuser0</c>,
    /// <c>defaultuser100000</c>, …) and the Web sign-in broker account (<c>WsiAccount</c>).
    /// </summary>
    private static readonly Regex SystemManagedAccount = new(@"^(defaultuser\d+|WsiAccount)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Every session except session 0 that has a signed-in user, in any connect state.</summary>
    public static IReadOnlyList<SessionInfo> CandidateSessions()
    {
        var result = new List<SessionInfo>();
        if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out var list, out var count))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "WTSEnumerateSessions failed");
        }
        try
        {
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                var session = Marshal.PtrToStructure<WTS_SESSION_INFO>(list + i * size);
                if (session.SessionId == 0)
                {
                    continue;
                }
                var user = QuerySessionString(session.SessionId, WTSUserName);
                if (string.IsNullOrEmpty(user))
                {
                    continue;
                }
                result.Add(new SessionInfo(session.SessionId, user, QuerySessionString(session.SessionId, WTSDomainName)));
            }
        }
        finally
        {
            WTSFreeMemory(list);
        }
        return result;
    }

    private static string? QuerySessionString(uint sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
        {
            return null;
        }
        try { return Marshal.PtrToStringUni(buffer); }
        finally { WTSFreeMemory(buffer); }
    }

    /// <summary>True for accounts Windows signs in with itself (setup, sign-in broker), never a real user.</summary>
    public static bool IsSystemManagedAccount(string? userName)
        => userName is not null && SystemManagedAccount.IsMatch(userName);

    /// <summary>
    /// Starts <paramref name="applicationPath"/> as the user signed in to the session, on
    /// <c>winsta0\default</c>; with <paramref name="useUserEnvironment"/> it gets that user's
    /// environment block instead of the service's. Returns the pid; throws on failure.
    /// </summary>
    public static uint StartProcessAsUser(uint sessionId, string applicationPath, string commandLine,
        string? workingDirectory, bool useUserEnvironment)
    {
        IntPtr userToken = IntPtr.Zero, primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            if (!WTSQueryUserToken(sessionId, out userToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"WTSQueryUserToken({sessionId}) failed");
            }
            if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx failed");
            }
            if (useUserEnvironment && !CreateEnvironmentBlock(out environment, primaryToken, false))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateEnvironmentBlock failed");
            }

            var startup = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            // CreateProcessAsUser may write into the command line, so it gets a mutable buffer.
            if (!CreateProcessAsUserW(primaryToken, applicationPath, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero,
                    false, CREATE_UNICODE_ENVIRONMENT, environment, workingDirectory, ref startup, out var process))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser failed");
            }
            CloseHandle(process.hThread);
            CloseHandle(process.hProcess);
            return process.dwProcessId;
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
            if (userToken != IntPtr.Zero) CloseHandle(userToken);
        }
    }

    /// <summary>Full path of the process's executable (QueryFullProcessImageName), or null when it cannot be read.</summary>
    public static string? GetMainModuleFileName(Process process, int capacity)
    {
        var handle = IntPtr.Zero;
        try
        {
            handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, process.Id);
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            var buffer = new StringBuilder(capacity);
            var size = (uint)buffer.Capacity;
            return QueryFullProcessImageNameW(handle, 0, buffer, ref size) ? buffer.ToString(0, (int)size) : null;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (handle != IntPtr.Zero) CloseHandle(handle);
        }
    }
}
