// The job log under the name the artifact collectors take it by.
global using ILogSink = EndPointDataCollector.Log;
using System;
using System.IO;

namespace EndPointDataCollector
{
    /// <summary>
    /// A job's log: logs/&lt;name&gt;.log in the program's logs folder.
    /// </summary>
    public partial class Log
    {
        static readonly object sync = new object();
        readonly string path;

        public Log(string name)
        {
            path = Path.Combine(PathHelpers.LogFolder(), name + ".log");
        }

        public void Add(string text)
        {
            lock (sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
                }
                catch { }
            }
        }

        public void AddException(Exception e)
        {
            Add("exception: " + e.GetType().Name + ": " + e.Message);
        }

        public void LogException(Exception e) => AddException(e);
        public void luFd6tj8R(Exception e) => AddException(e);
    }
}
