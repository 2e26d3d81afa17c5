using System;
using System.Linq;
using System.Management;

namespace ForensicsCollector.Helpers
{
    public static partial class UserInfoHelper
    {
        /// <summary>The SID of a local account (Win32_UserAccount), or null.</summary>
        public static string GetUserSID(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return null;
            try
            {
                // Only the part after the last backslash is matched, so "DOMAIN\name" and "name"
                // find the same account.
                string name = userName.Contains("\\") ? userName.Substring(userName.LastIndexOf('\\') + 1) : userName;
                using (var searcher = new ManagementObjectSearcher("SELECT SID FROM Win32_UserAccount WHERE Name = '" + name.Replace("'", "''") + "'"))
                {
                    // When several accounts share the name, the first row WMI returns wins; no row
                    // gives null.
                    return searcher.Get().Cast<ManagementObject>().Select(o => o["SID"]?.ToString()).FirstOrDefault();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
