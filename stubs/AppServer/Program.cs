// Stands in for the application server: starts the stand-in on loopback and serves until the
// process ends.
using System;
using System.Threading;

namespace AppServer
{
    public class Program
    {
        /// <summary>
        /// The first argument is the port, 8523 when none is given.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8523;
            StandInServer server = new StandInServer(port);
            server.Start();
            Console.WriteLine("Servidor de aplicaciones de prueba en net.tcp://localhost:" + server.Port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
