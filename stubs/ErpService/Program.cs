// Stand-in for the ERP web service used by the plug-in's tests and example: command-line entry point.
using System;
using System.Threading;

namespace ErpService
{
    public static class Program
    {
        /// <summary>mono ErpService.exe --port N --data DIR [--user U --key K --token T] [--no-stdin]</summary>
        public static int Main(string[] args)
        {
            int port = 0;
            string data = null, user = "ADMIN", key = "WebServiceKey", token = null;
            bool noStdin = false;
            for (int i = 0; i < args.Length; i++)
            {
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value for " + args[i]);
                switch (args[i])
                {
                    case "--port": port = int.Parse(Next()); break;
                    case "--data": data = Next(); break;
                    case "--user": user = Next(); break;
                    case "--key": key = Next(); break;
                    case "--token": token = Next(); break;
                    case "--no-stdin": noStdin = true; break;
                    default: Console.Error.WriteLine("unknown argument: " + args[i]); return 2;
                }
            }
            if (port <= 0 || data == null)
            {
                Console.Error.WriteLine("usage: ErpService.exe --port N --data DIR [--user U] [--key K] [--token T] [--no-stdin]");
                return 2;
            }
            using (var server = new ErpServer(port, data, user, key, token))
            {
                server.Start();
                Console.WriteLine(server.Root);
                Console.Out.Flush();
                if (noStdin) Thread.Sleep(Timeout.Infinite);
                else Console.In.ReadLine();
            }
            return 0;
        }
    }
}
