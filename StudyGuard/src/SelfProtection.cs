/*
 * Replaces the running process's access list so that SYSTEM and Administrators keep full rights.
 * The signed-in user keeps only query, memory-read, security-read and wait rights, and cannot
 * terminate the process or rewrite its DACL. BuildProcessDacl produces the binary list.
 * DenyUserTermination opens the current process with WriteDac and applies the list through
 * SetSecurityInfo. The Grants helpers test a mask for the two rights the user entry leaves out.
 * Failures return false with a message instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace StudyGuard
{
    public static class SelfProtection
    {
        public const int ProcessAllAccess = 0x001FFFFF;

        public const int ProcessTerminate = 0x00000001;
        public const int ProcessQueryInformation = 0x00000400;
        public const int ProcessQueryLimitedInformation = 0x00001000;
        public const int ProcessVmRead = 0x00000010;
        public const int ReadControl = 0x00020000;
        public const int WriteDac = 0x00040000;
        public const int Synchronize = 0x00100000;
        /// <summary>
        /// This mask contains neither ProcessTerminate nor WriteDac, so GrantsTermination and
        /// GrantsDaclRewrite both return false for it.
        /// </summary>
        public const int UserRetained = ReadControl | Synchronize | ProcessQueryLimitedInformation | ProcessQueryInformation | ProcessVmRead;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint SetSecurityInfo(
            IntPtr handle, int objectType, int securityInformation,
            IntPtr owner, IntPtr group, byte[] dacl, byte[] sacl);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int id);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern int GetCurrentProcessId();

        /// <summary>
        /// These values pair the kernel-object type with DaclSecurityInformation, so
        /// SetSecurityInfo replaces only the DACL. Owner, group and SACL stay as they are because
        /// null pointers are passed for them.
        /// </summary>
        private const int SeKernelObject = 6;
        private const int DaclSecurityInformation = 0x00000004;

        public static byte[] BuildProcessDacl(SecurityIdentifier user)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            // The capacity of 3 matches the three allow entries inserted below. There are no deny
            // entries, so any right not granted here is refused to everyone not listed.
            RawAcl dacl = new RawAcl(GenericAcl.AclRevision, 3);
            // 保留系统与管理员的完整访问权。
            dacl.InsertAce(0, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, ProcessAllAccess, system, false, null));
            dacl.InsertAce(1, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, ProcessAllAccess, administrators, false, null));
            // 当前学生用户：只能检查自身并在服务停止场景等待，不能终止或修改安全描述符。
            dacl.InsertAce(2, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, UserRetained, user, false, null));
            byte[] raw = new byte[dacl.BinaryLength];
            // GetBinaryForm writes the ACL bytes that SetSecurityInfo receives as its dacl
            // argument.
            dacl.GetBinaryForm(raw, 0);
            return raw;
        }

        /// <summary>
        /// Tests bit 0x1. For example, ProcessAllAccess 0x001FFFFF gives true, while UserRetained
        /// gives false.
        /// </summary>
        public static bool GrantsTermination(int mask)
        {
            return (mask & ProcessTerminate) != 0;
        }

        public static bool GrantsDaclRewrite(int mask)
        {
            return (mask & WriteDac) != 0;
        }

        /// <summary>为自身进程设置 DACL：允许 SYSTEM/管理员，不授予当前用户终止权限。</summary>
        public static bool DenyUserTermination(out string error)
        {
            error = null;
            IntPtr process = IntPtr.Zero;
            try
            {
                SecurityIdentifier user;
                // The identity is disposed at once and only its SID is kept. identity.User can be
                // null, which the next line turns into an error result.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) user = identity.User;
                if (user == null) { error = "无法确定当前用户。"; return false; }
                byte[] raw = BuildProcessDacl(user);
                // Only WriteDac and ReadControl are requested, which is what applying the DACL
                // needs. A zero handle means failure, and the last Win32 error is reported.
                process = OpenProcess(WriteDac | ReadControl, false, GetCurrentProcessId());
                if (process == IntPtr.Zero)
                {
                    error = "无法打开自身进程句柄（错误 " + Marshal.GetLastWin32Error() + "）。";
                    return false;
                }
                // SetSecurityInfo returns its error code directly rather than through the last
                // error. Zero means success, and any other value is put into the message as is.
                uint code = SetSecurityInfo(process, SeKernelObject, DaclSecurityInformation, IntPtr.Zero, IntPtr.Zero, raw, null);
                if (code != 0)
                {
                    error = "设置进程权限失败（错误 " + code + "）。";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally { if (process != IntPtr.Zero) CloseHandle(process); }
        }
    }
}
