using System.Runtime.InteropServices;

namespace NexusPc.Agent;

public static class TokenPrivilege
{
    /// <summary>
    /// Enables SeShutdownPrivilege on the process token; on failure logs the Win32 error and
    /// returns false.
    /// </summary>
    public static bool EnableShutdownPrivilege(ILogger logger)
    {
        const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        const uint TOKEN_QUERY = 0x0008;
        const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        const int ERROR_NOT_ALL_ASSIGNED = 1300;

        if (!Native.OpenProcessToken(Native.GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
        {
            return Fail(logger, "OpenProcessToken");
        }

        try
        {
            var privileges = new Native.TokenPrivileges { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
            if (!Native.LookupPrivilegeValue(null, "SeShutdownPrivilege", out privileges.Luid))
            {
                return Fail(logger, "LookupPrivilegeValue");
            }

            // AdjustTokenPrivileges also succeeds when the privilege is not held; the last error
            // tells that case apart.
            if (!Native.AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)
                || Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED)
            {
                return Fail(logger, "AdjustTokenPrivileges");
            }

            return true;
        }
        finally
        {
            Native.CloseHandle(token);
        }
    }

    private static bool Fail(ILogger logger, string call)
    {
        logger.LogError("{Call} falló: error Win32 {Error}", call, Marshal.GetLastWin32Error());
        return false;
    }

    private static class Native
    {
        /// <summary>
        /// TOKEN_PRIVILEGES with a single LUID_AND_ATTRIBUTES entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct TokenPrivileges
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
        public static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);
    }
}
