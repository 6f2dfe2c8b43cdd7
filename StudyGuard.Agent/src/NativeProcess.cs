using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace StudyGuard
{
    /// <summary>
    /// Process facts read through Win32. Every member answers null, false or 0 when the process
    /// cannot be opened or has gone, instead of throwing.
    /// </summary>
    public static class NativeProcess
    {
        private const uint QueryLimitedInformation = 0x1000;
        private const uint TokenQuery = 0x0008;
        private const int TokenElevation = 20;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int processId);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(SafeProcessHandle process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int infoClass, out int elevation, int length, out int returned);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(SafeProcessHandle process, int infoClass, ref BasicInformation info, int length, out int returned);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

        [StructLayout(LayoutKind.Sequential)]
        private struct BasicInformation
        {
            public IntPtr ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId, InheritedFromUniqueProcessId;
        }

        private static SafeProcessHandle Open(int pid)
        {
            var handle = OpenProcess(QueryLimitedInformation, false, pid);
            if (handle.IsInvalid) { handle.Dispose(); return null; }
            return handle;
        }

        public static string GetPath(int pid)
        {
            try
            {
                using (var process = Open(pid))
                {
                    if (process == null) return null;
                    var name = new StringBuilder(1024);
                    int size = name.Capacity;
                    return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString(0, size) : null;
                }
            }
            catch { return null; }
        }

        public static bool IsElevated(int pid)
        {
            try
            {
                using (var process = Open(pid))
                {
                    IntPtr token;
                    if (process == null || !OpenProcessToken(process, TokenQuery, out token)) return false;
                    try
                    {
                        int elevation, returned;
                        return GetTokenInformation(token, TokenElevation, out elevation, sizeof(int), out returned) && elevation != 0;
                    }
                    finally { CloseHandle(token); }
                }
            }
            catch { return false; }
        }

        /// <summary>Creation time as a FILETIME count; 0 when it cannot be read.</summary>
        public static long GetCreated(int pid)
        {
            try
            {
                using (var process = Open(pid))
                {
                    long creation, exit, kernel, user;
                    return process != null && GetProcessTimes(process, out creation, out exit, out kernel, out user) ? creation : 0;
                }
            }
            catch { return 0; }
        }

        /// <summary>Parent process id; 0 when it cannot be read.</summary>
        public static int GetParent(int pid)
        {
            try
            {
                using (var process = Open(pid))
                {
                    var info = new BasicInformation();
                    int returned;
                    if (process == null || NtQueryInformationProcess(process, 0, ref info, Marshal.SizeOf(typeof(BasicInformation)), out returned) != 0) return 0;
                    return (int)info.InheritedFromUniqueProcessId.ToInt64();
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Walks up to maxDepth parents. An ancestor counts only when its image lies directly in
        /// directory (given with a trailing backslash) under one of names; the walk stops at a pid
        /// that is younger than its child, since that pid was reused.
        /// </summary>
        public static bool HasAncestor(int pid, string directory, string[] names, int maxDepth)
        {
            int child = pid;
            long childCreated = GetCreated(child);
            for (int depth = 0; depth < maxDepth && childCreated != 0; depth++)
            {
                int parent = GetParent(child);
                if (parent <= 4 || parent == child) return false;
                long parentCreated = GetCreated(parent);
                if (parentCreated == 0 || parentCreated > childCreated) return false;
                string path = GetPath(parent);
                if (path != null && InDirectory(path, directory) && Array.Exists(names, n => string.Equals(n, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)))
                    return true;
                child = parent;
                childCreated = parentCreated;
            }
            return false;
        }

        /// <summary>
        /// The pipe's client must be the desktop program or its watcher, run from the install
        /// folder itself.
        /// </summary>
        public static bool IsTrustedReporter(NamedPipeServerStream pipe, string installDirectory)
        {
            try
            {
                uint pid;
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out pid) || pid == 0 || pid > int.MaxValue) return false;
                string path = GetPath((int)pid);
                string name = path == null ? null : Path.GetFileName(path);
                return path != null && InDirectory(path, Path.GetFullPath(installDirectory).TrimEnd('\\') + "\\")
                    && (string.Equals(name, "StudyGuard.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "StudyGuard.Watch.exe", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        private static bool InDirectory(string path, string directory)
        {
            string parent = Path.GetDirectoryName(path);
            return parent != null && string.Equals(parent.TrimEnd('\\') + "\\", directory, StringComparison.OrdinalIgnoreCase);
        }
    }
}
