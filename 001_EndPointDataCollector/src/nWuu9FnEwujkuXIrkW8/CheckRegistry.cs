/*
 * Maps string check names to collector instances that are created once in the static constructor,
 * and hands them out by exact name through GetCheck. Each lookup returns the object registered for
 * that name, so every caller using a given name shares one instance and any state it holds.
 * Unknown names yield null rather than an exception, so callers must test the result before using
 * it.
 */
using System.Collections.Generic;
using RaKPqunKwrKAoU9cVYq;
using U4Pf9pjsODZNQPlicJS;
using N1EKH4Ka6dE72hAihqR;
using dJIL4FjpMEJdjnReLqD;
using rLMxtAjFcOODaIApdWS;
using FqI0nBjaFF3qwq1ilwS;
using CMRsZOfYIoEsTqnXlbX;
using LEKDKA7G2hOdG4gnUG0;
using mQaRfHJAOmyG2kLyuFf;
using NNxJjD2iuV1B2X6RnNq;
using cssW83J97leDXoYZWBe;
using a2QG3M2d5wANShMDvXx;
using IYxbdWJdNv4YBf0EfDy;
using JYnrfUnb6YpiEop1f9e;
using JSDgjufCm6rJXLEGbqj;
using DDV0OcfGl3bHB2q13Og;
using IoO6kKGIT1trt9v2C9Q;
using m3TTui7AWhPXPXFnLmy;
using AppsInstalledInventory;
using mU7n0sqR39fALywDA3U;
using TqSc5KfKtK9D2kTgqu2;
using XQOmrBq4AZ7njNm4DCH;
using oiQERwH4fN8l6HTt7JH;
using EERQ14HcXCWE24YhGC2;
using doF0xkiap4XpaE9GcKZ;
using qq9nLBHJPxtfrhTYwwR;
using fWwmONLPdMTim6qGHH6;
using xQ1x9uiDBCafncNBl1r;
using x8PijNL0igntclLJpPR;
using RHOjGWLMhbMtJd53gTm;
using gpCQZbLihf4JLjaSiki;
using yQ5byhK9Bp7D3R8fROk;
using StringHelper;

namespace nWuu9FnEwujkuXIrkW8
{
    static class CheckRegistry
    {
        /// <summary>
        /// Keyed with the default ordinal, case-sensitive string comparer; it is filled only during
        /// static construction, and GetCheck only reads it afterwards.
        /// </summary>
        private static Dictionary<string, CollectorBase> checks;
        static CheckRegistry()
        {
            checks = new Dictionary<string, CollectorBase>();
            // Dictionary.Add throws ArgumentException on a duplicate key, so registering a name
            // twice would make the static constructor throw and every later use of the class would
            // fail with TypeInitializationException.
            checks.Add("autoruns_deep", new AutorunsDeepCheck());
            checks.Add("forensics_inventory_apps_installed", new InventoryAppsInstalledCollector());
            checks.Add("forensics_inventory_computer_analysis", new ComputerAnalysisCheck());
            checks.Add("forensics_inventory_network_adapters", new NetworkAdaptersCheck());
            checks.Add("forensics_inventory_network_shares", new NetworkSharesCheck());
            checks.Add("forensics_inventory_ports_listening", new ListeningPortsCheck());

            // One instance is registered under two keys, so GetCheck returns the same reference
            // for both the av and antivirus names.
            SecurityCenterCheck securityCenterCheck = new SecurityCenterCheck();
            checks.Add("forensics_inventory_security_center_av", securityCenterCheck);
            checks.Add("forensics_inventory_security_center_antivirus", securityCenterCheck);

            checks.Add("forensics_inventory_security_center_firewall", new FirewallCheck());
            checks.Add("forensics_winlog_eventlog", new EventLogCheck());
            checks.Add("forensics_winlog_sysmon", new SysmonCheck());
            checks.Add("forensics_inventory_security_software", new SecuritySoftwareCheck());
            checks.Add("forensics_macro_analysis", new MacroAnalysisCheck());
            checks.Add("forensics_thor_analysis", new ThorAnalysisCheck());
            checks.Add("forensics_network_adapter_activity_analysis", new NetworkAdapterActivityCheck());
            checks.Add("forensics_file_analysis", new FileAnalysisCheck());
            checks.Add("forensics_security_control_by_hardening", new HardeningCheck());
            checks.Add("forensics_remediation_job", new RemediationJobCheck());
            checks.Add("forensics_windows_generic_artifacts", new GenericArtifactsCheck());
            checks.Add("windows_packages", new WindowsPackagesCheck());

            checks.Add("forensics_iis_analysis", new IisAnalysisCheck());
            // Entries are not limited to collectors: any CollectorBase subtype can be registered
            // here and is returned by GetCheck in the same way.
            checks.Add("unblock_device_network", new UnblockDeviceNetworkAction());
            checks.Add("forensics_windows_threat_monitoring", new ThreatMonitoringCheck());
            checks.Add("forensics_security_control_assesment", new SecurityControlAssessmentCheck());
            checks.Add("forensics_windows_object_and_honeypot_access", new HoneypotAccessCheck());
            checks.Add("forensics_windows_file_activity_tracking", new FileActivityTrackingCheck());
            checks.Add("forensics_edr_analysis", new EdrAnalysisCheck());
            checks.Add("forensics_dlp_analysis", new DlpAnalysisCheck());
            checks.Add("forensics_windows_last_update_tracking", new LastUpdateTrackingCheck());
            checks.Add("forensics_browsing_history_analysis", new BrowsingHistoryCheck());

            checks.Add("forensics_windows_hardware_analysis", new HardwareAnalysisCheck());
            checks.Add("forensics_user_login_activity", new UserLoginActivityCheck());
        }

        public static CollectorBase GetCheck(string name)
        {
            // Any name for which TextHelpers.lF0wgAWnjG returns true gets null before the
            // dictionary is consulted.
            if (TextHelpers.lF0wgAWnjG(name))
            {
                return null;
            }
            // Testing ContainsKey before indexing avoids the KeyNotFoundException the indexer
            // throws for a missing key; for example, GetCheck("Autoruns_Deep") returns null
            // because matching is case-sensitive.
            if (checks.ContainsKey(name))
            {
                return checks[name];
            }
            return null;
        }
    }
}
