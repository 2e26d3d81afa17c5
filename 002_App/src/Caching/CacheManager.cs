/*
 * Keeps three per-file caches, of Authenticode signer data, Shannon entropy and MD5/SHA-1/SHA-256
 * hashes, in static dictionaries that mirror JSON files under %ProgramData%. Each public Get
 * method first loads its dictionary from disk if it is still null. It then normalizes the incoming
 * image path with GetFilePathFromImage and compares the cached Time with the file's current last
 * write time. On a miss or a changed time it computes fresh values, replaces the entry and
 * rewrites the whole JSON file through the matching Save method. Every method catches and logs its
 * own exceptions, so callers get 0 or null rather than an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EndPointThreatAnalysis.Helpers;

namespace Caching
{
    /// <summary>
    /// Endpoint Threat Analysis - Signature & Entropy Caching
    /// 
    /// This class handles caches of Signatures and Entropies of files in the system globally so that scans run faster.
    /// </summary>
    static internal class CacheManager
    {

        /// <summary>
        /// Each dictionary stays null until the first matching Get call loads it. Keys are the full
        /// paths produced by GetFilePathFromImage and are compared with the default case-sensitive
        /// comparer, so C:\A.exe and c:\a.exe become two separate entries.
        /// </summary>
        private static Dictionary<string, EndPointThreatAnalysis.Helpers.SignatureCacheEntry> signatureCache;
        private static Dictionary<string, EndPointThreatAnalysis.Helpers.EntropyCacheEntry> entropyCache;
        private static Dictionary<string, EndPointThreatAnalysis.Helpers.FileHashCacheEntry> fileHashCache;
        /// <summary>
        /// Expanded once when the class is first used. All three files share one settings folder,
        /// which the Save methods create if it is missing.
        /// </summary>
        private static string signatureCacheFile = Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\signature_cache.json");
        private static string entropyCacheFile = Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\entropy_cache.json");
        private static string fileHashCacheFile = Environment.ExpandEnvironmentVariables(@"%programdata%\forensics\tools\settings\filehash_cache.json");



        #region Signature
        ///// <summary>
        ///// Read file signature cache
        ///// </summary>
        private static void LoadSignatureCache()
        {

            /*
             * SAMPLE JSON
            {
              "B\src\endpoint-threat-analysis\endpoint-threat-analysis-backend\bin\Debug\ep-app.exe": {
                "time": 110023424,
                "signature_status": "valid",
                "signature_dn": "CN=..., O=..., C=...",
                "signature_value": "363df298dba21fac702bbdce98077683"
              }
            }
             */

            signatureCache = new Dictionary<string, EndPointThreatAnalysis.Helpers.SignatureCacheEntry>();
            // Any failure here, such as an unreadable file, invalid JSON or a value that is not an
            // object, is logged. The dictionary then keeps whatever entries were added before the
            // failure and is never null, so the load is not retried and the next
            // SaveSignatureCache rewrites the file from that partial set.
            try
            {

                // No file means an empty cache; the first computed entry creates the file.
                if (File.Exists(signatureCacheFile))
                {
                    // The whole file is read and parsed in one step; each top-level property name
                    // is a file path and its value holds that file's cached fields.
                    var signatures = JObject.Parse( File.ReadAllText(signatureCacheFile) );
                    var keys = signatures.Properties().ToList();
                    foreach (var filePath in keys)
                    {
                        // The cast throws if a property value is not a JSON object, which ends the
                        // loop through the catch below.
                        var resObj = (JObject)filePath.Value;
                        // Missing fields fall back to 0 or null. A JSON null is a token rather
                        // than C# null, so it passes the check and Value<string>() yields null,
                        // matching how the Save method writes null strings.
                        var entry = new EndPointThreatAnalysis.Helpers.SignatureCacheEntry()
                        {
                            Path = filePath.Name,
                            Time = resObj["time"] != null ? resObj["time"].Value<long>() : 0,
                            SignatureStatus = resObj["signature_status"] != null ? resObj["signature_status"].Value<string>() : null,
                            SignatureDN = resObj["signature_dn"] != null ? resObj["signature_dn"].Value<string>() : null,
                            Signature = resObj["signature_value"] != null ? resObj["signature_value"].Value<string>() : null,
                        };
                        signatureCache.Add(entry.Path, entry);
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Logger.Log("ReadSignatureCache -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        #endregion






        #region Entropy
        ///// <summary>
        ///// Read Entropy cache
        ///// </summary>
        public static void LoadEntropyCache()
        {
            /*
             * SAMPLE JSON
             * 
            {
              "B\src\endpoint-threat-analysis\endpoint-threat-analysis-backend\bin\Debug\ep-app.exe": {
                "time": 110023424,
                "entropy": 1231231231232134.0
              }
            }
             */

            entropyCache = new Dictionary<string, EndPointThreatAnalysis.Helpers.EntropyCacheEntry>();
            // Failure handling matches the signature load: a partial or empty dictionary stays in
            // place and is written back on the next save.
            try
            {

                if (File.Exists(entropyCacheFile))
                {
                    var entropies = JObject.Parse( File.ReadAllText(entropyCacheFile) );
                    var keys = entropies.Properties().ToList();
                    foreach (var filePath in keys)
                    {
                        var resObj = (JObject)filePath.Value;
                        // Only time and entropy are stored. The block size used for the
                        // calculation is not kept, so it plays no part in later cache hits.
                        var entry = new EndPointThreatAnalysis.Helpers.EntropyCacheEntry()
                        {
                            Path = filePath.Name,
                            Time = resObj["time"] != null ? resObj["time"].Value<long>() : 0,
                            Entropy = resObj["entropy"] != null ? resObj["entropy"].Value<float>() : 0,   
                        };                        
                        entropyCache.Add(entry.Path, entry);
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Logger.Log("ReadEntropyCache -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        #endregion



        #region FileHash
        ///// <summary>
        ///// Read file hash cache
        ///// </summary>
        public static void LoadFileHashCache()
        {
            /*
             * SAMPLE JSON
             * 
            {
              "B\src\endpoint-threat-analysis\endpoint-threat-analysis-backend\bin\Debug\ep-app.exe": {
                "time": 110023424,
                "hash_md5": "123426345345345",
                "hash_sha1": "123426345235235345",
                "hash_sha256": "1277788"
              }
            }
             */

            fileHashCache = new Dictionary<string, EndPointThreatAnalysis.Helpers.FileHashCacheEntry>();
            // As with the other loads, a parse failure leaves a non-null, possibly empty
            // dictionary that is not reloaded.
            try
            {

                if (File.Exists(fileHashCacheFile))
                {
                    var hashes = JObject.Parse( File.ReadAllText(fileHashCacheFile) );
                    var keys = hashes.Properties().ToList();
                    foreach (var filePath in keys)
                    {
                        var resObj = (JObject)filePath.Value;
                        // Hashes are stored as the uppercase strings GetHashValue produced, so
                        // reading them back needs no change of case.
                        var entry = new EndPointThreatAnalysis.Helpers.FileHashCacheEntry()
                        {
                            Path = filePath.Name,
                            Time = resObj["time"] != null ? resObj["time"].Value<long>() : 0,
                            HashMD5 = resObj["hash_md5"] != null ? resObj["hash_md5"].Value<string>() : null,
                            HashSHA1 = resObj["hash_sha1"] != null ? resObj["hash_sha1"].Value<string>() : null,
                            HashSHA256 = resObj["hash_sha256"] != null ? resObj["hash_sha256"].Value<string>() : null,
                        };
                        fileHashCache.Add(entry.Path, entry);
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Logger.Log("ReadFileHashCache -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        #endregion


        #region Get Entropy
        /// <summary>
        /// Gets shannon entropy of the specified file. Gets cached or creates cache (file path, last write time) combination.
        /// </summary>
        /// <param name="imagePath"></param>
        /// <param name="blockSize">blocksize for entropy calculation</param>
        /// <returns></returns>
        public static float GetShannonEntropy(string imagePath, int blockSize)
        {
            float entropy = 0;
            try
            {
                // Lazy load: only the first call reads entropy_cache.json, and later calls reuse
                // the dictionary even if the file on disk changes.
                if (entropyCache == null) LoadEntropyCache();

                // There is no early null check on imagePath here. A null or unparsable path comes
                // back empty from GetFilePathFromImage, and the method returns 0.
                string filePath = GetFilePathFromImage(imagePath);

                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    EndPointThreatAnalysis.Helpers.EntropyCacheEntry entry = null;
                    var existCache = false;
                    if (entropyCache.ContainsKey(filePath))
                    {
                        entry = entropyCache[filePath];
                        existCache = true;
                    }

                    // The cache key is the path alone, and this write time is the only freshness
                    // test. A file rewritten without a change in its last write time keeps its old
                    // entropy.
                    long lastWriteTime = File.GetLastWriteTimeUtc(filePath).ToUnixUTCTime();
                    
                    // A hit returns the stored value even if it was computed with a different
                    // blockSize. For example, a file cached with blockSize 256 and queried later
                    // with 1024 still returns the 256 result until its write time changes.
                    if (entry == null || entry.Time != lastWriteTime)
                    {
                        entry = new EndPointThreatAnalysis.Helpers.EntropyCacheEntry();
                        entry.Path = filePath;
                        entry.Time = lastWriteTime;
                        // CalculateEntropy runs only on a miss, and each miss is followed by a
                        // rewrite of the whole cache file. Scanning N new files therefore writes
                        // the file N times.
                        entry.Entropy = EntropyCalculator.CalculateEntropy(filePath, blockSize);

                        // existCache chooses between overwrite and Add, because Add throws on a
                        // key already present.
                        if (existCache)
                        {
                            entropyCache[filePath] = entry;
                        }
                        else
                        {
                            entropyCache.Add(filePath, entry);
                        }

                        //Save changes to file
                        SaveEntropyCache();
                    }

                    entropy = entry.Entropy;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the calculation, leaves entropy at 0, the same
                // value returned for a file whose computed entropy is 0.
                DiagnosticsLog.Logger.Log("GetShannonEntropy -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return entropy;
        }

        #endregion



        #region Get FileHash
        
        /// <summary>
        /// Gets hash of a specific file. Gets cached or creates cache (file path, last write time) combination.
        /// </summary>
        /// <param name="imagePath"></param>
        /// <param name="hashType"></param>
        /// <returns></returns>
        public static string GetHashValue(string imagePath, EndPointThreatAnalysis.Helpers.FileHashType hashType)
        {
            string hashValue = null;
            try
            {
                if (fileHashCache == null)
                {
                    LoadFileHashCache();
                }
                
                // A null or empty imagePath returns null without touching the cache.
                if (!string.IsNullOrEmpty(imagePath))
                {
                    string filePath = GetFilePathFromImage(imagePath);

                    if (!string.IsNullOrWhiteSpace(filePath))
                    {
                        EndPointThreatAnalysis.Helpers.FileHashCacheEntry entry = null;
                        var existCache = false;
                        if (fileHashCache.ContainsKey(filePath))
                        {
                            entry = fileHashCache[filePath];
                            existCache = true;
                        }

                        long lastWriteTime = File.GetLastWriteTimeUtc(filePath).ToUnixUTCTime();
                        

                        // On a miss all three digests are computed and cached together. A later
                        // request for another hash type of the same unchanged file is then served
                        // from memory.
                        if (entry == null || entry.Time != lastWriteTime)
                        {
                            entry = new EndPointThreatAnalysis.Helpers.FileHashCacheEntry();
                            entry.Path = filePath;
                            entry.Time = lastWriteTime;
                            // Digests are uppercased, and ?. keeps a null digest null; it is then
                            // stored and saved as JSON null.
                            entry.HashMD5 = FileHasher.GetMD5(filePath)?.ToUpper();
                            entry.HashSHA1 = FileHasher.GetSHA1(filePath)?.ToUpper();
                            entry.HashSHA256 = FileHasher.GetSHA256(filePath)?.ToUpper();

                            if (existCache)
                            {
                                fileHashCache[filePath] = entry;
                            }
                            else
                            {
                                fileHashCache.Add(filePath, entry);
                            }

                            //Save changes to file
                            SaveFileHashCache();
                        }

                        // The switch maps the requested type to one stored digest; a type with no
                        // case returns null.
                        if (entry != null)
                        {
                            switch (hashType)
                            {
                                case EndPointThreatAnalysis.Helpers.FileHashType.MD5: hashValue = entry.HashMD5; break;
                                case EndPointThreatAnalysis.Helpers.FileHashType.SHA1: hashValue = entry.HashSHA1; break;
                                case EndPointThreatAnalysis.Helpers.FileHashType.SHA256: hashValue = entry.HashSHA256; break;
                                default: hashValue = null; break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors, for example from reading the write time or hashing, are logged, and the
                // method returns null.
                DiagnosticsLog.Logger.Log("GetHashValue -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
            return hashValue;
        }

        #endregion




        #region Get Signature


        ///// <summary>
        ///// Gets the signature value of the specified file path. Gets cached (filepath, last write time) combination.
        ///// </summary>
        ///// <param name="imagePath">full file path of file to check</param>
        ///// <param name="valueType">type of signature value to retrieve</param>
        ///// <returns></returns>
        public static string GetSignatureValue(string imagePath, EndPointThreatAnalysis.Helpers.SignatureValueType valueType)
        {
            string value = null;

            try
            {
                if (signatureCache == null)
                {
                    LoadSignatureCache();
                }

                if (!string.IsNullOrEmpty(imagePath))
                {
                    string filePath = GetFilePathFromImage(imagePath);

                    if (!string.IsNullOrWhiteSpace(filePath))
                    {
                        EndPointThreatAnalysis.Helpers.SignatureCacheEntry entry = null;
                        var existCache = false;
                        if (signatureCache.ContainsKey(filePath))
                        {
                            entry = signatureCache[filePath];
                            existCache = true;
                        }
                        var lastWriteTime = File.GetLastWriteTimeUtc(filePath).ToUnixUTCTime();

                        // A refresh, which runs PowerShell, happens only when the path is new or
                        // its write time differs from the cached one.
                        if (entry == null || entry.Time != lastWriteTime)
                        {

                            entry = new EndPointThreatAnalysis.Helpers.SignatureCacheEntry();
                            entry.Path = filePath;
                            entry.Time = lastWriteTime;
                            // If GetSignature returns null, status, DN and value all stay null.
                            // That empty entry is still cached under the current write time, so
                            // the lookup is not repeated until the file changes.
                            var signature = GetSignature(filePath);
                            // Status is the PowerShell Status property as a lowercase string, the
                            // form stored in signature_status.
                            entry.SignatureStatus = signature != null ? PowerShellExtensions.PsObjectExtensions.GetPropertyString(signature, @"Status")?.ToLower() : null;
                            // A file without a signer certificate keeps its status but leaves DN
                            // and signature value null.
                            var signerCertificate = signature != null ? PowerShellExtensions.PsObjectExtensions.GetPropertyValue(signature, @"SignerCertificate") : null;
                            if (signerCertificate != null)
                            {
                                var certificate = (System.Security.Cryptography.X509Certificates.X509Certificate)signerCertificate;
                                entry.SignatureDN = certificate.Subject;
                                // signature_value is a hash of the signer's subject string, not of
                                // the file, so every file signed under the same subject gets the
                                // same value.
                                entry.Signature = SignatureHasher.GetHash( certificate.Subject );
                            }

                            if (existCache)
                            {
                                signatureCache[filePath] = entry;
                            }
                            else
                            {
                                signatureCache.Add(filePath, entry);
                            }

                            //Save changes to file
                            SaveSignatureCache();
                        }

                        if (entry != null)
                        {
                            // Each SignatureValueType picks one stored field; any other value
                            // yields null.
                            switch (valueType)
                            {
                                case EndPointThreatAnalysis.Helpers.SignatureValueType.Status: value = entry.SignatureStatus; break;
                                case EndPointThreatAnalysis.Helpers.SignatureValueType.DN: value = entry.SignatureDN; break;
                                case EndPointThreatAnalysis.Helpers.SignatureValueType.Signature: value = entry.Signature; break;
                                default: value = null; break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Logger.Log("GetSignatureValue -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return value;
        }

        /// <summary>
        /// Gets signature for a specific file
        /// </summary>
        /// <param name="imagePath"></param>
        /// <returns></returns>
        private static System.Management.Automation.PSObject GetSignature(string imagePath)
        {

            System.Management.Automation.PSObject signature = null;

            try
            {
                // The path is normalized again here, so this method also accepts raw image strings
                // with quotes or arguments.
                string filePath = GetFilePathFromImage(imagePath);

                // Each call creates a fresh runspace and disposes of it along with the PowerShell
                // instance, so nothing carries over between files.
                using (var ps = System.Management.Automation.PowerShell.Create(System.Management.Automation.RunspaceMode.NewRunspace))
                {
                    ps.AddCommand("Get-AuthenticodeSignature");
                    ps.AddParameter("FilePath", filePath);
                    // Only the first output object is used. With no output, null is returned, and
                    // the caller stores an entry with null fields.
                    var result = ps.Invoke().FirstOrDefault();
                    if (result != null)
                    {
                        signature = result;
                    }
                }

            }
            catch (Exception ex)
            {
                DiagnosticsLog.Logger.Log("GetSignature -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return signature;
        }

        #endregion






        #region Save Entropy Cache
        /// <summary>
        /// Save entropy cache
        /// </summary>
        private static void SaveEntropyCache()
        {
            try
            {
                // The whole dictionary is serialized on every call, and WriteAllText replaces the
                // previous file, so after a successful save the file matches memory.
                var cacheJson = new JObject();

                foreach (var item in entropyCache)
                {
                    var entryJson = new JObject();
                    entryJson.Add("time", item.Value.Time);
                    entryJson.Add("entropy", item.Value.Entropy);

                    cacheJson.Add(item.Key, entryJson);
                }

                // Creates the settings folder if it is missing; Directory.Create does nothing when
                // the folder already exists.
                new FileInfo(entropyCacheFile).Directory.Create();
                File.WriteAllText(entropyCacheFile, cacheJson.ToString(Formatting.Indented));
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Logger.Log("SaveEntropyCache -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        #endregion



        #region Save File Hash Cache
        /// <summary>
        /// Save file hash cache
        /// </summary>
        private static void SaveFileHashCache()
        {
            try
            {
                var cacheJson = new JObject();

                foreach (var item in fileHashCache)
                {
                    var entryJson = new JObject();
                    entryJson.Add("time", item.Value.Time);
                    // Null digests are written as JSON null, and LoadFileHashCache reads them back
                    // as null.
                    entryJson.Add("hash_md5", item.Value.HashMD5);
                    entryJson.Add("hash_sha1", item.Value.HashSHA1);
                    entryJson.Add("hash_sha256", item.Value.HashSHA256);

                    cacheJson.Add(item.Key, entryJson);
                }

                new FileInfo(fileHashCacheFile).Directory.Create();
                File.WriteAllText(fileHashCacheFile, cacheJson.ToString(Formatting.Indented));
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Logger.Log("SaveFileHashCache -> error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }

        }

        #endregion




        #region Save signature cache
        /// <summary>
        /// Save Signature cache
        /// </summary>
        private static void SaveSignatureCache()
        {
            try
            {
                var cacheJson = new JObject();

                foreach (var item in signatureCache)
                {
                    var entryJson = new JObject();
                    entryJson.Add("time", item.Value.Time);
                    // These property names must match the ones LoadSignatureCache reads, or saved
                    // values load as null.
                    entryJson.Add("signature_status", item.Value.SignatureStatus);
                    entryJson.Add("signature_dn", item.Value.SignatureDN);
                    entryJson.Add("signature_value", item.Value.Signature);

                    cacheJson.Add(item.Key, entryJson);
                }

                new FileInfo(signatureCacheFile).Directory.Create();
                System.IO.File.WriteAllText(signatureCacheFile, cacheJson.ToString(Formatting.Indented));
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Logger.Log("SaveSignatureCache -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
            }
        }

        #endregion




        #region Get FilePath From Image
        /// <summary>
        /// Gets the File path from the image path containing parameters or quotes
        /// </summary>
        /// <param name="imagePath">Image path with parameters or quote</param>
        /// <returns></returns>
        private static string GetFilePathFromImage(string imagePath)
        {
            // The failure result is empty, not null. Callers test it with IsNullOrWhiteSpace and
            // skip the file.
            string filePath = string.Empty;

            try
            {

                try
                {
                    // A path in quotes is taken without the arguments after it, so "C:\a b\x.exe" -k
                    // becomes C:\a b\x.exe; otherwise quotes are trimmed from both ends and every
                    // remaining quote is removed. GetFullPath also resolves a relative path against
                    // the process's current directory, so the same relative input can map to
                    // different cache keys.
                    var quoted = System.Text.RegularExpressions.Regex.Match(imagePath, "^\\s*\"([^\"]+)\"");
                    filePath = System.IO.Path.GetFullPath(quoted.Success ? quoted.Groups[1].Value : imagePath.Trim(new[] { '"' }).Replace("\"", ""));
                }
                catch
                {
                    // Fallback when the first attempt throws, for example when GetFullPath rejects
                    // the text. It takes whatever lies between a pair of doubled quotes, so
                    // ""C:\x.exe"" -k gives C:\x.exe, and this result is not passed through
                    // GetFullPath.
                    var match = System.Text.RegularExpressions.Regex.Match(imagePath, "\"\"(.*?)\"\"");
                    if (match.Success)
                    {
                        filePath = match.Groups[1].Value;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only when the fallback itself throws. With a null imagePath, for
                // example, both Regex.Match calls throw, and the method then returns empty.
                DiagnosticsLog.Logger.Log("GetFilePathFromImage -> Error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
                DiagnosticsLog.Logger.Log("GetFilePathFromImage -> Path: " + imagePath);
            }

            return filePath;
        }

        #endregion




    }

}
