using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Think.PDAServer.Stubs;
using Xunit;

namespace Think.PDAServer.Client.Tests
{
    /// <summary>
    /// Each job of <see cref="PDAServerQueries"/> against the server stand-in on loopback.
    /// </summary>
    public class QueriesTests
    {
        static readonly string[] SESSIONS =
        [
            "u1\tS-1\t2026-12-13 09:00:00\tAna\tPDA-1\tStock\tTC52",
            "u2\tS-2\t2026-12-13 09:30:00\tBruno\tPDA-2\tPicking\tCT40",
        ];

        /// <summary>
        /// Port 0 lets the system choose a free port, which server.Port then reads back. The
        /// background thread keeps Run's endless loop from holding the test process open.
        /// </summary>
        static PDAServerQueries StartServer(bool plain = false)
        {
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, SESSIONS);
            // The constructor already listens, so a client that connects before Run starts
            // accepting waits in the backlog.
            var server = new PdaServer(0, file, plain);
            new Thread(server.Run) { IsBackground = true }.Start();
            return new(IPAddress.Loopback, (ushort)server.Port, null);
        }

        /// <summary>
        /// The connection succeeds through the backlog, but nothing ever reads or writes on it.
        /// </summary>
        static PDAServerQueries Listening(out TcpListener listener)
        {
            listener = new(IPAddress.Loopback, 0);
            listener.Start();
            return new(IPAddress.Loopback, (ushort)((IPEndPoint)listener.LocalEndpoint).Port, null);
        }

        static string[] SessionIds(PDAServerQueries queries) => queries.GetSessions().Select(s => s.SessionId).ToArray();

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GetSessionsGivesEachFieldInItsPlace(bool plain)
        {
            var sessions = StartServer(plain).GetSessions();

            Assert.Equal(SESSIONS, sessions.Select(s => string.Join("\t", s.UserId, s.SessionId, s.LastActionTime, s.UserName, s.DeviceId, s.AppName, s.DeviceType)));
        }

        [Fact]
        public void KillSessionDropsThatSessionAlone()
        {
            var queries = StartServer();

            queries.KillSession("S-unknown", "nobody");
            Assert.Equal(["S-1", "S-2"], SessionIds(queries));
            queries.KillSession("S-1", "Server maintenance");
            Assert.Equal(["S-2"], SessionIds(queries));
        }

        [Fact]
        public void KillAllSessionsWithNoMessageLeavesNone()
        {
            var queries = StartServer();

            queries.KillAllSessions();

            Assert.Empty(queries.GetSessions());
        }

        [Fact]
        public void PingIsTrueAgainstTheServerAndThrowsWhereNothingListens()
        {
            Assert.True(StartServer().Ping());

            var nothing = Listening(out var listener);
            // Once the listener stops, the connect is refused, and the test expects Ping to let
            // that SocketException through.
            listener.Stop();
            Assert.Throws<SocketException>(() => nothing.Ping());
        }

        [Fact]
        public async Task PingEndsWhenTheHandshakeStallsOrFails()
        {
            // WaitAsync bounds the test at ten seconds, so a Ping that ignores its 300 ms limit
            // fails the test instead of stalling it.
            var silent = Task.Run(() => Listening(out _).Ping(TimeSpan.FromMilliseconds(300)));
            Assert.False(await silent.WaitAsync(TimeSpan.FromSeconds(10)));

            var queries = Listening(out var broken);
            // The accepted socket sends one line, "1" then CRLF, and nothing else; the test
            // expects PingAsync to end in InvalidDataException.
            _ = Task.Run(() => broken.AcceptSocket().Send("1\r\n"u8.ToArray()));
            var failed = Task.Run(() => queries.PingAsync());
            await Assert.ThrowsAsync<InvalidDataException>(() => failed.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void SyncCallReturnsOnAThreadWhoseContextIsBlocked()
        {
            var queries = StartServer();
            bool alive = false;
            var ui = new Thread(() =>
            {
                // With this context in place, a sync call that waited for a continuation posted to
                // it would never return. Join's timeout turns such a deadlock into a failure.
                SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                alive = queries.Ping();
            }) { IsBackground = true };
            ui.Start();

            Assert.True(ui.Join(TimeSpan.FromSeconds(10)) && alive);
        }

        /// <summary>
        /// A UI thread's context while that thread is blocked: what is posted to it never runs.
        /// </summary>
        class BlockedContext : SynchronizationContext
        {
            /// <summary>
            /// Posted callbacks are dropped, while Send keeps the base behaviour of running inline.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { }
        }
    }
}
