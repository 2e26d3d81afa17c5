using System.Management;
using System.Threading.Tasks;

namespace SecurityControls
{
    /// <summary>
    /// The operating system's name (Win32_OperatingSystem Caption), which the hardening job
    /// compares with each control's "system" outside agent runs.
    /// </summary>
    internal static class SystemInfo
    {
        static string caption;

        public static void oLwhpZKL7()
        {
            caption = null;
            foreach (ManagementObject os in new ManagementObjectSearcher(@"root\CIMV2", "SELECT Caption FROM Win32_OperatingSystem").Get())
            {
                caption = os["Caption"]?.ToString();
            }
        }

        public static Task<string> IobVHJRTn() => Task.FromResult(caption);
    }
}
