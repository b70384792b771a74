// Stand-in for the phone itself: `dotnet run --project stubs/Phone [-- --reset] [--proxy URL]` starts the app and reads commands from stdin.
using System;

namespace Phone
{
    internal static class Program
    {
        public static int Main(string[] args)
        {
            bool reset = Array.IndexOf(args, "--reset") >= 0;
            int proxy = Array.IndexOf(args, "--proxy");
            if (proxy >= 0 && proxy + 1 < args.Length)
            {
                // The server stand-in is the app's proxy only, so `dotnet run` itself never goes through it.
                System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy(args[proxy + 1]);
            }
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            using (PhoneDriver phone = PhoneDriver.Start(reset))
            {
                Console.Write(phone.Show());
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    Console.WriteLine("> " + line);
                    Console.Write(phone.Execute(line));
                    if (line.Equals("quit", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                }
            }
            return 0;
        }
    }
}
