// Starts the web portal stand-in (stubs/Portal) until the process is ended.
// Usage: PortalStandInHost PORT CONFIG.json DATA_FOLDER APP_FOLDER
using System;
using System.Threading;

namespace PortalStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (var portal = new PortalServer(int.Parse(args[0]), args[1], args[2], args[3]))
            {
                portal.Start();
                Console.WriteLine($"Portal stand-in listening on 127.0.0.1:{portal.Port}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
