// Console front of the cloud server stand-in (see Server.cs).
// Arguments: password (empty or "-" for none), port (default 9000). One command a line on stdin.
using System;
using Awesome;

namespace CloudServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string password = args.Length > 0 && args[0] != "-" ? args[0] : string.Empty;
            int port = args.Length > 1 ? int.Parse(args[1]) : Constants.CommunicationPort;

            var server = new Server(password, port, Console.Out);
            server.Start();
            Console.WriteLine(Server.Usage);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                server.Execute(line);
            }
            server.Stop();
        }
    }
}
