using System;
using System.IO;

/// <summary>
/// The program's own log, logs/EndPointThreatAnalysis.log in the working folder.
/// </summary>
static partial class Logger
{
    static readonly object sync = new object();

    /// <summary>Writes one line; console also echoes it to standard output.</summary>
    public static void RgL4dG5rk(string text, bool console)
    {
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text;
        if (console)
        {
            Console.WriteLine(line);
        }
        lock (sync)
        {
            try
            {
                File.AppendAllText(Path.Combine(PathHelpers.LogFolder(), "EndPointThreatAnalysis.log"), line + Environment.NewLine);
            }
            catch { }
        }
    }

    public static void Log(string text)
    {
        RgL4dG5rk(text, false);
    }

    public static void fqqPKUOnu2(string text)
    {
        RgL4dG5rk(text, false);
    }

    /// <summary>An error line.</summary>
    public static void mVVMDAACf(string text)
    {
        RgL4dG5rk(text, false);
    }

    /// <summary>Lines are written as they come, so there is nothing left to flush.</summary>
    public static void yMxb95FkP()
    {
    }

    public static void LogFileWriter(string text) => RgL4dG5rk(text, false);

    public static void LogConsole(string text) => RgL4dG5rk(text, true);
}

/// <summary>
/// The program's log under the other names the files call it by.
/// </summary>
static partial class ErrorLogger
{
    public static void Log(string text) => global::Logger.Log(text);
}

namespace Diagnostics
{
    static class ErrorLog
    {
        public static void LogError(string text) => global::Logger.mVVMDAACf(text);
    }
}

namespace DiagnosticsLog
{
    static partial class Logger
    {
        public static void Log(string text) => global::Logger.Log(text);
    }
}

namespace LogUtils
{
    static partial class Logger
    {
        public static void Log(string text) => global::Logger.Log(text);
    }
}
