/*
 * Authenticates a Windows account by name and password through the Win32 LogonUser call and wraps
 * the resulting token in a WindowsIdentity. The account name is split into domain and user. The
 * token handle is closed once the identity has been built, or has failed to build. A refused logon
 * surfaces as a Win32Exception, whose NativeErrorCode Win32ExceptionExtensions turns into a fail
 * reason.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace AldaNex.Enterprise.Security.Principal
{
    /// <summary>
    /// These values are cast to int and passed unchanged to LogonUser.
    /// </summary>
    public enum LogOnType
    {
        Network = 3
    }

    public enum LogOnProvider
    {
        WinNT50 = 3
    }

    /// <summary>The Win32 error codes of a failed logon.</summary>
    public enum LogonError
    {
        InvalidCredentials = 0x52E,
        AccountRestriction = 0x52F,
        InvalidLogonHours = 0x530,
        InvalidWorkstation = 0x531,
        PasswordExpired = 0x532,
        AccountDisabled = 0x533,
        AccountExpired = 0x701,
        PasswordMustChange = 0x773,
        AccountLockedOut = 0x775
    }

    public static class NTAccountExtension
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Logs the account on through advapi32 LogonUser and returns its identity; a refused
        /// logon throws a Win32Exception with the logon's error code.
        /// </summary>
        public static WindowsIdentity LogOnUser(this NTAccount account, string password, LogOnType logOnType, LogOnProvider logOnProvider)
        {
            var parts = account.Value.Split(new[] { '\\' }, 2);
            var domain = parts.Length == 2 ? parts[0] : null;
            var userName = parts[parts.Length - 1];

            IntPtr token;
            // SetLastError = true on the import lets GetLastWin32Error, read immediately after the
            // call, report why the logon failed.
            if (!LogonUser(userName, domain, password, (int)logOnType, (int)logOnProvider, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                return new WindowsIdentity(token);
            }
            finally
            {
                // This runs whether or not the WindowsIdentity constructor throws, so the handle
                // from LogonUser is closed on both paths.
                CloseHandle(token);
            }
        }
    }
}
