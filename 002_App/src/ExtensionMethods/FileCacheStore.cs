/*
 * Keeps three per-file caches: entropy, MD5/SHA1/SHA256 hashes and Authenticode signature details.
 * They live in static dictionaries keyed by full file path and are persisted as JSON files under
 * %programdata%\forensics\tools\settings. Initialize loads all three files. Each Get method
 * normalizes the path with sanitizePath, loads the caches on first use, and recomputes an entry
 * only when the file's last-write time no longer equals the stored time. Signature data comes from
 * a PowerShell Get-AuthenticodeSignature run, and SaveCaches writes the dictionaries back once
 * they are loaded. Failures are logged through ErrorLog and produce a default return value instead
 * of an exception.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using EndPointThreatAnalysis.Helpers;
using Diagnostics;
using Validation;
using EntropyCalculation;
using HashCalculation;
using PowerShellInterop;
using Cryptography2;

namespace ExtensionMethods
{
    /// <summary>
    /// Static, so every caller in the process shares one set of caches; nothing in this class
    /// removes entries, so each dictionary grows with every distinct path looked up until the
    /// process ends.
    /// </summary>
    internal static class FileCacheStore
    {
        /// <summary>
        /// Prefix placed in square brackets at the start of every error this class logs.
        /// </summary>
        private static string pluginName = "FileInfoCache";
        /// <summary>
        /// The three dictionaries stay null until Initialize runs; keys are the full paths returned
        /// by sanitizePath and compare case-sensitively, so C:\A.exe and c:\a.exe are separate
        /// entries.
        /// </summary>
        private static Dictionary<string, SignatureCacheEntry> signatureCache;
        private static Dictionary<string, EntropyCacheEntry> entropyCache;
        private static Dictionary<string, FileHashCacheEntry> filehashCache;
        /// <summary>
        /// These paths are set only by Initialize and SaveCaches writes to them, so they must be
        /// set before saving.
        /// </summary>
        private static string signatureCachePath;
        private static string entropyCachePath;
        private static string filehashCachePath;

        /// <summary>
        /// Rebuilds all three dictionaries from disk, so calling it again drops in-memory entries
        /// not yet written by SaveCaches. Each cache loads in its own try block: a missing file
        /// leaves an empty cache, and a parse or cast error stops only that cache while keeping the
        /// entries added before the failure.
        /// </summary>
        public static void Initialize()
        {
            signatureCachePath = System.Environment.ExpandEnvironmentVariables("%programdata%\\forensics\\tools\\settings\\signature_cache.json");
            entropyCachePath = System.Environment.ExpandEnvironmentVariables("%programdata%\\forensics\\tools\\settings\\entropy_cache.json");
            filehashCachePath = System.Environment.ExpandEnvironmentVariables("%programdata%\\forensics\\tools\\settings\\filehash_cache.json");

            signatureCache = new Dictionary<string, SignatureCacheEntry>();
            try
            {
                if (File.Exists(signatureCachePath))
                {
                    // The file is one JSON object whose property names are file paths and whose
                    // values are objects with time, signature_status, signature_dn and
                    // signature_value fields, the same shape SaveCaches writes.
                    var lstSignatureCacheItems = JObject.Parse(File.ReadAllText(signatureCachePath)).Properties().ToList();
                    foreach (var jSignatureCacheItem in lstSignatureCacheItems)
                    {
                        // A value that is not a JSON object makes this cast throw, which ends
                        // loading of this cache at that entry.
                        JObject jSignatureCache = ((JObject)jSignatureCacheItem.Value);
                        // A missing time loads as 0 and missing strings as null; a time of 0 will
                        // normally differ from the file's write time, so such an entry is
                        // recomputed on its first lookup.
                        SignatureCacheEntry signatureCacheEntry = new SignatureCacheEntry
                        {
                            Path = jSignatureCacheItem.Name,
                            Time = jSignatureCache["time"] == null ? 0 : jSignatureCache["time"].Value<long>(),
                            SignatureStatus = jSignatureCache["signature_status"] == null ? null : jSignatureCache["signature_status"].Value<string>(),
                            SignatureDN = jSignatureCache["signature_dn"] == null ? null : jSignatureCache["signature_dn"].Value<string>(),
                            Signature = jSignatureCache["signature_value"] == null ? null : jSignatureCache["signature_value"].Value<string>()
                        };

                        signatureCache.Add(signatureCacheEntry.Path, signatureCacheEntry);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the message, any inner exception message and the stack trace as one entry;
                // every catch in this class uses the same format.
                ErrorLog.LogError("[" + pluginName + "] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            entropyCache = new Dictionary<string, EntropyCacheEntry>();
            try
            {
                if (File.Exists(entropyCachePath))
                {
                    // Same layout as the signature file, with time and a float entropy field; a
                    // missing entropy loads as 0.
                    var lstEntropyCacheItems = JObject.Parse(File.ReadAllText(entropyCachePath)).Properties().ToList();
                    foreach (var jEntropyCacheItem in lstEntropyCacheItems)
                    {
                        JObject jEntropyCache = ((JObject)jEntropyCacheItem.Value);
                        EntropyCacheEntry entropyCacheEntry = new EntropyCacheEntry
                        {
                            Path = jEntropyCacheItem.Name,
                            Time = jEntropyCache["time"] == null ? 0 : jEntropyCache["time"].Value<long>(),
                            Entropy = jEntropyCache["entropy"] == null ? 0 : jEntropyCache["entropy"].Value<float>()
                        };

                        entropyCache.Add(entropyCacheEntry.Path, entropyCacheEntry);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.LogError("[" + pluginName + "] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            filehashCache = new Dictionary<string, FileHashCacheEntry>();
            try
            {
                if (File.Exists(filehashCachePath))
                {
                    // Hash fields hold the upper-cased strings that GetFileHash stored and
                    // SaveCaches wrote, or null.
                    var lstFileHashCacheItems = JObject.Parse(File.ReadAllText(filehashCachePath)).Properties().ToList();
                    foreach (var jFileHashCacheItem in lstFileHashCacheItems)
                    {
                        JObject jFileHashCache = ((JObject)jFileHashCacheItem.Value);
                        FileHashCacheEntry fileHashCacheEntry = new FileHashCacheEntry
                        {
                            Path = jFileHashCacheItem.Name,
                            Time = jFileHashCache["time"] == null ? 0 : jFileHashCache["time"].Value<long>(),
                            HashMD5 = jFileHashCache["hash_md5"] == null ? null : jFileHashCache["hash_md5"].Value<string>(),
                            HashSHA1 = jFileHashCache["hash_sha1"] == null ? null : jFileHashCache["hash_sha1"].Value<string>(),
                            HashSHA256 = jFileHashCache["hash_sha256"] == null ? null : jFileHashCache["hash_sha256"].Value<string>(),
                        };

                        filehashCache.Add(fileHashCacheEntry.Path, fileHashCacheEntry);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.LogError("[" + pluginName + "] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns the cached entropy, computing it with EntropyCalculator.Calculate(path, alloc)
        /// when the entry is missing or stale. alloc only affects a fresh calculation: a valid
        /// cached value is returned whatever alloc is passed. Returns 0 for an empty sanitized path
        /// or any error, the same value a missing entropy field loads as.
        /// </summary>
        public static float GetEntropy(string path, int alloc)
        {
            float entropy = 0;

            try
            {
                string filePath = sanitizePath(path);
                if (!StringChecks.IsNullOrEmpty(filePath))
                {
                    // Lazy load: a Get call before Initialize loads all three caches, not only
                    // this one.
                    if (entropyCache == null)
                        Initialize();
                    // existInCache records whether the path was already a key, which decides below
                    // between replacing and adding.
                    EntropyCacheEntry entropyCacheEntry = null;
                    bool existInCache = false;
                    if (entropyCache.ContainsKey(filePath))
                    {
                        entropyCacheEntry = entropyCache[filePath];
                        existInCache = true;
                    }
                    // Staleness is exact equality with the stored time, so a file whose write time
                    // moves backwards is recomputed as well as one that moves forwards.
                    var fileLastWriteTime = File.GetLastWriteTimeUtc(filePath).ToUnixUTCTime();
                    if (entropyCacheEntry == null || entropyCacheEntry.Time != fileLastWriteTime)
                    {
                        // If the calculation throws, this object is never stored, so any old stale
                        // entry stays and the next call tries again.
                        entropyCacheEntry = new EntropyCacheEntry
                        {
                            Path = filePath,
                            Time = fileLastWriteTime,
                            Entropy = EntropyCalculator.Calculate(filePath, alloc)
                        };

                        // Replaces the stale entry or adds a new one; the change lives only in
                        // memory until SaveCaches runs.
                        if (existInCache)
                        {
                            entropyCache[filePath] = entropyCacheEntry;
                        }
                        else
                        {
                            entropyCache.Add(filePath, entropyCacheEntry);
                        }
                    }

                    entropy = entropyCacheEntry.Entropy;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.LogError("[" + pluginName + "] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return entropy;
        }

        /// <summary>
        /// Returns one upper-cased hash of the file. A missing or stale entry computes all three
        /// hashes at once, so later requests for the other types are served from the cache. Returns
        /// null for an empty path, an error, or a FileHashType other than MD5, SHA1 and SHA256.
        /// </summary>
        public static string GetFileHash(string path, FileHashType fileHashType)
        {
            string fileHash = null;

            try
            {
                string filePath = sanitizePath(path);
                if (!StringChecks.IsNullOrEmpty(filePath))
                {
                    if (filehashCache == null)
                        Initialize();
                    FileHashCacheEntry filehashCacheEntry = null;
                    bool existInCache = false;
                    if (filehashCache.ContainsKey(filePath))
                    {
                        filehashCacheEntry = filehashCache[filePath];
                        existInCache = true;
                    }
                    var fileLastWriteTime = File.GetLastWriteTimeUtc(filePath).ToUnixUTCTime();
                    if (filehashCacheEntry == null || filehashCacheEntry.Time != fileLastWriteTime)
                    {
                        // ToUpper gives stored hashes one case whatever FileHasher returns, and a
                        // null hash stays null through the ?. operator; if any hasher throws,
                        // nothing is stored.
                        filehashCacheEntry = new FileHashCacheEntry
                        {
                            Path = filePath,
                            Time = fileLastWriteTime,
                            HashMD5 = FileHasher.MD5(filePath)?.ToUpper(),
                            HashSHA1 = FileHasher.SHA1(filePath)?.ToUpper(),
                            HashSHA256 = FileHasher.SHA256(filePath)?.ToUpper(),
                        };

                        if (existInCache)
                        {
                            filehashCache[filePath] = filehashCacheEntry;
                        }
                        else
                        {
                            filehashCache.Add(filePath, filehashCacheEntry);
                        }
                    }

                    if (filehashCacheEntry != null)
                    {
                        // Picks the requested hash from the entry, whether it was just computed or
                        // served from the cache.
                        switch (fileHashType)
                        {
                            case FileHashType.MD5:
                                fileHash = filehashCacheEntry.HashMD5;
                                break;
                            case FileHashType.SHA1:
                                fileHash = filehashCacheEntry.HashSHA1;
                                break;
                            case FileHashType.SHA256:
                                fileHash = filehashCacheEntry.HashSHA256;
                                break;
                            default:
                                fileHash = null;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.LogError("[" + pluginName + "] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return fileHash;
        }

        /// <summary>
        /// Returns one piece of Authenticode data for the file: the lower-cased status, the signer
        /// certificate's subject, or a StringHasher value of that subject. Returns null for an
        /// empty path, an error, an unknown SignatureValueType, or a file with no signer
        /// certificate.
        /// </summary>
        public static string GetSignatureValue(string path, SignatureValueType signatureValueType)
        {
            string signatureValue = null;

            try
            {
                string filePath = sanitizePath(path);
                if (!StringChecks.IsNullOrEmpty(filePath))
                {
                    if (signatureCache == null)
                        Initialize();
                    SignatureCacheEntry signatureCacheEntry = null;
                    bool existInCache = false;
                    if (signatureCache.ContainsKey(filePath))
                    {
                        signatureCacheEntry = signatureCache[filePath];
                        existInCache = true;
                    }
                    var fileLastWriteTime = File.GetLastWriteTimeUtc(filePath).ToUnixUTCTime();
                    if (signatureCacheEntry == null || signatureCacheEntry.Time != fileLastWriteTime)
                    {
                        signatureCacheEntry = new SignatureCacheEntry
                        {
                            Path = filePath,
                            Time = fileLastWriteTime
                        };
                        // The entry is stored even when PowerShell returns nothing, so a failed
                        // lookup is cached with null fields under the current write time and is
                        // not retried until the file changes.
                        PSObject psResult = GetAuthenticodeSignature(filePath);
                        // Status is lower-cased, so a status of Valid is stored and returned as
                        // valid.
                        signatureCacheEntry.SignatureStatus = psResult == null ? null : PsObjectAccessor.GetPropertyValueString(psResult, "Status")?.ToLower();
                        object signerCertificate = psResult == null ? null : PsObjectAccessor.GetPropertyValue(psResult, "SignerCertificate");
                        if (signerCertificate != null)
                        {
                            // The cast needs SignerCertificate to be an X509Certificate or a
                            // subclass such as X509Certificate2; any other type throws before the
                            // entry is stored.
                            var cert = (X509Certificate)signerCertificate;
                            signatureCacheEntry.SignatureDN = cert.Subject;
                            // The value hashes the subject string, not the certificate, so two
                            // certificates with the same subject give the same value.
                            signatureCacheEntry.Signature = StringHasher.Calculate(cert.Subject);
                        }

                        if (existInCache)
                        {
                            signatureCache[filePath] = signatureCacheEntry;
                        }
                        else
                        {
                            signatureCache.Add(filePath, signatureCacheEntry);
                        }
                    }

                    if (signatureCacheEntry != null)
                    {
                        switch (signatureValueType)
                        {
                            case SignatureValueType.Status:
                                signatureValue = signatureCacheEntry.SignatureStatus;
                                break;
                            case SignatureValueType.DN:
                                signatureValue = signatureCacheEntry.SignatureDN;
                                break;
                            case SignatureValueType.Signature:
                                signatureValue = signatureCacheEntry.Signature;
                                break;
                            default:
                                signatureValue = null;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.LogError("[" + pluginName + "] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return signatureValue;
        }

        /// <summary>
        /// Runs Get-AuthenticodeSignature in a new runspace, disposed with its PowerShell instance,
        /// and returns the first output object, or null when there is no output or the call throws.
        /// </summary>
        private static PSObject GetAuthenticodeSignature(string path)
        {
            PSObject psObject = null;

            try
            {
                // Normalizes again here, so this method accepts raw paths as well as the ones the
                // Get methods pass.
                string filePath = sanitizePath(path);
                using PowerShell powerShell = PowerShell.Create(RunspaceMode.NewRunspace);
                powerShell.AddCommand("Invoke-Command");
                // The path reaches the script block through its param via ArgumentList and is not
                // spliced into the script text, so spaces, quotes or $ in a path are not parsed as
                // PowerShell.
                powerShell.AddParameter("ScriptBlock", ScriptBlock.Create("param($filePath) $(Get-AuthenticodeSignature -FilePath $filePath);"));
                powerShell.AddParameter("ArgumentList", new object[] { filePath });
                // Only the first output object is kept.
                var psResult = powerShell.Invoke().FirstOrDefault();
                if (psResult != null)
                    psObject = psResult;
            }
            catch (Exception ex)
            {
                ErrorLog.LogError("[" + pluginName + "] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return psObject;
        }

        /// <summary>
        /// Writes each cache back to its JSON file, replacing the whole file with indented JSON in
        /// the layout Initialize reads. Each cache is saved in its own try block, so a failure for
        /// one file still lets the others be written. It needs the dictionaries and paths set by
        /// Initialize; before that, each loop throws on a null dictionary and that cache is only
        /// logged as an error.
        /// </summary>
        public static void SaveCaches()
        {
            try
            {
                JObject jEntropyCache = new JObject();
                foreach (KeyValuePair<string, EntropyCacheEntry> entry in entropyCache)
                {
                    JObject jEntropyCacheObj = new JObject();
                    jEntropyCacheObj.Add("time", entry.Value.Time);
                    jEntropyCacheObj.Add("entropy", entry.Value.Entropy);

                    jEntropyCache.Add(entry.Key, jEntropyCacheObj);
                }

                // Creates the settings folder if it is missing; Create does nothing when the
                // folder already exists.
                new FileInfo(entropyCachePath).Directory.Create();
                File.WriteAllText(entropyCachePath, jEntropyCache.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                ErrorLog.LogError("[" + pluginName + "] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            try
            {
                JObject jFileHashCache = new JObject();
                foreach (KeyValuePair<string, FileHashCacheEntry> entry in filehashCache)
                {
                    JObject jFileHashCacheObj = new JObject();
                    jFileHashCacheObj.Add("time", entry.Value.Time);
                    // Null hashes are written as JSON null and read back as null by Initialize.
                    jFileHashCacheObj.Add("hash_md5", entry.Value.HashMD5);
                    jFileHashCacheObj.Add("hash_sha1", entry.Value.HashSHA1);
                    jFileHashCacheObj.Add("hash_sha256", entry.Value.HashSHA256);

                    jFileHashCache.Add(entry.Key, jFileHashCacheObj);
                }

                new FileInfo(filehashCachePath).Directory.Create();
                File.WriteAllText(filehashCachePath, jFileHashCache.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                ErrorLog.LogError("[" + pluginName + "] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            try
            {
                JObject jSignatureCache = new JObject();
                foreach (KeyValuePair<string, SignatureCacheEntry> entry in signatureCache)
                {
                    JObject jSignatureObj = new JObject();
                    jSignatureObj.Add("time", entry.Value.Time);
                    jSignatureObj.Add("signature_status", entry.Value.SignatureStatus);
                    jSignatureObj.Add("signature_dn", entry.Value.SignatureDN);
                    jSignatureObj.Add("signature_value", entry.Value.Signature);

                    jSignatureCache.Add(entry.Key, jSignatureObj);
                }

                new FileInfo(signatureCachePath).Directory.Create();
                File.WriteAllText(signatureCachePath, jSignatureCache.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                ErrorLog.LogError("[" + pluginName + "] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }
 
        /// <summary>
        /// Turns a raw, possibly quoted path into the full path used as the cache key. Surrounding
        /// quotes are trimmed and inner quotes removed before GetFullPath, so "C:\tools\a b.exe"
        /// becomes C:\tools\a b.exe and a relative name is resolved against the current directory.
        /// Returns an empty string on failure, which the Get methods treat as nothing to look up.
        /// </summary>
        private static string sanitizePath(string path)
        {
            string filePath = string.Empty;

            try
            {
                try
                {
                    filePath = Path.GetFullPath(path.Trim('\"').Replace("\"", ""));
                }
                catch
                {
                    // Fallback when GetFullPath throws: takes the text between the first pair of
                    // doubled quotes, so ""C:\x.exe"" /a yields C:\x.exe, and does not make it a
                    // full path.
                    Match quotedMatch = Regex.Match(path, "\"\"(.*?)\"\""); // get path from quotes
                    if (quotedMatch.Success)
                    {
                        filePath = quotedMatch.Groups[1].Value;
                    }
                }
            }
            catch (Exception ex)
            {
                // A null path makes Trim throw and then Regex.Match throw inside the inner catch,
                // landing here; the raw path is logged and the empty string returned.
                ErrorLog.LogError("[" + pluginName + "] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                ErrorLog.LogError("[" + pluginName + "] path: " + path);
            }

            return filePath;
        }
    }
}
