/*
 * Lists file paths under a directory that match a search pattern, with the file analysis calling
 * it through the FileEnumerator wrapper. With AllDirectories it recurses into each subdirectory,
 * and a directory that denies access is logged and contributes nothing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Forensics.Files
{
    internal class FileSearch
    {
        public static string PrimaryValue { get; set; }
        public static string SecondaryValue { get; set; }
        public static IEnumerable<string> EnumerateFilesRecursive(string path, string pattern, System.IO.SearchOption option, EndPointDataCollector.Log logger)
        {
            try
            {
                var dirs = Enumerable.Empty<string>();
                if (option == System.IO.SearchOption.AllDirectories)
                {
                    // Recurses depth first, so files from subdirectories come before this
                    // directory's own matches in the returned sequence.
                    dirs = Directory.EnumerateDirectories(path).SelectMany(x => EnumerateFilesRecursive(x, pattern, option, logger));
                }
                return dirs.Concat(Directory.EnumerateFiles(path, pattern));
            }
            catch (System.UnauthorizedAccessException ex)
            {
                // The error is logged and this directory yields an empty sequence, so one locked
                // folder does not end the whole search.
                logger.Add("GetAllFiles->Unauthorized access: " + ex.Message);
                return Enumerable.Empty<string>();
            }
        }
    }
}

/// <summary>The recursive file search under the name the file analysis calls it by.</summary>
static partial class FileEnumerator
{
    /// <summary>
    /// A new Log named "forensics_file_analysis" is built on each call and passed down to the
    /// search.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> yrZ1PG9TwH(string path, string pattern, System.IO.SearchOption option)
        => Forensics.Files.FileSearch.EnumerateFilesRecursive(path, pattern, option, new EndPointDataCollector.Log("forensics_file_analysis"));
}
