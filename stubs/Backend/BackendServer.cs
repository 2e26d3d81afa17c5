// Stand-in for the agent's server (see README). It listens on 127.0.0.1, appends every request it
// receives to a JSON-lines file, and answers from a data file:
//   { "answers": { "<cmd>": <JSON answer> }, "text": { "<url path>": "<plain answer>" },
//     "files": { "<download_url or url path>": "<local file served as the download>" } }
// Other requests get {"success": true}.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Backend
{
    [AttributeUsage(AttributeTargets.Method)]
    public class BackendCommandAttribute : Attribute
    {
        public BackendCommandAttribute(string cmd) { Cmd = cmd; }
        public string Cmd { get; }
    }

    public class BackendServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string dataPath;
        readonly string requestsPath;
        readonly object sync = new object();

        /// <summary>
        /// Answers computed from the data file for a request's cmd: static methods marked
        /// [BackendCommand("cmd")], taking (JObject request, JObject data) and returning the answer.
        /// </summary>
        readonly Dictionary<string, MethodInfo> handlers = typeof(BackendServer).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(m => m.GetCustomAttribute<BackendCommandAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<BackendCommandAttribute>().Cmd);

        public int Port { get; }

        public BackendServer(int port, string dataPath, string requestsPath)
        {
            Port = port;
            this.dataPath = dataPath;
            this.requestsPath = requestsPath;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        JObject Data()
        {
            if (string.IsNullOrEmpty(dataPath) || !File.Exists(dataPath)) return new JObject();
            return JObject.Parse(File.ReadAllText(dataPath));
        }

        /// <summary>Every request received so far, in order.</summary>
        public List<JObject> Requests()
        {
            lock (sync)
            {
                var list = new List<JObject>();
                if (File.Exists(requestsPath))
                    foreach (var line in File.ReadAllLines(requestsPath))
                        if (line.Trim().Length > 0) list.Add(JObject.Parse(line));
                return list;
            }
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            try
            {
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                JToken json = null;
                try { if (body.Length > 0) json = JToken.Parse(body); } catch { }
                var record = new JObject
                {
                    { "time", DateTime.UtcNow.ToString("o") },
                    { "method", ctx.Request.HttpMethod },
                    { "path", ctx.Request.Url.AbsolutePath },
                    { "query", ctx.Request.Url.Query },
                    { "body", json ?? (JToken)body }
                };
                lock (sync) File.AppendAllText(requestsPath, record.ToString(Formatting.None) + "\n");

                var data = Data();
                string path = ctx.Request.Url.AbsolutePath;
                string cmd = (json as JObject)?["cmd"]?.ToString();
                string download = (json as JObject)?["download_url"]?.ToString();
                byte[] answer;
                string contentType = "application/json";
                string file = (string)data["files"]?[download ?? ""] ?? (string)data["files"]?[path];
                if (file != null)
                {
                    answer = File.ReadAllBytes(file);
                    contentType = "application/octet-stream";
                }
                else if (data["text"]?[path] != null)
                {
                    answer = Encoding.UTF8.GetBytes((string)data["text"][path]);
                    contentType = "text/plain";
                }
                else if (cmd != null && handlers.TryGetValue(cmd, out var handler))
                    answer = Encoding.UTF8.GetBytes(((JToken)handler.Invoke(null, new object[] { (JObject)json, data })).ToString(Formatting.None));
                else if (cmd != null && data["answers"]?[cmd] != null)
                    answer = Encoding.UTF8.GetBytes(data["answers"][cmd].ToString(Formatting.None));
                else
                    answer = Encoding.UTF8.GetBytes("{\"success\":true}");
                ctx.Response.ContentType = contentType;
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
            catch
            {
                try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
            }
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch { }
        }
    }
}
