// Starts the stand-in for the online tag service and cover archive on the port given, e.g.
// "mono TagService.exe 8740", prints one line per request it answers, and waits until killed.
using System;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            using (new TagService(port, Console.Out))
            {
                Console.WriteLine(string.Format("Tag service stand-in listening on port {0}", port));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
