// Stand-in for the PDA session server: it speaks the server's protocol on 127.0.0.1 and holds the
// sessions of a file in memory, so that the library's jobs run on this machine. It is not the real server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Think.PDAServer.Client;

namespace Think.PDAServer.Stubs
{
    /// <summary>
    /// A PDA session server stand-in: <c>PdaServer PORT SESSIONS_FILE [--plain]</c>.
    /// </summary>
    public class PdaServer
    {
        #region Static Objects..

        static SimpleRSA.Key SHARED_PRIVATE_KEY = new() { Exponent = 559509569, Modulus = 2146292957 };

        #endregion Static Objects..

        #region Members..

        readonly TcpListener _listener;
        readonly List<string[]> _sessions;
        readonly bool _plain;
        readonly SimpleRSA.Key _publicKey;
        readonly SimpleRSA.Key _privateKey;

        /// <summary>
        /// The port that the server listens on.
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        #endregion Members..

        /// <summary>
        /// Starts the server given on the command line and serves until the process ends.
        /// </summary>
        public static void Main(string[] args)
        {
            var server = new PdaServer(int.Parse(args[0]), args[1], args.Contains("--plain"));
            Console.WriteLine($"PDA server stand-in listening on 127.0.0.1:{server.Port}");
            server.Run();
        }

        /// <summary>
        /// Loads the sessions, one a line with seven tab-separated fields, and starts listening on <paramref name="port"/>.
        /// </summary>
        public PdaServer(int port, string sessionsFile, bool plain)
        {
            _sessions = File.ReadLines(sessionsFile).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList();
            _plain = plain;
            SimpleRSA.GenerateKeys(out _publicKey, out _privateKey);
            _listener = new(IPAddress.Loopback, port);
            _listener.Start();
        }

        /// <summary>
        /// Serves each connection on a thread of its own, forever.
        /// </summary>
        public void Run()
        {
            while (true)
            {
                var socket = _listener.AcceptSocket();
                new Thread(() => Serve(socket)) { IsBackground = true }.Start();
            }
        }

        void Serve(Socket socket)
        {
            SimpleRSA.Key? clientKey = null;
            void Send(Command command, params object[] arguments)
            {
                var bytes = CommCommand.CommonCommand(command, arguments).ToBytes();
                if (clientKey.HasValue)
                    bytes = Encoding.UTF8.GetBytes(Convert.ToBase64String(SimpleRSA.Encrypt(bytes, clientKey.Value)));
                socket.Send([.. bytes, (byte)'\r', (byte)'\n']);
            }

            var line = new List<byte>();
            var buffer = new byte[8192];
            using (socket)
            try
            {
                int count;
                while ((count = socket.Receive(buffer)) > 0)
                    foreach (var b in buffer.Take(count))
                    {
                        line.Add(b);
                        if (line.Count < 2 || line[^2] != '\r' || line[^1] != '\n')
                            continue;
                        var bytes = line.Take(line.Count - 2).ToArray();
                        line.Clear();
                        if (clientKey.HasValue)
                            bytes = SimpleRSA.Decrypt(Convert.FromBase64String(Encoding.UTF8.GetString(bytes)), _privateKey);

                        var command = CommCommand.FromBytes(bytes);
                        switch (command?.Command)
                        {
                            case Command.WELCOME when _plain:
                                Send(Command.ITWORKING);
                                break;
                            case Command.WELCOME:
                                Send(Command.KEY, Seal(_publicKey.Exponent), Seal(_publicKey.Modulus));
                                break;
                            case Command.KEY:
                                clientKey = new() { Exponent = Open(command, 0), Modulus = Open(command, 1) };
                                break;
                            case Command.SESSIONS_LIST:
                                Send(Command.HAVINGSESSION_START);
                                lock (_sessions)
                                    _sessions.ForEach(session => Send(Command.HAVINGSESSION, session));
                                Send(Command.HAVINGSESSION_END);
                                break;
                            case Command.STOPSESSION:
                                Stop(session => session[1] == command.TryGetArgumentString(0, ""), command.TryGetArgumentString(1, ""));
                                Send(Command.BYE);
                                break;
                            case Command.STOPALLSESSIONS:
                                Stop(session => true, command.TryGetArgumentString(0, ""));
                                Send(Command.BYE);
                                break;
                            case Command.PING_CONN:
                                Send(Command.PONG);
                                break;
                        }
                    }
            }
            catch (SocketException)
            {
                // A client that resets its connection ends it.
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Connection dropped: {ex.Message}");
            }
        }

        void Stop(Predicate<string[]> match, string message)
        {
            lock (_sessions)
                foreach (var session in _sessions.FindAll(match))
                {
                    _sessions.Remove(session);
                    Console.WriteLine($"Stopped session {session[1]} of {session[3]} on device {session[4]}: {message}");
                }
        }

        static string Seal(long value)
            => Convert.ToBase64String(SimpleRSA.Encrypt(BitConverter.GetBytes(value), SHARED_PRIVATE_KEY));

        static long Open(CommCommand command, int index)
            => BitConverter.ToInt64(SimpleRSA.Decrypt(Convert.FromBase64String(command.TryGetArgumentString(index, "")), SHARED_PRIVATE_KEY), 0);
    }
}
