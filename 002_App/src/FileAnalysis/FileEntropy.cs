/*
 * Estimates the Shannon entropy, in bits per byte, of a file named by a command line or a path.
 * CalculateEntropy first resolves a file name from the text, then counts each byte value and sums
 * -p·log2(p) over the counts, giving a value from 0 to 8. It returns 0 when no existing file is
 * found, the file is too large, or an error is logged.
 */
using System.Collections.Generic;
using System;
using System.Management.Automation;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;

namespace FileAnalysis
{
    class FileEntropy
    {
        public static float CalculateEntropy(string cmd, int maxBytesToProcess)
        {
            string fileName = "";
            float entropy = 0;

            try 
            {
                Dictionary<byte, int> Dict = new Dictionary<byte, int>();
                float numBytes = 0.0f;

                // This pattern is used only when cmd is not itself an existing file; the whole
                // match is taken, quotes included, and the quotes are then removed.
                Match m = Regex.Match(cmd, "\"(.*)\\\\(.*\\..*)[\\\\]?\"", RegexOptions.IgnoreCase);
                if (File.Exists(cmd))
                    fileName = cmd;
                else if (m.Success)
                    fileName = m.Groups[0]?.Value?.Replace("\"", "");
                else
                {
                    Match m2 = Regex.Match(cmd, "(.*)\\\\(.*\\..*)[\\\\]?", RegexOptions.IgnoreCase);
                    if (m2.Success)
                        fileName = m2.Groups[0]?.Value;
                }


                if (StringChecks.IsNullOrEmpty(fileName) == false && File.Exists(fileName))
                {
                    byte[] data = File.ReadAllBytes(fileName);

                    // A file of maxBytesToProcess bytes or more is not counted, so entropy stays
                    // 0.
                    if (data.Length < maxBytesToProcess)
                    {
                        foreach (byte b in data)
                        {
                            if (Dict.ContainsKey(b))
                                Dict[b]++;
                            else
                                Dict.Add(b, 1);

                            numBytes += 1.0f;
                        }

                        foreach (byte k in Dict.Keys)
                        {
                            // Example: the bytes 41 41 42 42 give two frequencies of 0.5, each
                            // adding 0.5, so entropy is 1.
                            float myFreq = Dict[k] / numBytes;

                            if (myFreq > 0)
                                entropy += (float)(-myFreq * Math.Log(myFreq, 2));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.Log($"error: {ex.Message}{(ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "")}\n\tstack trace: {ex.StackTrace}");
            }

            return entropy;
        }
    }
}
