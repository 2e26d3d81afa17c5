using EndPointDataCollector;
using Microsoft.Win32;
using System;

namespace ForensicsCollector.Helpers
{
    public static partial class UserInfoHelper
    {
        /// <summary>
        /// Set by the caller. While it is null, failures are swallowed without a log line.
        /// </summary>
        public static Log log;

        /// <summary>
        /// A user's shell folder ("Desktop", "Personal", ...) from HKU\&lt;SID&gt;\...\Explorer\User Shell
        /// Folders, its %USERPROFILE% being the profile path of the SID; null when none is found.
        /// </summary>
        public static string GetSpecificFolderForUsername(string userName, string shellFolderValueName)
        {
            try
            {
                string sid = GetUserSID(userName);
                if (string.IsNullOrEmpty(sid))
                {
                    return null;
                }
                // HKEY_USERS holds only loaded hives, so a user whose hive isn't loaded gives null
                // here.
                using (RegistryKey folders = Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
                {
                    string folder = folders?.GetValue(shellFolderValueName) as string;
                    if (folder == null)
                    {
                        return null;
                    }
                    using (RegistryKey profile = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid))
                    {
                        string profilePath = profile?.GetValue("ProfileImagePath") as string;
                        return profilePath == null ? folder : folder.Replace("%USERPROFILE%", profilePath, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch (Exception ex)
            {
                log?.AddException(ex);
                // Any failure, registry or WMI, returns null just like a missing folder.
                return null;
            }
        }
    }
}
