// Stand-in for the BRINOVIA platform server, which can't be had here (see README).
using System;
using System.IO;

namespace BrinoviaServerStub
{
    public static class Program
    {
        /// <summary>BrinoviaServer PORT [FOLDER] [ACCESS_TTL_SECONDS]; lines typed on the console drive it.</summary>
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            string dir = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "brinovia-server");
            int ttl = args.Length > 2 ? int.Parse(args[2]) : 600;
            var server = new Server(dir, port, Console.Out) { AccessTtlSeconds = ttl };
            server.Start();
            Console.WriteLine("BRINOVIA server stand-in on http://127.0.0.1:" + port + " (files in " + dir + ")");
            Console.WriteLine(Server.Help);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                server.Command(line);
            }
            server.Stop();
            return 0;
        }
    }
}
