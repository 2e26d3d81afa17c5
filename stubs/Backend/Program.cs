// Stand-in for the agent's server: starts BackendServer and runs until stopped.
// Usage: Backend [--port 8765] [--data backend-data.json] [--requests requests.jsonl]
using System;
using System.Threading;

namespace Backend
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = 8765;
            string data = "backend-data.json", requests = "requests.jsonl";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--requests") requests = args[i + 1];
            }
            var server = new BackendServer(port, data, requests);
            server.Start();
            Console.WriteLine($"Backend listening on http://127.0.0.1:{port}/, requests kept in {requests}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
