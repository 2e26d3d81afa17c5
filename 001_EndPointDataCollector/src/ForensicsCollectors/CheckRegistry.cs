using System;
using System.Collections.Generic;

namespace ForensicsCollectors
{
    /// <summary>
    /// Creates collection checks by their task name.
    /// </summary>
    internal static class CheckRegistry
    {
        /// <summary>
        /// Keys use the default ordinal, case-sensitive comparer, so "Windows_Updater" does not
        /// match "windows_updater". Each key must be unique, or the type initializer throws when
        /// the class is first used. Both the "_av" and "_antivirus" names map to
        /// AntivirusInventory, so either task name creates the same check.
        /// </summary>
        private static Dictionary<string, Type> CheckTypes =
            new Dictionary<string, Type>
            {
                { "autoruns_deep", typeof(ForensicsCollector.Collectors.AutorunsDeepCollector) },
                { "forensics_inventory_apps_installed", typeof(AppsInstalledInventory.AppsInstalledCollector) },
                { "forensics_inventory_computer_analysis", typeof(App.ComputerInventory.ComputerAnalysisCollector) },
                { "forensics_inventory_network_adapters", typeof(NetworkAdapterInventory.NetworkAdapterInventoryCollector) },
                { "forensics_inventory_network_shares", typeof(NetworkSharesInventory.InventoryNetworkSharesCollector) },
                { "forensics_inventory_ports_listening", typeof(PortsListingInventory.InventoryPortsListeningCollector) },
                { "forensics_inventory_security_center_av", typeof(SecurityCenterInventory.AntivirusInventory) },
                { "forensics_inventory_security_center_antivirus", typeof(SecurityCenterInventory.AntivirusInventory) },
                { "forensics_inventory_security_center_firewall", typeof(FirewallInventory.FirewallInventoryCollector) },
                { "forensics_winlog_eventlog", typeof(EventLogAnalysis) },
                { "forensics_winlog_sysmon", typeof(SysmonAnalysis) },
                { "forensics_macro_analysis", typeof(ForensicsCollector.Collectors.MacroAnalysis) },
                { "forensics_thor_analysis", typeof(ThorCollection.ThorCollectorJob) },
                { "forensics_network_adapter_activity_analysis", typeof(NetworkAdapterTracking.NetworkAdapterTrackingCollector) },
                { "forensics_file_analysis", typeof(LU08bmVfygEZYg4xy9C.FileAnalysisCollector) },
                { "forensics_security_control_by_hardening", typeof(SecurityControls.ControlCheckRunner) },
                { "forensics_remediation_job", typeof(CleanupJobs.RemediationJob) },
                { "forensics_windows_generic_artifacts", typeof(WindowsArtifactCollection.WindowsArtifactCollector) },
                { "windows_packages", typeof(ForensicsCollector.Collectors.WindowsPackages) },
                { "forensics_iis_analysis", typeof(Forensics.Iis.IisAnalysis) },
                { "unblock_device_network", typeof(NetworkIsolation.DeviceNetworkUnblock) },
                { "forensics_windows_threat_monitoring", typeof(r0tqlOOLjS9RjgHb1sE.ThreatMonitoringCollector) },
                { "forensics_security_control_assesment", typeof(IisSecurityAssessment.IisSecurityControlAssessor) },
                // { "forensics_windows_object_and_honeypot_access", typeof(HoneypotAccessAnalysis) },
                { "forensics_windows_file_activity_tracking", typeof(ForensicsCollector.Collectors.FileActivityTracking) },
                { "forensics_edr_analysis", typeof(EndPointDataCollector.Collectors.EndpointSecurity.EdrAnalysis) },
                { "forensics_dlp_analysis", typeof(DlpAnalysis.DlpAnalysisTask) },
                { "forensics_windows_last_update_tracking", typeof(WindowsUpdateTracking.WindowsLastUpdateTracker) },
                { "forensics_browsing_history_analysis", typeof(ForensicsCollector.Collectors.BrowsingHistoryAnalysis) },
                // { "forensics_windows_hardware_analysis", typeof(HardwareAnalysis) },
                // { "forensics_user_login_activity", typeof(UserLoginActivity) },
                { "windows_updater", typeof(ForensicsCollector.Collectors.WindowsUpdater) },
                { "endpoint_security_software", typeof(Qf21daywBCjEPBbhTcv.MicrosoftDefenderHealthDataCollector) },
                { "microsoft_defender_health_analysis", typeof(Qf21daywBCjEPBbhTcv.MicrosoftDefenderHealthDataCollector) },
                { "active_directory_collection", typeof(ForensicsCollector.Collectors.ActiveDirectoryCollection) },
                { "forensics_inventory_security_software", typeof(SecurityCenterInventory.SecuritySoftwareCheck) }
            };

        /// <summary>
        /// Returns a new instance on every call, so callers never share state between runs. Returns
        /// null for a null, empty or unregistered name instead of throwing.
        /// </summary>
        public static ForensicCheck
        CreateCheck(string checkName)
        {
            if (TextChecks.IsNullOrEmpty(checkName))
            {
                return null;
            }

            // A key that exists with a null type value would make CreateInstance throw
            // ArgumentNullException.
            if (CheckTypes.ContainsKey(checkName))
            {
                // Activator.CreateInstance needs a public parameterless constructor on the mapped
                // type and throws if there is none. The "as" cast yields null when the type does
                // not derive from ForensicCheck, so a wrongly mapped type looks the same as an
                // unknown name.
                return Activator.CreateInstance(CheckTypes[checkName]) as
                    ForensicCheck;
            }

            return null;
        }
    }
}
