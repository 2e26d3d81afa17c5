using System;
using System.IO;

/// <summary>
/// The program's working folder (the executable's folder) and its logs folder.
/// </summary>
static class PathHelpers
{
    static string workingFolder;
    static string logFolder;

    /// <summary>Sets the working folder; the process's base folder when none is given.</summary>
    public static void H1ScTHm9cj(string folder)
    {
        workingFolder = string.IsNullOrEmpty(folder) ? AppContext.BaseDirectory : folder;
    }

    public static string z8DcgSj5Qa()
    {
        return workingFolder ?? AppContext.BaseDirectory;
    }

    /// <summary>Sets the logs folder and creates it.</summary>
    public static void XkHcQYMJEl(string folder)
    {
        logFolder = folder;
        try { Directory.CreateDirectory(folder); } catch { }
    }

    public static string LogFolder()
    {
        return logFolder ?? Path.Combine(z8DcgSj5Qa(), "logs");
    }
}
