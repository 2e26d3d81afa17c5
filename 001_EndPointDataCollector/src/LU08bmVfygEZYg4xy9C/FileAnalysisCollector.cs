/*
 * Scans a configured directory tree and builds one JSON entry for each file that passes the
 * policy's extension and excluded-path filters. Each entry holds hashes, optional entropy,
 * shell-property metadata and a state that compares the file's dates with the previous scan. When
 * investigation is enabled, the text of matching files is searched with regexes and optionally an
 * external PowerShell script, which sets tags and a risk level from 0 to 3. A named mutex limits
 * the scan to one run at a time. A JSON settings file under ProgramData, whose path the
 * constructor fixes, keeps the last scan time for each entry guid: it is read before the file loop
 * and written after it. Entries are POSTed in batches of 100 when the run comes from the agent,
 * and are written to one indented JSON file when a results path is given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using EndPointDataCollector;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Environment = System.Environment;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using EndPointDataCollector.Helpers;
using System.Security.Cryptography;

namespace LU08bmVfygEZYg4xy9C
{
    /// <summary>
    /// Collector that does a single pass over one directory per call; all per-run values are locals
    /// of Collect, so only settingsFilePath lives on the instance.
    /// </summary>
    class FileAnalysisCollector : CollectorBase
    {
        /// <summary>
        /// Set once by the constructor and shared by GetSettingsLastScanTime and
        /// SaveSettingsLastScanTime, so both read and write the same JSON file.
        /// </summary>
        private string settingsFilePath;

        /// <summary>
        /// Entry point called through CollectorBase; the whole policy object goes to Collect.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => Collect(config);

        /// <summary>
        /// The task's value is a bool. It is false when the mutex is busy or the config or
        /// directory is missing. Otherwise it is true once the loop, sending and saving have run,
        /// even if some files failed along the way.
        /// </summary>
        public async Task<object> Collect(JObject policy)
        {
            Logger.fqqPKUOnu2("file analysis started");

            bool result = false;

            // The name is a fixed string, so every run of this collector asks for the same mutex.
            string mutexName = "forensics_file_analysis";
            HeldMutex mutex = new HeldMutex(mutexName);

            try
            {
                // The mutex is let go in the finally block, and the call returns false whenever
                // the config or directory is missing.
                if (!mutex.WaitOne(1000, false))
                {
                    // Reached when the mutex is not obtained within 1000 ms; nothing in the policy
                    // has been read yet.
                    Logger.fqqPKUOnu2("canceled. another instance of fileanalysis running.");
                    return false;
                }

                // The value is trimmed and lowercased before the comparison, so "True" or " TRUE "
                // both count. A missing key gives null and so false.
                string fromAgentValue = policy["from_agent"]?.ToString()?.ToLower()?.Trim();
                bool fromAgent = (fromAgentValue == "true");

                // The flag becomes true here, but the early returns below return a literal false
                // and never use it.
                result = await Task.FromResult(true);

                // The config is looked up under policy.policy.config. Top-level keys such as
                // from_agent, file_max_size, wsa_path, results_url, results_path and device_guid
                // are read from the outer policy instead.
                JObject config = (JObject)policy["policy"]?["config"];
                if (config == null)
                {
                    Logger.fqqPKUOnu2("cannot find file analysis policy config");
                    Logger.fqqPKUOnu2("finished");
                    return false;
                }

                // The directory must both pass the StringHelper.vActCufVvw test and exist on disk
                // before any file is enumerated.
                string directory = config["directory"]?.ToString();
                if (StringHelper.vActCufVvw(directory) || !Directory.Exists(directory))
                {
                    Logger.fqqPKUOnu2($"cannot find directory, either it is empty or not exist: \"{directory}\"");
                    Logger.fqqPKUOnu2("finished");
                    return false;
                }

                // create file type list from policy
                string[] fileTypes = config["file_types_json"]?.ToObject<string[]>() ?? new string[0];
                // A missing list becomes an empty array, so the matching filter then excludes
                // nothing.
                string[] excludedDirectories = config["excluded_directory_list_json"]?.ToObject<string[]>() ?? new string[0];
                string[] excludedFileTypes = config["excluded_file_types_json"]?.ToObject<string[]>() ?? new string[0];

                //create function to filter file according to the policy
                bool isFileEligible(string file)
                {
                    //if filter is empty select all files or select all files if any of the file type is suitable to that file
                    if (fileTypes.Count() == 0 || fileTypes.Any(ft => Path.GetExtension(file).Equals(ft)))
                    {
                        //if directory is not in the excluded list select file
                        if (!excludedDirectories.Any(de => file.Contains(de)))
                        {
                            //if file is not in the excluded list
                            return !excludedFileTypes.Any(fe => Path.GetExtension(file).Equals(fe, StringComparison.OrdinalIgnoreCase));
                        }

                    }
                    // Reached when the extension is not in a non-empty type list, or when the full
                    // path contains an excluded entry. Type matches are exact and case-sensitive,
                    // so ".PHP" does not pass a ".php" filter, while excluded types ignore case.
                    // An excluded directory is matched as any substring of the path, so "log" also
                    // drops "C:\site\catalog\a.php".
                    return false;
                }

                // The recursive listing is filtered and turned into an array, so the count is
                // known and logged before any file is processed.
                string[] files = FileEnumerator.yrZ1PG9TwH(directory, "*.*", SearchOption.AllDirectories).Where(isFileEligible).ToArray();

                Logger.fqqPKUOnu2($"all files' paths are taken from: \"{directory}\"");
                Logger.fqqPKUOnu2($"\"{files.Count()}\" files found and will be processed");

                int waitInterval = 0;
                // A missing or non-integer value gives 250 ms. Zero is accepted and means no pause
                // between files.
                if (!int.TryParse(config["wait_interval_ms"]?.ToString(), out waitInterval)) waitInterval = 250;
                Logger.fqqPKUOnu2($"interval between files' analysis: \"{waitInterval}\"");

                int maxFileSize;
                // The value is taken as megabytes, so 5 gives 5 * 1024 * 1024 = 5,242,880 bytes. A
                // missing or non-integer value gives 1,048,576 bytes, which is 1 MB. The limit
                // caps both the bytes read for entropy and the text read for content analysis.
                if (int.TryParse(policy["file_max_size"]?.ToString(), out maxFileSize))
                    maxFileSize = maxFileSize * 1024 * 1024; //this is mb
                else maxFileSize = 1048576;  //this is bytes
                Logger.fqqPKUOnu2($"file max size for analysis: \"{maxFileSize}\"");

                int entropyThreshold;
                // An integer threshold with a default of 5. A file is tagged only when its float
                // entropy is strictly greater, so 5.0 does not count but 5.01 does.
                if (!int.TryParse(config["entropy_threshold"]?.ToString(), out entropyThreshold)) entropyThreshold = 5; //default value
                Logger.fqqPKUOnu2($"entropy threshold: \"{entropyThreshold}\"");

                // The analyzer path is checked for each file at the point of use, so a missing
                // script only skips that step and logs once per analyzed file.
                string wsaPath = policy["wsa_path"]?.ToString();

                // Read once before the loop, so every file is compared against the same previous
                // scan. An empty string, meaning no record, makes CalculateFileState use its age
                // rule instead.
                string lastScanTime = GetSettingsLastScanTime(config["entry_guid"]?.ToString());

                // These flags are true only for the exact string "1"; a missing key is false.
                bool calculateEntropy = (config["calculate_entropy"]?.ToString()?.Equals("1")) ?? false;

                bool enableInvestigation = (config["enable_investigation"]?.ToString()?.Equals("1")) ?? false;

                // The all-files flag alone sends every eligible file to content analysis. The
                // updated-files flag only adds files whose state comes out as 1.
                bool analyzeAllFiles = (config["enable_content_analysis_all_files"]?.ToString()?.Equals("1")) ?? false;

                bool analyzeUpdatedFiles = (config["enable_content_analysis_updated_files"]?.ToString()?.Equals("1")) ?? false;

                bool getContentForRiskyFiles = (config["get_content_for_risky_files"]?.ToString()?.Equals("1")) ?? false;

                string[] contentAnalysisFileTypes = config["content_analysis_file_types_json"]?.ToObject<string[]>() ?? new string[0];

                string[] investigatedFunctions = config["investigated_functions_json"]?.ToObject<string[]>() ?? new string[0];

                // All entries are kept in memory until the loop ends, and are then batched for
                // sending and written to the results file.
                JArray entries = new JArray();

                foreach (string file in files)
                {
                    // Any exception in this block logs the error and drops only this file; the
                    // loop goes on to the next one.
                    try
                    {
                        JObject fileEntry = new JObject();

                        JArray tags = new JArray();

                        // The three hash values come from FileHashCalculator methods; hash_imphash
                        // is always an empty string.
                        fileEntry.Add("hash_md5", FileHashCalculator.lRY1VOcV6J(file));
                        fileEntry.Add("hash_sha1", FileHashCalculator.fGn1GWhVUu(file));
                        fileEntry.Add("hash_sha256", FileHashCalculator.VSC1EFqDBj(file));
                        fileEntry.Add("hash_imphash", "");
                        fileEntry.Add("file_name", Path.GetFileName(file));
                        fileEntry.Add("file_extension", Path.GetExtension(file));
                        fileEntry.Add("file_path", file);

                        float entropy = 0f;
                        if (calculateEntropy)
                            entropy = EntropyCalculator.eQ7tOcj9xV(file, maxFileSize);
                        fileEntry.Add("file_entropy", entropy);

                        // Merge adds whichever attribute keys were read. If the shell lookup
                        // failed partway, file_modified, file_created or file_size may be missing,
                        // and the checks below handle that.
                        fileEntry.Merge(GetExtendedFileAttributes(file));

                        int fileState = 0;

                        // If either date from ConfigReader.chg1xNZRfp is null or empty, the state
                        // is 0 and CalculateFileState is not called.
                        if (string.IsNullOrEmpty(ConfigReader.chg1xNZRfp(fileEntry, "file_modified"))
                            || string.IsNullOrEmpty(ConfigReader.chg1xNZRfp(fileEntry, "file_created")))
                        {
                            Logger.fqqPKUOnu2($"file modified date or created date is null or empty: \"{file}\"");
                            fileState = 0;
                        }
                        else
                        {
                            // The age in days comes from config as raw text; CalculateFileState
                            // parses it and falls back to 30 days.
                            fileState = CalculateFileState(lastScanTime,
                                ConfigReader.chg1xNZRfp(fileEntry, "file_created"),
                                ConfigReader.chg1xNZRfp(fileEntry, "file_modified"),
                                config["content_analysis_file_age_days"]?.ToString());
                        }

                        fileEntry.Add("file_state", fileState);


                        // Stays 0 unless investigation is enabled, the file is selected for
                        // content analysis and one of the rules below matches.
                        int riskLevel = 0;
                        if (enableInvestigation)
                        {
                            // This extension test is exact and case-sensitive, unlike the
                            // excluded-type test in the filter.
                            bool isContentAnalysisFileType = contentAnalysisFileTypes.Any(t => t.Equals(Path.GetExtension(file)));

                            // A file is read when any of the three triggers holds. For example,
                            // with only the updated-files flag set, a file in state 2 is skipped
                            // and a file in state 1 is read.
                            if (analyzeAllFiles || isContentAnalysisFileType || (analyzeUpdatedFiles && (fileState == 1)))
                            {
                                if (!int.TryParse(fileEntry["file_size"]?.ToString(), out int fileSize))
                                {
                                    Logger.fqqPKUOnu2(
                                        $"file size could not be retrieved as number for: \"{file}\", size: \"{fileEntry["file_size"]}\"");
                                    continue;
                                }


                                string content = "";
                                // Files smaller than the limit are read whole as text. At or above
                                // the limit, only the first maxFileSize bytes are decoded as
                                // UTF-8. With the 1 MB default, a 3 MB file is therefore searched
                                // only in its first 1,048,576 bytes.
                                if (fileSize < maxFileSize)
                                {
                                    content = File.ReadAllText(file).ToLower();
                                }
                                else
                                {
                                    byte[] buffer = new byte[maxFileSize];

                                    using (FileStream fileStream = File.Open(file, FileMode.Open, FileAccess.Read))
                                    {
                                        using (BufferedStream bufferedStream = new BufferedStream(fileStream))
                                        {
                                            bufferedStream.Read(buffer, 0, maxFileSize);
                                            content = System.Text.Encoding.UTF8.GetString(buffer).ToLower();
                                        }
                                    }

                                }

                                // An empty file, or one whose text is empty, is logged and left
                                // out of the results. Through continue it also skips the wait.
                                if (string.IsNullOrEmpty(content))
                                {
                                    Logger.fqqPKUOnu2($"file content is null or empty for: \"{file}\"");
                                    continue;
                                }

                                //find all urls
                                MatchCollection urlMatches = Regex.Matches(content,
                                    @"\b((https?)://|www\.)[-A-Z0-9+&@#\/%?=~_|!:,.;]*[-A-Z0-9+&@#\/%=~_|]\b",
                                    RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture |
                                    RegexOptions.CultureInvariant);

                                JArray urlList = new JArray();

                                foreach (Match m in urlMatches)
                                {
                                    urlList.Add(m.Value);
                                }

                                fileEntry.Add("file_url_list", urlList.ToString());

                                // Each configured function name is matched literally as a whole
                                // word. Null or empty names are skipped.
                                bool hasInvestigatedFunction = investigatedFunctions.Any(f =>
                                    !string.IsNullOrEmpty(f) && Regex.IsMatch(content, "\\b" + Regex.Escape(f) + "\\b",
                                        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant));

                                // These are plain substrings with no word boundaries, so "shell"
                                // also matches inside "webshell" or "shellfish" and tags the file
                                // neopi.
                                bool hasRiskyFunction = Regex.IsMatch(content,
                                        @"(eval\(|file_put_contents|base64_decode|python_eval|exec\(|passthru|popen|proc_open|pcntl|assert\(|system\(|shell)",
                                        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

                                // Matches any one of three literal character sequences built
                                // around "$_". Any match counts as a level-3 pattern.
                                bool hasHighRiskPattern = Regex.IsMatch(content,
                                    @"(@\$_\[\]=|\$_=@\$_GET|\$_\[\+""\]=)",
                                    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);


                                // Starts false, so when the analyzer path is missing the verdict
                                // rests on the regex rules alone.
                                bool webShellDetected = false;
                                if (string.IsNullOrEmpty(wsaPath) || !File.Exists(wsaPath))
                                    Logger.fqqPKUOnu2(
                                        $"wsa_path is null/empty or does not exists on: \"{wsaPath}\", wsa analysis will be skipped.");
                                else
                                    webShellDetected = GetWebShellAnalyzerResult(wsaPath, file);

                                // The tiers are exclusive, and only the highest matching tier adds
                                // tags. For example, a file with a high-risk pattern, a risky
                                // function and a URL gets level 3 and only the neopi_high_risk
                                // tag.
                                if (webShellDetected || hasHighRiskPattern)
                                {
                                    if (webShellDetected) tags.Add("web_shell_analyzer");
                                    if (hasHighRiskPattern) tags.Add("neopi_high_risk");
                                    riskLevel = 3;
                                }
                                else if (hasInvestigatedFunction || hasRiskyFunction || (entropy > entropyThreshold))
                                {
                                    if (hasInvestigatedFunction) tags.Add("risky_function");
                                    if (hasRiskyFunction) tags.Add("neopi");
                                    if (entropy > entropyThreshold) tags.Add("high_entropy");
                                    riskLevel = 2;
                                }
                                else if (urlList.Count > 0)
                                {
                                    tags.Add("risky_url");
                                    riskLevel = 1;
                                }

                                fileEntry.Add("tags", tags.ToString());

                                // When enabled, the stored content is the lowercased text, cut at
                                // maxFileSize bytes for large files.
                                if (getContentForRiskyFiles)
                                {
                                    fileEntry.Add("file_content", content);
                                }
                                urlList.Clear();
                            }
                        }

                        // Every recorded entry carries this key, with 0 when no investigation ran.
                        fileEntry.Add("file_risk_detected", riskLevel);

                        // The guid is built from name, path, owner, size and SHA-256 with the
                        // machine name, so an unchanged file hashes to the same guid on every
                        // scan.
                        string entryGuid = HashHelper.KUFPSnpb8S(
                            $"{Environment.MachineName}_{fileEntry["file_name"]}_{fileEntry["file_path"]}" +
                            $"_{fileEntry["file_owner"]}_{fileEntry["file_size"]}_{fileEntry["hash_sha256"]}_");

                        fileEntry.Add("entry_guid", entryGuid);

                        // Only entries that reach this point are sent or saved; skipped or failed
                        // files leave no trace in the results.
                        entries.Add(fileEntry);
                    }
                    catch (Exception ex)
                    {
                        Logger.fqqPKUOnu2($"error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                    }

                    // A blocking sleep inside the async method that runs once per processed file,
                    // whether or not it succeeded.
                    Thread.Sleep(waitInterval);
                }

                bool canSaveExecutionTime;

                // The last scan time is saved only when config has both entry_guid and name
                // passing the StringHelper.vActCufVvw test. The stored time is taken after the
                // loop ends, not when the scan began.
                canSaveExecutionTime =
                    !StringHelper.vActCufVvw(config["entry_guid"]?.ToString()) &&
                    !StringHelper.vActCufVvw(config["name"]?.ToString());

                if (canSaveExecutionTime)
                {
                    Logger.fqqPKUOnu2($"saving execution time for settings: \"{config["name"]?.ToString()}\".");

                    this.SaveSettingsLastScanTime(config["entry_guid"]?.ToString(), config["name"]?.ToString());
                }
                else
                {
                    Logger.fqqPKUOnu2("settings entry guid or name is empty, last scan time could not be saved.");
                }

                Logger.fqqPKUOnu2($"collected entries: {entries.Count}");

                // With no entries, nothing is sent and no results file is written.
                if (entries.Count > 0)
                {
                    string resultsUrl;
                    resultsUrl = policy["results_url"]?.ToString();

                    if (!StringHelper.vActCufVvw(resultsUrl))
                    {
                        Logger.fqqPKUOnu2("sending data...");

                        // Entries are split into groups of at most 100; for example, 250 entries
                        // give batches of 100, 100 and 50.
                        int batchSize = 100;
                        List<List<JObject>> batches = new List<List<JObject>>();
                        List<JObject> currentBatch = new List<JObject>();
                        foreach (JObject notificationEvent in entries)
                        {
                            currentBatch.Add(notificationEvent);

                            if (currentBatch.Count >= batchSize)
                            {
                                batches.Add(currentBatch);
                                currentBatch = new List<JObject>();
                            }
                        }

                        // Adds the final partial batch; without this step, the remainder after the
                        // last full batch would be lost.
                        if (currentBatch.Count > 0)
                            batches.Add(currentBatch);

                        if (fromAgent)
                        {
                            // Batches are awaited one after another. A failing batch is logged,
                            // and the remaining batches are still attempted.
                            foreach (List<JObject> jsonList in batches)
                            {
                                try
                                {
                                    var request = new JObject();
                                    // The command string is sent exactly as written, and the
                                    // receiving side must expect this spelling.
                                    request.Add("cmd", "send_data_file_anaylsis_results");
                                    request.Add("entries", new JArray(jsonList));
                                    // The device id comes from the top-level policy's device_guid,
                                    // and the hostname comes from the local machine.
                                    request.Add("device_id", policy["device_guid"]?.ToString());
                                    request.Add("hostname", Environment.MachineName);
                                    await ForensicsCollector.APIClient.POST(resultsUrl, request);

                                    Logger.fqqPKUOnu2($"sent entries: {jsonList.Count}");
                                }
                                catch (Exception ex)
                                {
                                    Logger.fqqPKUOnu2($"error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                                }

                                Logger.fqqPKUOnu2($"data sending completed");
                            }
                        }

                        else

                        {
                            foreach (List<JObject> jsonList in batches)
                            {
                                Logger.fqqPKUOnu2($"data sending completed");
                            }
                        }
                    }
                    else
                        Logger.fqqPKUOnu2("setting results_url not found. data sending skipped");

                    // Saving does not depend on whether sending happened or succeeded. It runs
                    // whenever entries exist and results_path is set.
                    string resultsPath = policy["results_path"]?.ToString();
                    if (!StringHelper.vActCufVvw(resultsPath))
                    {
                        Logger.fqqPKUOnu2("saving entries...");
                        try
                        {
                            var resultsFile = new FileInfo(resultsPath);
                            // Creates the parent directory first, so a new nested path can be
                            // written. Any existing file at that path is overwritten with the full
                            // entry list.
                            resultsFile.Directory.Create();
                            File.WriteAllText(resultsPath, new JArray(entries).ToString(Formatting.Indented));
                            Logger.fqqPKUOnu2($"saved entries: {entries.Count}");
                        }
                        catch (Exception ex)
                        {
                            Logger.fqqPKUOnu2($"error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }
                    else
                        Logger.fqqPKUOnu2("setting results_path not found. data saving skipped");
                }
            }
            finally
            {
                mutex.Dispose();
            }

            Logger.fqqPKUOnu2("fileanalysis finished");

            return result;

        }

        /// <summary>
        /// Returns a JObject of shell-property values. A property that is absent or null becomes an
        /// empty string, or 0 for is_deleted. If an exception occurs partway, only the keys added
        /// before it are returned, so callers must not assume every key is present.
        /// </summary>
        private JObject GetExtendedFileAttributes(string filePath)
        {
            JObject attributes = new JObject();

            try
            {
                ShellFile shellFile = ShellFile.FromFilePath(filePath);     //requires Microsoft.WindowsAPICodePack.Shell

                IShellProperty createdProperty = shellFile.Properties.GetProperty(SystemProperties.System.DateCreated);
                // The value is parsed in local culture and time, and written in UTC with a Z.
                attributes.Add("file_created", createdProperty != null && createdProperty.ValueAsObject != null
                    ? DateTime.Parse(createdProperty.ValueAsObject.ToString()).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    : "");

                // Uses the same local-to-UTC conversion and format as file_created.
                IShellProperty accessedProperty = shellFile.Properties.GetProperty(SystemProperties.System.DateAccessed);
                attributes.Add("file_accessed",
                    accessedProperty != null && accessedProperty.ValueAsObject != null
                        ? DateTime.Parse(accessedProperty.ValueAsObject.ToString()).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                        : "");

                IShellProperty modifiedProperty = shellFile.Properties.GetProperty(SystemProperties.System.DateModified);
                attributes.Add("file_modified", modifiedProperty != null && modifiedProperty.ValueAsObject != null
                    ? DateTime.Parse(modifiedProperty.ValueAsObject.ToString()).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    : "");

                // Stored as the raw text of the property value; Collect later needs it to parse as
                // an int.
                IShellProperty sizeProperty = shellFile.Properties.GetProperty(SystemProperties.System.Size);
                attributes.Add("file_size",
                    sizeProperty != null && sizeProperty.ValueAsObject != null
                        ? sizeProperty.ValueAsObject.ToString()
                        : "");

                IShellProperty lastAuthorProperty =
                    shellFile.Properties.GetProperty(SystemProperties.System.Document.LastAuthor);
                attributes.Add("file_last_saved_by",
                    lastAuthorProperty != null && lastAuthorProperty.ValueAsObject != null ? lastAuthorProperty.ValueAsObject.ToString() : "");

                IShellProperty titleProperty = shellFile.Properties.GetProperty(SystemProperties.System.Title);
                attributes.Add("title",
                    titleProperty != null && titleProperty.ValueAsObject != null ? titleProperty.ValueAsObject.ToString() : "");

                IShellProperty subjectProperty = shellFile.Properties.GetProperty(SystemProperties.System.Subject);
                attributes.Add("subject",
                    subjectProperty != null && subjectProperty.ValueAsObject != null ? subjectProperty.ValueAsObject.ToString() : "");

                IShellProperty authorProperty = shellFile.Properties.GetProperty(SystemProperties.System.Author);
                attributes.Add("author",
                    authorProperty != null && authorProperty.ValueAsObject != null ? authorProperty.ValueAsObject.ToString() : "");

                IShellProperty ownerProperty = shellFile.Properties.GetProperty(SystemProperties.System.FileOwner);
                attributes.Add("file_owner",
                    ownerProperty != null && ownerProperty.ValueAsObject != null ? ownerProperty.ValueAsObject.ToString() : "");

                IShellProperty managerProperty = shellFile.Properties.GetProperty(SystemProperties.System.Document.Manager);
                attributes.Add("file_manager",
                    managerProperty != null && managerProperty.ValueAsObject != null
                        ? managerProperty.ValueAsObject.ToString()
                        : "");

                IShellProperty companyProperty = shellFile.Properties.GetProperty(SystemProperties.System.Company);
                attributes.Add("company",
                    companyProperty != null && companyProperty.ValueAsObject != null ? companyProperty.ValueAsObject.ToString() : "");

                IShellProperty contentTypeProperty = shellFile.Properties.GetProperty(SystemProperties.System.ContentType);
                attributes.Add("file_content_type",
                    contentTypeProperty != null && contentTypeProperty.ValueAsObject != null
                        ? contentTypeProperty.ValueAsObject.ToString()
                        : "");


                //per msdn: https://msdn.microsoft.com/en-us/library/windows/desktop/dd561977(v=vs.85).aspx
                //system.isdeleted - valuetype is boolean: true, false
                IShellProperty isDeletedProperty = shellFile.Properties.GetProperty(SystemProperties.System.IsDeleted);

                // Stored as the number 1 only when the value's text is "true", ignoring case;
                // anything else, including a missing value, gives 0.
                attributes.Add("is_deleted",
                    isDeletedProperty != null && isDeletedProperty.ValueAsObject != null &&
                    isDeletedProperty.ValueAsObject.ToString().ToLower() == "true"
                    ? 1
                    : 0);

                IShellProperty keywordsProperty =
                    shellFile.Properties.GetProperty(SystemProperties.System.Keywords);
                // The keywords value is stored through ToString() exactly as the property returns
                // it.
                attributes.Add("file_tags",
                    keywordsProperty != null && keywordsProperty.ValueAsObject != null
                        ? keywordsProperty.ValueAsObject.ToString()
                        : "");
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller gets whatever attributes
                // were collected before it.
                Logger.fqqPKUOnu2($"GetExtendedFileAttributes -> Error:");
                Logger.fqqPKUOnu2($"{ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return attributes;
        }

        /// <summary>
        /// Returns 0, 1 or 2. With no last scan, 1 means the file was last modified more than the
        /// age in days ago (default 30). Otherwise 2 means it was created and last modified before
        /// the last scan, 1 means it was modified after it though created before it, or modified
        /// before it though created after it, and 0 means it is newer. A parse error gives 0.
        /// </summary>
        private int CalculateFileState(string lastScanTime, string fileCreated,
            string fileModified, string contentAnalysisFileAgeDays)
        {
            int result = 0;

            try
            {
                DateTime? lastScan = null;
                if (!string.IsNullOrEmpty(lastScanTime))
                {
                    lastScan = DateTime.ParseExact(lastScanTime, "yyyy-MM-ddTHH:mm:ss.fffZ",
                        System.Globalization.CultureInfo.InvariantCulture);
                }

                DateTime created =
                    DateTime.ParseExact(fileCreated, "yyyy-MM-ddTHH:mm:ss.fffZ",
                        System.Globalization.CultureInfo.InvariantCulture);
                DateTime modified =
                    DateTime.ParseExact(fileModified, "yyyy-MM-ddTHH:mm:ss.fffZ",
                        System.Globalization.CultureInfo.InvariantCulture);

                int fileAgeDays;
                if (!int.TryParse(contentAnalysisFileAgeDays, out fileAgeDays))
                {
                    // A missing or non-integer age gives 30 days. Zero or negative values pass
                    // through as given.
                    fileAgeDays = 30;
                }

                if (!lastScan.HasValue)
                {
                    // With age 30, a file modified 45 days ago gets 1 and one modified 10 days ago
                    // gets 0.
                    if (DateTime.UtcNow.AddDays(-1 * fileAgeDays) > modified)
                    {
                        result = 1;
                    }
                    else
                    {
                        result = 0;
                    }
                }

                else
                {

                    // A file created before the last scan gets 2, or 1 when it was modified after it.
                    if (lastScan > created)
                    {
                        // With the last scan at time T: created and modified before T gives 2, and
                        // created before T but modified after T gives 1.
                        result = lastScan > modified ? 2 : 1;
                    }
                    else if (lastScan > modified)
                    {
                        // Created after T but modified before T gives 1, for example a copied file
                        // that keeps an older modified time. Created and modified after T leaves
                        // 0.
                        result = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.fqqPKUOnu2($"CalculateFileState -> Error:");
                Logger.fqqPKUOnu2($"{ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            // Any parse failure lands here as 0, the same value as a new file, so a malformed date
            // is not reported as updated.
            return result;
        }

        /// <summary>
        /// Returns the stored time for this guid as UTC text, or an empty string when the file, the
        /// record or the key is missing, or when reading fails. The text must match the format
        /// CalculateFileState parses; otherwise that method logs an error and the state becomes 0.
        /// </summary>
        private string GetSettingsLastScanTime(string entryGuid)
        {
            string lastScanTime = "";

            try
            {
                if (File.Exists(settingsFilePath))
                {
                    var jObj = JsonConvert.DeserializeObject(File.ReadAllText(settingsFilePath)) as JObject;
                    var settingsObj = jObj[entryGuid];

                    if (settingsObj != null)
                    {
                        var lastScanTimeObj = settingsObj["last_scan_time"];
                        // The stored value is cast to DateTime, so it must be a date token or a
                        // parsable date string; anything else throws and is logged, and the empty
                        // string is returned.
                        lastScanTime = lastScanTimeObj != null ? ((DateTime)lastScanTimeObj).ToUniversalTime().ToJSONTime() : lastScanTime;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.fqqPKUOnu2($"GetSettingsLastScanTime error:");
                Logger.fqqPKUOnu2($"{ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return lastScanTime;
        }

        /// <summary>
        /// Writes the scan time for one guid. A missing file is created with a single record
        /// holding the name and time. An existing file is updated in place, or gets a new record
        /// that holds only the time.
        /// </summary>
        private void SaveSettingsLastScanTime(string entryGuid, string settingsName)
        {
            try
            {
                string scanTime = DateTime.Now.ToUniversalTime().ToJSONTime();


                if (!File.Exists(settingsFilePath))
                {
                    // Creates the settings directory from the constructor's path, so the first
                    // write succeeds on a new machine.
                    Directory.CreateDirectory(Path.Combine(Environment.ExpandEnvironmentVariables("%programdata%"), "forensics", "tools", "settings"));

                    //create new settings file
                    JObject settingsRecord = new JObject();
                    settingsRecord.Add("name", settingsName);
                    settingsRecord.Add("last_scan_time", scanTime);

                    JObject settingsRoot = new JObject();
                    settingsRoot.Add(entryGuid, settingsRecord);

                    File.WriteAllText(settingsFilePath, settingsRoot.ToString());
                }
                else
                {
                    string settingsText = File.ReadAllText(settingsFilePath);

                    JObject jObj = JsonConvert.DeserializeObject(settingsText) as JObject;
                    var settingsObj = jObj[entryGuid];

                    if (settingsObj != null)
                    {
                        //update last scan time
                        var lastScanTimeObj = settingsObj["last_scan_time"];
                        // When the record exists but has no last_scan_time key, the
                        // null-conditional call leaves it unchanged and the old state persists.
                        lastScanTimeObj?.Replace(scanTime);
                    }
                    else
                    {
                        //create new record
                        JObject newRecord = new JObject();
                        newRecord.Add("last_scan_time", scanTime);

                        jObj.Add(entryGuid, newRecord);
                    }

                    // The whole file is rewritten with every guid's record, including the ones not
                    // touched by this call.
                    File.WriteAllText(settingsFilePath, jObj.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.fqqPKUOnu2($"SaveSettingsLastScanTime error:");
                Logger.fqqPKUOnu2($"{ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs the analyzer in a fresh runspace with the file as -dir and waits up to 30 s. The
        /// file counts as detected only when there are at least two output objects and the first
        /// one parses as a JSON object.
        /// </summary>
        private bool GetWebShellAnalyzerResult(string wsaPath, string filePath)
        {
            // Wait limit for the analyzer, in milliseconds.
            int timeout = 30000; //30sec

            JObject analyzerResult = null;

            try
            {
                // A new runspace is created for each analyzed file and disposed after use.
                PowerShell powerShell = PowerShell.Create(RunspaceMode.NewRunspace);
                powerShell.AddCommand(wsaPath).AddParameter("-dir", filePath);

                var asyncResult = powerShell.BeginInvoke();
                // When the wait times out, the result stays null and the method returns false.
                if (asyncResult.AsyncWaitHandle.WaitOne(timeout))
                {
                    var output = powerShell.EndInvoke(asyncResult);

                    List<PSObject> outputList = output.Cast<PSObject>().ToList();

                    if (outputList != null && outputList.Count > 1)
                    {
                        try
                        {
                            // A first output object that does not parse as JSON is ignored and
                            // leaves the result null, so the file counts as not detected.
                            analyzerResult = JObject.Parse(outputList[0].ToString());
                        }
                        catch
                        {
                            //ignore
                        }
                    }

                    outputList.Clear();
                }
                else
                {
                    Logger.fqqPKUOnu2($"GetWebShellAnalyzerResult -> Unable to complete running powershell script within {timeout} milliseconds.");
                }

                powerShell.Dispose();
            }
            catch (Exception ex)
            {
                Logger.fqqPKUOnu2($"GetWebShellAnalyzerResult -> Analysis error:");
                Logger.fqqPKUOnu2($"{ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            // Exceptions from starting or running the script are logged and give false, the same
            // result as a clean, non-matching run.
            return analyzerResult != null;
        }

        /// <summary>
        /// Fixes the settings file under the expanded %programdata% path, inside the
        /// forensics\tools\settings directory that SaveSettingsLastScanTime creates when needed.
        /// </summary>
        public FileAnalysisCollector()
        {
            this.settingsFilePath =
                Path.Combine(Environment.ExpandEnvironmentVariables("%programdata%"), "forensics", "tools", "settings", "forensics_windows_files_settings_executions.json");
        }
    }
}
