// Stand-in for the forum's servers, started on its own: dotnet run --project stubs/BraterixServer -- --port 8118
using System;
using System.Threading;

namespace BraterixServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 8118;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[i + 1]);
                }
            }
            Server server = Server.Start(port);
            Console.WriteLine("BraterixServer listening on 127.0.0.1:" + server.Port + " (the phone: --proxy http://127.0.0.1:" + server.Port + ")");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
