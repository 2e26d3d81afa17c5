/*
 * Collects forensic records for the DLL and EXE files that IIS's applicationHost.config refers to.
 * RunAsync holds a named mutex for the whole run, reads the IIS version from w3wp.exe and pulls
 * file paths out of the config with a regex. For each file it builds one JSON entry from hashes,
 * shell properties via GetExtendedFileAttributes and, when present, sigcheck output. The entries
 * are then posted in batches of 100 to results_url and written as one indented array to
 * results_path. The logger field is set at the start of RunAsync and the helper methods use it, so
 * they must not run before it.
 */
namespace Forensics.Iis {
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ForensicsCollector;
using EndPointDataCollector;
using ForensicsCollector.Helpers;

internal class IisAnalysis : AnalysisTaskBase {

	/// <summary>
	/// Set by RunAsync before any helper runs; GetIISVersion, GetAllPathsFromConfig and
	/// GetExtendedFileAttributes write their errors here.
	/// </summary>
	private Log logger;

	/// <summary>
	/// Entry point for the task base: runs the analysis with the job's log built from the same
	/// config.
	/// </summary>
	public override Task<object> VjkYVBqIJs(JObject config, string configPath) => RunAsync(config, JobLog(config));

	/// <summary>
	/// Returns false when the run is skipped or ends early (another run holds the mutex, no IIS
	/// version, no config file, no paths), otherwise true, even if no entries were collected or
	/// sending and saving failed.
	/// </summary>
	public async Task<object> RunAsync(JObject parameters, Log logger) {
		this.logger = logger;

		logger.Add("iis analysis started");

		bool retVal = false;
		string mutName = "forensics_iis_analysis";
		HeldMutex mut = new HeldMutex(mutName);
		try {
			// Waits up to 1000 ms for the named mutex; if it is not obtained, the run stops. The
			// early returns inside this try still reach the finally block, so the mutex object is
			// always disposed.
			if (!mut.WaitOne(1000, false)) {
				logger.Add("canceled. another instance of IISAnalysis running.");
				return false;
			}

			// Lower-casing then trimming makes " TRUE " count as "true"; a missing key gives null,
			// so isDetection is false.
			string fromAgent = parameters["from_agent"]?.ToString()?.ToLower()?.Trim();
			bool isDetection = fromAgent == "true" ? true : false;

			retVal = await Task.FromResult(true);

			string iisVersion = GetIISVersion();
			// When PathHelper.xE23tF2Wrj is true for the version (GetIISVersion returns null if
			// the w3svc service lookup fails), the run ends.
			if (PathHelper.xE23tF2Wrj(iisVersion)) {
				logger.Add("iis version is null or empty. Terminating...");
				return false;
			}

			string applicationhostConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "config", "applicationHost.config");
			if (!File.Exists(applicationhostConfigPath)) {
				logger.Add("applicaitonHost.config file is not found. Terminating...");
				return false;
			}

			string sigcheckExePath = parameters["sigcheck_exe_path"]?.ToString();
			// A missing sigcheck path does not stop the run; it is still passed to SigCheckHelper
			// for every file.
			if (PathHelper.xE23tF2Wrj(sigcheckExePath)) {
				logger.Add("sigcheck.exe path is empty or null. some file properties will not be taken.");
			}

			// Paths are deduplicated after environment variables are expanded, so an empty list
			// means the regex found nothing or reading the config failed.
			List<string> filePaths = GetAllPathsFromConfig(applicationhostConfigPath);
			if (filePaths.Count == 0) {
				logger.Add("not dll or exe path found in applicaitonHost.config file.");
				return false;
			}

			logger.Add($"all files' paths are taken from: \"{applicationhostConfigPath}\"");
			logger.Add($"\"{filePaths.Count()}\" files found and will be processed");

			CultureInfo cultureInfo = new CultureInfo("en-US", true);
			// Custom patterns come first; Union drops any en-US pattern that repeats one of them.
			// TryParseExact accepts a signing date matching any entry.
			var p = new[] { "M-d-yyyy", "dd-MM-yyyy", "MM-dd-yyyy", "M.d.yyyy", "dd.MM.yyyy HH:mm", "MM.dd.yyyy HH:mm", "M/d/yyyy h:mm:ss tt", "HH:mm dd.MM.yyyy" }
			.Union(cultureInfo.DateTimeFormat.GetAllDateTimePatterns()).ToArray();

			JArray results = new JArray();
			foreach (string filePath in filePaths) {
				// Each file is isolated: any exception, including a duplicate key from
				// JObject.Add, is logged and only that file's entry is dropped.
				try {
					JObject entry = new JObject();

					entry.Add("hostname", parameters["hostname"]?.ToString());
					entry.Add("device_guid", parameters["device_guid"]?.ToString());
					entry.Add("application_category", (int)DataCategories.IIS);
					entry.Add("application_type", (int)ApplicationTypes.IIS);
					entry.Add("application_version", iisVersion);
					entry.Add("hash_md5", HashHelper.eSS33BljbA(filePath));
					entry.Add("hash_sha1", HashHelper.G3l3WoE3BV(filePath));
					entry.Add("hash_sha256", HashHelper.TiG3T5mXb5(filePath));
					entry.Add("file_name", Path.GetFileName(filePath));
					entry.Add("file_extension", Path.GetExtension(filePath));
					entry.Add("file_path", filePath);
					entry.Add("file_path_normalized", PathHelper.m053CBNfBB(entry["file_path"]?.ToString()));
					// The key text joins hostname, SHA-256 and path with underscores and ends with
					// one, e.g. "host_abc…_C:\x.dll_".
					string entryGuid = EntryKeyHelper.wfj8zKyld0($"{entry["hostname"]?.ToString()}_{entry["hash_sha256"]?.ToString()}_{entry["file_path"]?.ToString()}_");
					entry.Add("entry_guid", entryGuid);

					// Merge adds whatever keys GetExtendedFileAttributes managed to set; if it
					// failed partway, later keys such as file_version are absent.
					entry.Merge(GetExtendedFileAttributes(filePath));

					JObject sigcheckInfo = SigCheckHelper.GetFilePropertiesAsJObject(sigcheckExePath, filePath);
					if (sigcheckInfo != null) {
						entry.Add("publisher", sigcheckInfo["Publisher"]?.ToString());
						entry.Add("product_name", sigcheckInfo["Product"]?.ToString());
						entry.Add("product_version", sigcheckInfo["Prod version"]?.ToString());
						// is_signed is 1 only for the exact text "Signed"; any other or missing
						// value gives 0.
						entry.Add("is_signed", sigcheckInfo["Verified"]?.ToString() == "Signed" ? 1 : 0);
						// An unsigned file's signing date is "n/a": it gets no date. The value is
						// assumed local and converted to UTC for its Z suffix.
						entry.Add("signed_date", DateTime.TryParseExact(sigcheckInfo["Signing date"]?.ToString(), p, cultureInfo, DateTimeStyles.AssumeLocal, out DateTime signedDate) ? signedDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ") : null);
						entry.Add("signature", sigcheckInfo["Signature"]?.ToString());
						entry.Add("signature_status", sigcheckInfo["Signature Status"]?.ToString() == "Valid" ? 1 : 0);
						// On a missing or unparsable value file_entropy stays 0; parsing uses the
						// current culture.
						float.TryParse(sigcheckInfo["Entropy"]?.ToString(), out float file_entropy);
						entry.Add("file_entropy", file_entropy);
					}

					// file_version comes from the merged shell properties; when that key is
					// absent, null is passed. Indexes 0 to 3 are read, so the returned array needs
					// at least four items.
					int?[] versions = VersionParser.fI939utris(entry["file_version"]?.ToString());
					entry.Add("version_level1", versions[0]);
					entry.Add("version_level2", versions[1]);
					entry.Add("version_level3", versions[2]);
					entry.Add("version_level4", versions[3]);

					results.Add(entry);
				} catch (Exception ex) {
					logger.AddException(ex);
					logger.Add($"error: {ex.Message}{(ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "")}\n\tstack trace: {ex.StackTrace}");
				}

				// Adds a 250 ms pause after every file, whether or not it succeeded, so 40 files
				// add about 10 seconds.
				Thread.Sleep(250);
			}
			logger.Add($"collected entries: {results.Count}");
			
			if(results.Count > 0) {
				string isAnalysisDataUrl = parameters["results_url"]?.ToString();
				if (!PathHelper.xE23tF2Wrj(isAnalysisDataUrl)) {
					logger.Add("sending data...");

					// Results are split into consecutive batches: 250 entries give chunks of 100,
					// 100 and 50.
					int batchSize = 100;
					List<List<JObject>> chunks = new List<List<JObject>>();
					List<JObject> currentChunk = new List<JObject>();
					foreach (JObject item in results) {
						currentChunk.Add(item);
						if (currentChunk.Count >= batchSize) {
							chunks.Add(currentChunk);
							currentChunk = new List<JObject>();
						}
					}
					if (currentChunk.Count > 0)
						chunks.Add(currentChunk);

					if (isDetection) {
						foreach (List<JObject> chunk in chunks) {
							// A failed POST is logged and the next chunk is still sent.
							try {
								JObject post_parameters = new JObject();
								post_parameters.Add("cmd", "send_data_iis_anaylsis_results");
								post_parameters.Add("entries", new JArray(chunk));

								// Each request carries one chunk under "entries" with the fixed
								// cmd name.
								await APIClient.POST(isAnalysisDataUrl, post_parameters);
								logger.Add($"sent entries: {chunk.Count}");
							} catch (Exception ex) {
								logger.AddException(ex);
								logger.Add($"error: {ex.Message}{(ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "")}\n\tstack trace: {ex.StackTrace}");
							}
							logger.Add("data sending completed");
						}
					} else {
						foreach (List<JObject> chunk in chunks) {
							logger.Add("data sending completed");
						}
					}
				} else {
					logger.Add("setting results_url not found. data sending skipped");
				}

				string isAnalysisTargetToSave = parameters["results_path"]?.ToString();
				if (!PathHelper.xE23tF2Wrj(isAnalysisTargetToSave)) {
					logger.Add("saving entries...");
					try {
						// Directory.Create builds any missing folders in the target path;
						// WriteAllText then replaces an existing file.
						FileInfo file_info = new FileInfo(isAnalysisTargetToSave);
						file_info.Directory.Create();

						File.WriteAllText(isAnalysisTargetToSave, new JArray(results).ToString(Formatting.Indented));

						logger.Add($"saved entries: {results.Count}");
					} catch (Exception ex) {
						logger.AddException(ex);
						logger.Add($"error: {ex.Message}{(ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "")}\n\tstack trace: {ex.StackTrace}");
					}
				} else {
					logger.Add("setting results_path not found. data saving skipped");
				}
			}
			
		} finally {
			mut.Dispose();
		}

		logger.Add("IISAnalysis finished");
		return retVal;
	}

	/// <summary>
	/// Returns null when the w3svc service lookup gives null or anything throws; otherwise the
	/// product version of w3wp.exe in the system inetsrv folder, which can itself be null.
	/// </summary>
	private string GetIISVersion() {
		string iisVersion = null;
		try {
			string serviceName = "w3svc";
			if(ProcessHelper.GetService(logger, serviceName) == null) {
				return iisVersion;
			}

			iisVersion = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "w3wp.exe")).ProductVersion;
		} catch (Exception ex) {
			logger.Add("GetIISVersion -> Error:");
			logger.Add($"{ex.Message}{(ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "")}\n\tstack trace: {ex.StackTrace}");
			iisVersion = null;
		}
		return iisVersion;
	}

	/// <summary>
	/// Scans the whole config as text rather than parsing XML, so commented-out paths are picked up
	/// too. On error, paths found so far are lost only if the read itself failed; matches added
	/// before an exception are kept.
	/// </summary>
	private List<string> GetAllPathsFromConfig(string configPath) {
		var filesPaths = new HashSet<string>();
		try {
			// Takes a run of characters without whitespace or double quotes that ends in a letter
			// followed by ".dll" or ".exe"; the match is case-sensitive, so ".DLL" is not found.
			// In path="%windir%\System32\inetsrv\iiscore.dll" the quote stops the match, leaving
			// %windir%\System32\inetsrv\iiscore.dll.
			string filePathRegexPattern = @"[^\s""]*[a-zA-Z](?:\.dll|\.exe)";
			MatchCollection matches = Regex.Matches(File.ReadAllText(configPath), filePathRegexPattern);
			foreach (Match match in matches) {
				string filePath = match.Value;
				// Expansion runs before the HashSet check, so two spellings of one file that
				// expand to the same string count once; the comparison is case-sensitive.
				filesPaths.Add(Environment.ExpandEnvironmentVariables(filePath));
			}
		} catch (Exception ex) {
			logger.Add("GetAllPathsFromConfig -> Error:");
			logger.Add($"{ex.Message}{(ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "")}\n\tstack trace: {ex.StackTrace}");
		}
		return filesPaths.ToList();
	}

	/// <summary>
	/// Missing properties become empty strings, not null. An exception stops the sequence, and only
	/// keys added before it are returned.
	/// </summary>
	private JObject GetExtendedFileAttributes(string filePath) {
		JObject result = new JObject();
		try {
			ShellFile file = ShellFile.FromFilePath(filePath);
			IShellProperty property;
			// Basic date information
			property = file.Properties.GetProperty(SystemProperties.System.DateCreated);
			// The shell date is turned into text and parsed again with the current culture, then
			// converted from local time to UTC and written with a Z suffix.
			result.Add("file_created", property != null && property.ValueAsObject != null ? DateTime.Parse(property.ValueAsObject.ToString()).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ") : "");
			property = file.Properties.GetProperty(SystemProperties.System.DateAccessed);
			result.Add("file_accessed", property != null && property.ValueAsObject != null ? DateTime.Parse(property.ValueAsObject.ToString()).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ") : "");
			property = file.Properties.GetProperty(SystemProperties.System.DateModified);
			result.Add("file_modified", property != null && property.ValueAsObject != null ? DateTime.Parse(property.ValueAsObject.ToString()).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ") : "");
			property = file.Properties.GetProperty(SystemProperties.System.Size);
			// Size is stored as text, not a number.
			result.Add("file_size", property != null && property.ValueAsObject != null ? property.ValueAsObject.ToString() : "");
			property = file.Properties.GetProperty(SystemProperties.System.Document.LastAuthor);
			result.Add("file_last_saved_by", property != null && property.ValueAsObject != null ? property.ValueAsObject.ToString() : "");

			property = file.Properties.GetProperty(SystemProperties.System.Title);
			result.Add("title", property != null && property.ValueAsObject != null ? property.ValueAsObject.ToString() : "");
			property = file.Properties.GetProperty(SystemProperties.System.Subject);
			result.Add("subject", property != null && property.ValueAsObject != null ? property.ValueAsObject.ToString() : "");
			property = file.Properties.GetProperty(SystemProperties.System.Author);
			result.Add("author", property != null && property.ValueAsObject != null ? property.ValueAsObject.ToString() : "");
			property = file.Properties.GetProperty(SystemProperties.System.FileOwner);
			result.Add("file_owner", property != null && property.ValueAsObject != null ? property.ValueAsObject.ToString() : "");
			property = file.Properties.GetProperty(SystemProperties.System.Document.Manager);
			result.Add("file_manager", property != null && property.ValueAsObject != null ? property.ValueAsObject.ToString() : "");
			property = file.Properties.GetProperty(SystemProperties.System.Company);
			result.Add("company", property != null && property.ValueAsObject != null ? property.ValueAsObject.ToString() : "");
			property = file.Properties.GetProperty(SystemProperties.System.Keywords);
			result.Add("file_tags", property != null && property.ValueAsObject != null ? property.ValueAsObject.ToString() : "");
			property = file.Properties.GetProperty(SystemProperties.System.FileVersion);
			result.Add("file_version", property != null && property.ValueAsObject != null ? property.ValueAsObject.ToString() : "");
			property = file.Properties.GetProperty(SystemProperties.System.ItemType);
			result.Add("file_type", property != null && property.ValueAsObject != null ? property.ValueAsObject.ToString() : "");
			property = file.Properties.GetProperty(SystemProperties.System.Copyright);
			result.Add("copyright", property != null && property.ValueAsObject != null ? property.ValueAsObject.ToString() : "");
			property = file.Properties.GetProperty(SystemProperties.System.FileDescription);
			result.Add("description", property != null && property.ValueAsObject != null ? property.ValueAsObject.ToString() : "");
		} catch (Exception ex) {
			logger.Add("GetExtendedFileAttributes -> Error:");
			logger.Add($"{ex.Message}{(ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "")}\n\tstack trace: {ex.StackTrace}");
		}

		return result;
	}
}
}
