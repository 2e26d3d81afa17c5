/*
 * Lists file paths matching a pattern under a folder, recursing into subfolders when asked. It
 * returns an empty sequence when access to the starting folder is denied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Diagnostics;

namespace FileSearch
{
    internal class FileSearcher
    {
        public static string RootFolder { get; set; }
        public static string SearchPattern { get; set; }

        public static IEnumerable<string> GetAllFiles(string path, string searchPattern, SearchOption searchOption)
        {
            try
            {
                var files = Enumerable.Empty<string>();
                if (searchOption == System.IO.SearchOption.AllDirectories)
                {
                    // Subfolder results come before this folder's own files, and the recursion is
                    // lazy, running as the caller iterates the result.
                    files = Directory.EnumerateDirectories(path)
                    .SelectMany(x => GetAllFiles(x, searchPattern, searchOption));
                }
                return files.Concat(Directory.EnumerateFiles(path, searchPattern));
            }
            catch (UnauthorizedAccessException ex)
            {
                ErrorLog.LogError("GetAllFiles->Unauthorized access: " + ex.Message);
                return Enumerable.Empty<string>();
            }
        }
    }
}
