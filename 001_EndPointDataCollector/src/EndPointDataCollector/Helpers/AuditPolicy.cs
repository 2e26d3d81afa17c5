using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace EndPointDataCollector.Helpers
{
    /// <summary>
    /// The system audit policy of one subcategory, as auditpol reports it (/get /r, one CSV row:
    /// Machine Name, Policy Target, Subcategory, Subcategory GUID, Inclusion Setting, ...).
    /// </summary>
    public static class AuditPolicy
    {
        /// <summary>
        /// Success and Failure combine, so both set gives 3. None is used only when neither is set.
        /// </summary>
        [Flags]
        public enum AUDIT_POLICY_INFORMATION_TYPE
        {
            Success = 1,
            Failure = 2,
            None = 4
        }

        public static AuditPolicyEntry GetSystemPolicy(string subcategoryGuid)
        {
            string[] row = Query(subcategoryGuid);
            // Column 4 is Inclusion Setting. "Success and Failure" sets both flags. A short row
            // gives "", and so None.
            string setting = row.Length > 4 ? row[4] : "";
            AUDIT_POLICY_INFORMATION_TYPE info = 0;
            // The match is a case-sensitive substring match.
            if (setting.Contains("Success")) info |= AUDIT_POLICY_INFORMATION_TYPE.Success;
            if (setting.Contains("Failure")) info |= AUDIT_POLICY_INFORMATION_TYPE.Failure;
            if (info == 0) info = AUDIT_POLICY_INFORMATION_TYPE.None;
            return new AuditPolicyEntry { AuditSubCategoryGuid = subcategoryGuid, AuditingInformation = info };
        }

        public static string GetSubCategoryDisplayName(string subcategoryGuid)
        {
            string[] row = Query(subcategoryGuid);
            // Column 2 is the subcategory name. A short row gives null.
            return row.Length > 2 ? row[2] : null;
        }

        static string[] Query(string subcategoryGuid)
        {
            // Braces are trimmed and added back, so the GUID may be passed with or without them.
            // Every call starts auditpol again.
            var startInfo = new ProcessStartInfo("Auditpol", "/get /subcategory:{" + subcategoryGuid.Trim('{', '}') + "} /r")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (Process proc = Process.Start(startInfo))
            {
                // Empty lines are removed, so lines[1] is the first data row after the CSV header.
                // Output is read before WaitForExit so a full pipe cannot block the exit.
                string[] lines = proc.StandardOutput.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                proc.WaitForExit();
                // A non-zero exit, or output with no data row, throws with auditpol's output as
                // the message.
                if (proc.ExitCode != 0 || lines.Length < 2)
                {
                    throw new InvalidOperationException("auditpol: " + string.Join(" ", lines));
                }
                return lines[1].Split(',').Select(c => c.Trim()).ToArray();
            }
        }
    }

    public class AuditPolicyEntry
    {
        public string AuditSubCategoryGuid { get; set; }
        public AuditPolicy.AUDIT_POLICY_INFORMATION_TYPE AuditingInformation { get; set; }
    }
}
