/*
 * Runs one DLP check by starting an external request program that POSTs a body file or a document
 * to a destination, then turns its console output into a result record. AnalyzeAsync is the entry
 * point, reached through VjkYVBqIJs. It holds a named mutex so only one check runs at a time and
 * builds the command line with QuoteArgument. It then reads success or error text from the output
 * and keys the record with a hash. Agent jobs that name a results URL upload the record, and
 * failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Linq;
using EndPointDataCollector;
using ForensicsCollector;
using Newtonsoft.Json.Linq;

namespace DlpAnalysis
{
    class DlpAnalysisTask : ForensicsAnalyzerBase
    {
        /// <summary>
        /// Set at the start of every AnalyzeAsync call, so all later messages go to the most recent
        /// caller's log.
        /// </summary>
        private Log log;
        private string[] documentExtensions;

        public DlpAnalysisTask()
        {
            documentExtensions = new string[] { ".doc", ".docx", ".pdf", ".xls", ".xlsx", ".txt", ".csv" };
        }

        /// <summary>
        /// Adapts the base-class entry point by building the logger from the job config.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => AnalyzeAsync(config, JobLog(config));

        public async Task<object> AnalyzeAsync(JObject jo, Log logger)
        {
            log = logger;
            log.Add("dlp analysis started");

            bool hasLock = false;
            string mutexName = "forensics_dlp_analysis";

            try
            {
                using (var mutex = new HeldMutex(mutexName))
                {
                    // Waits at most one second; if another run holds the lock, nothing is sent and
                    // false is returned.
                    if (!mutex.WaitOne(1000))
                    {
                        log.Add("canceled. another instance of DLP analysis running.");
                        return false;
                    }
                    await Task.FromResult(true);
                    hasLock = true;
                    bool from_agent = jo["from_agent"]?.ToString()?.ToLower()?.Trim() == "true";
                    string content = jo["content"]?.ToString();
                    if (TextHelper.IsEmpty(content))
                    {
                        log.Add("cannot find property: content");
                        log.Add("dlp analysis skipped");
                        // Returns false even though the lock was taken, because hasLock is only
                        // reported at the end.
                        return false;
                    }

                    // The destination is quoted so spaces or quotes in the URI stay inside one
                    // argument.
                    string args = $" --type=webrequest --method=POST --uri={QuoteArgument(jo["destination"])} --content_type=application/json";
                    // "value" sends the file as the request body and "document" sends it as a
                    // file; any other non-empty value adds neither option, but the request is
                    // still made.
                    if (content == "value")
                    {
                        args += $" --body_path={QuoteArgument(jo["filename"])}";
                    }
                    else if(content == "document")
                    {
                        args += $" --file_path={QuoteArgument(jo["filename"])}";
                    }

                    var proc = Process.Start(new ProcessStartInfo(jo["external_request_exe_path"].ToString())
                    {
                        Arguments = args,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    });

                    List<string> lines = new List<string>();
                    // Standard output is read to the end before WaitForExit, so the child cannot
                    // block on a full output pipe while this side waits for it to exit.
                    while (!proc.StandardOutput.EndOfStream)
                    {
                        string line = proc.StandardOutput.ReadLine();
                        lines.Add(line);
                    }
                    proc.WaitForExit();

                    // A single line containing "status code: 200", in any case, marks the whole
                    // run as a success.
                    bool success = lines.Count(s => s != null && s.ToLower().Contains("status code: 200")) > 0;

                    JObject rec = new JObject();
                    rec.Add("asset_guid", jo["device_guid"]);
                    rec.Add("scenario_file_content_id", jo["scenario_file_content_id"]?.ToString());
                    rec.Add("policy_name", jo["policy_name"]?.ToString());
                    rec.Add("method", "http_post");
                    rec.Add("hostname", Environment.MachineName);
                    rec.Add("ip_address", jo["ip_address"]);
                    rec.Add("result", success ? "Success" : "Failure");
                    rec["exception_message"] = null;

                    if (!success)
                    {
                        StringBuilder sb = new StringBuilder();
                        bool start = false;
                        // Collects every line after the first line starting with "error:", but not
                        // that line itself. For example, ["Error: timeout", "retry", "x"] gives
                        // "retry" and "x" on separate lines. With no such line the message is
                        // empty.
                        foreach (string line in lines)
                        {
                            if (start)
                            {
                                sb.AppendLine(line);
                            }

                            if (!start && line != null && line.ToLower().StartsWith("error:"))
                            {
                                start = true;
                            }
                        }
                        rec["exception_message"] = sb.ToString();
                    }

                    // The same device, content id, policy and method always give the same
                    // entry_guid, so repeated runs of one check map to one entry.
                    string guid = EntryIdHasher.ComputeHash(string.Format("{0}_{1}_{2}_{3}", rec["asset_guid"], rec["scenario_file_content_id"], rec["policy_name"], rec["method"]));
                    rec["entry_guid"] = guid;

                    // push info to dashboard
                    string url = jo["results_url"]?.ToString();
                    if (from_agent && !TextHelper.IsEmpty(url))
                    {
                        try
                        {
                            JObject param = new JObject();
                            param.Add("cmd", "upload_dlp_result");
                            param.Add("entry", rec);

                            APIClient cli = new APIClient(url);
                            cli.Call(param);
                        }
                        catch (Exception we)
                        {
                            log.AddException(we);
                            log.Add("NetworkBlocker: error: " + we.Message + (we.InnerException != null ? "\n\tinner message: " + we.InnerException.Message : "") + "\n\tstack trace: " + we.StackTrace);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.AddException(e);
                log.Add("NetworkBlocker: error: " + e.Message + (e.InnerException != null ? "\n\tinner message: " + e.InnerException.Message : "") + "\n\tstack trace: " + e.StackTrace);
            }

            log.Add("dlp analysis finished");
            // True once the lock was taken, even if a later step threw, and false only when the
            // lock wait failed.
            return hasLock;
        }

        /// <summary>
        /// Quotes a value for a Windows-style command line. Backslashes before a quote are doubled
        /// and the quote is escaped, so a\"b becomes "a\\\"b". Trailing backslashes are doubled so
        /// they don't escape the closing quote, so C:\d\ becomes "C:\d\\". Null becomes "".
        /// </summary>
        private static string QuoteArgument(object value)
        {
            string text = value?.ToString() ?? string.Empty;
            text = Regex.Replace(text, @"(\\*)""", "$1$1\\\"");
            text = Regex.Replace(text, @"(\\+)$", "$1$1");
            return "\"" + text + "\"";
        }
    }
}
