using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace StudyGuard
{
    /// <summary>
    /// Runs from the service in session 0 and starts the tray companion (StudyGuard.Watch.exe
    /// --watch --installed) in the signed-in user's console session.
    /// </summary>
    public static class SessionLauncher
    {
        private const uint NoSession = 0xFFFFFFFF;
        private const int TokenPrimary = 1;
        private const int SecurityImpersonation = 2;
        private const uint MaximumAllowed = 0x02000000;
        private const uint CreateUnicodeEnvironment = 0x00000400;

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint session, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr duplicate);
        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string application, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation information);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string Reserved, Desktop, Title;
            public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
            public short ShowWindow, Reserved2;
            public IntPtr Reserved3, StdInput, StdOutput, StdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr Process, Thread;
            public int ProcessId, ThreadId;
        }

        /// <summary>The active console session, or -1 when nobody is at the console.</summary>
        public static int ActiveSession()
        {
            uint session = WTSGetActiveConsoleSessionId();
            return session == NoSession ? -1 : (int)session;
        }

        public static CompanionState EnsureCompanion()
        {
            try
            {
                int session = ActiveSession();
                if (session < 0) return CompanionState.Unavailable;
                string home = AppDomain.CurrentDomain.BaseDirectory;
                string watcher = Path.Combine(home, "StudyGuard.Watch.exe");
                // Only the installed watcher in that session counts; a copy elsewhere does not.
                foreach (var process in Process.GetProcessesByName("StudyGuard.Watch"))
                    using (process)
                        if (process.SessionId == session && string.Equals(NativeProcess.GetPath(process.Id), watcher, StringComparison.OrdinalIgnoreCase))
                            return CompanionState.Running;
                IntPtr user, primary = IntPtr.Zero, environment = IntPtr.Zero;
                if (!WTSQueryUserToken((uint)session, out user)) return CompanionState.Unavailable;
                try
                {
                    if (!DuplicateTokenEx(user, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primary)) return CompanionState.Unavailable;
                    if (!CreateEnvironmentBlock(out environment, primary, false)) environment = IntPtr.Zero;
                    var startup = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)), Desktop = "winsta0\\default" };
                    ProcessInformation started;
                    if (!CreateProcessAsUser(primary, watcher, "\"" + watcher + "\" --watch --installed", IntPtr.Zero, IntPtr.Zero, false,
                        environment == IntPtr.Zero ? 0 : CreateUnicodeEnvironment, environment, home, ref startup, out started))
                        return CompanionState.Unavailable;
                    CloseHandle(started.Thread);
                    CloseHandle(started.Process);
                    return CompanionState.Started;
                }
                finally
                {
                    if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                    if (primary != IntPtr.Zero) CloseHandle(primary);
                    CloseHandle(user);
                }
            }
            catch { return CompanionState.Unavailable; }
        }
    }
}
