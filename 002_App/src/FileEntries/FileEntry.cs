/*
 * Holds a file's path, a name and an Int32 index, all set by the constructor and still settable
 * afterwards.
 */
using System;

namespace FileEntries
{
    internal class FileEntry
    {
        public string FilePath { get; set; }
        public string Name { get; set; }
        public Int32 Index { get; set; }

        public FileEntry(string filePath, string name, Int32 index)
        {
            FilePath = filePath;
            Name = name;
            Index = index;
        }
    }
}
