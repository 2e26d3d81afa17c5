/*
 * Maps a forensics type string to a module class and creates a new instance of it through
 * reflection. It returns null when StringHelpers.flMutiRHG2 rejects the string or when no class is
 * registered under it.
 */
using System;
using System.Collections.Generic;
using WindowsThreatMonitoringModule = r0tqlOOLjS9RjgHb1sE.ThreatMonitoringCollector;

static class ForensicModuleResolver
{
    /// <summary>
    /// Keys match exactly with the default case-sensitive comparer, and only one type is
    /// registered.
    /// </summary>
    static Dictionary<string, Type> moduleTypes = new Dictionary<string, Type>
    {
        { "forensics_windows_threat_monitoring", typeof(WindowsThreatMonitoringModule) }
    };

    public static ForensicModuleBase CreateModule(string forensicsType)
    {
        if (StringHelpers.flMutiRHG2(forensicsType))
        {
            return null;
        }

        if (moduleTypes.ContainsKey(forensicsType))
        {
            // The as cast yields null instead of throwing if the registered type doesn't derive
            // from ForensicModuleBase; each call makes a fresh instance.
            return Activator.CreateInstance(moduleTypes[forensicsType]) as ForensicModuleBase;
        }

        return null;
    }
}
