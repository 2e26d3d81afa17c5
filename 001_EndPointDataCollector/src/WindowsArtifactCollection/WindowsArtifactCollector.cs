/*
 * Runs a configurable set of Windows artifact collectors in one pass. CollectAsync reads the
 * "collected_artifacts" array from the job config and looks each entry up in a map of named
 * sub-collectors built by the constructor. It awaits each match in order, handing every one the
 * same config and log sink. A named mutex plus InstanceGuard keep overlapping runs from
 * proceeding, and an error from one entry is logged without stopping the others.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.IO.Compression;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using ArpCacheCollection;
using SmbSessionCollection;
using Forensics.WindowsLocalUsers;
using WindowsLocalAdminForensics;

namespace WindowsArtifactCollection
{
    internal class WindowsArtifactCollector : ArtifactCollector
    {
        ILogSink logger;
        Dictionary<string, ArtifactCollector> collectors;
        string name;
        string mutexName;

        public WindowsArtifactCollector()
        {
            name = "Windows Generic Artifacts";
            mutexName = "forensics_windows_generic_artifacts";
            collectors = new Dictionary<string, ArtifactCollector>();
            // Keys are the strings expected in "collected_artifacts". Dictionary.Add throws on a
            // repeated key, so each key must be unique.
            collectors.Add("forensics_windows_office_mru", new OfficeMruCollector());
            collectors.Add("forensics_windows_hotfixes", new HotfixCollector());
            collectors.Add("forensics_windows_shimcache", new ShimCacheCollector());
            collectors.Add("forensics_windows_arpcache", new ArpCacheCollector());
            collectors.Add("forensics_windows_dnscache", new DnsCacheCollector());
            collectors.Add("forensics_windows_smbsession", new SmbSessionCollector());
            collectors.Add("forensics_windows_prefetch_files", new PrefetchFilesCollector());
            collectors.Add("forensics_windows_local_users", new LocalUsersCollector());
            collectors.Add("forensics_windows_local_admin", new LocalAdminCollector());
            collectors.Add("forensics_windows_amcache", new AmcacheCollector());
            collectors.Add("forensics_windows_pnpdevices", new PnpDevicesCollector());
        }
        /// <summary>
        /// Builds the log sink from the config via JobLog, then follows the same path as a direct
        /// CollectAsync call.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectAsync(config, JobLog(config));

        public override async Task<object> CollectAsync(JObject d, ILogSink f)
        {
            logger = f;
            logger.Add("[" + name + "] started");
            // r is always true here, so a completed run reports true even when single collectors
            // failed; only a declined run returns false.
            bool r = await Task.FromResult(true);
            HeldMutex mutex = new HeldMutex(mutexName);
            try
            {
                // A 100 ms wait means a concurrent run is declined rather than queued. The mutex
                // is let go in the finally block.
                if (!mutex.WaitOne(100))
                {
                    logger.Add("[" + name + "] canceled. another instance of " + name + " running.");
                    return false;
                }
                InstanceGuard.Acquire(logger);
                try
                {
                    // A missing or non-array "collected_artifacts" becomes an empty array, so
                    // nothing runs but the start and finish lines are still logged.
                    JArray artifactList = (d["collected_artifacts"] as JArray) ?? new JArray();
                    foreach (var item in artifactList)
                    {
                        try
                        {
                            // A null entry becomes the text "null". No key matches it, since every
                            // key begins with "forensics_windows_", so it is logged as an unknown
                            // type.
                            string type = item?.ToString() ?? "null";
                            if (collectors.ContainsKey(type))
                            {
                                // Collectors run one after another rather than in parallel, and a
                                // type listed twice runs twice.
                                await collectors[type].CollectAsync(d, logger);
                            }
                            else
                            {
                                logger.Add("[" + name + "] cannot find collector for artifact type: " + type);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Add("[" + name + "] error: " + ex.Message);
                            logger.Add("[" + name + "] " + ex.StackTrace);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Add("[" + name + "] error: " + ex.Message);
                    logger.Add("[" + name + "] " + ex.StackTrace);
                }
                InstanceGuard.Release();
            }
            finally
            {
                // Disposing in finally also covers the declined path, where the method returns
                // early.
                mutex.Dispose();
            }
            logger.Add("[" + name + "] finished");
            return r;
        }
    }
}
