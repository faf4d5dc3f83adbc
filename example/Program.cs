/*
 * Resolves HOST, builds one PDAServerQueries for it and runs the single job that the third
 * argument names, printing results to standard output. Its logger writes to standard error only
 * the entries that carry an exception.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Think.PDAServer.Client;

namespace Think.PDAServer.Example
{
    /// <summary>
    /// <c>Example HOST PORT list|ping|kill SESSIONID [MESSAGE]|killall [MESSAGE]</c>: one query against a PDA server.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Runs the query that the command line names.
        /// </summary>
        static void Main(string[] args)
        {
            var address = Dns.GetHostAddresses(args[0]).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
            var queries = new PDAServerQueries(address, ushort.Parse(args[1]), (message, ex) =>
            {
                if (ex != null)
                    Console.Error.WriteLine($"{message}: {ex}");
            });

            // A verb that matches no case does nothing, while a missing HOST, PORT or verb throws
            // before this point.
            switch (args[2])
            {
                case "list":
                    foreach (var s in queries.GetSessions())
                        Console.WriteLine($"{s.UserId}\t{s.SessionId}\t{s.LastActionTime}\t{s.UserName}\t{s.DeviceId}\t{s.AppName}\t{s.DeviceType}");
                    break;
                case "ping":
                    Console.WriteLine(queries.Ping());
                    break;
                case "kill":
                    // ElementAtOrDefault passes null when no MESSAGE follows SESSIONID.
                    queries.KillSession(args[3], args.ElementAtOrDefault(4));
                    break;
                case "killall":
                    queries.KillAllSessions(args.ElementAtOrDefault(3));
                    break;
            }
        }
    }
}
