/*
 * Runs one-shot requests against a PDA server. Each async method opens its own PdaServerClient and
 * waits for that client's Ready handshake or for cancellation. It then sends a single command and
 * polls the client's received queue every 10 ms until the socket drops, the token is cancelled or
 * a closing reply arrives. The synchronous wrappers turn a timeout (one minute by default) into a
 * self-cancelling token and block on the async method. No connection is kept between calls: the
 * address, port and logger are the only shared state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Think.PDAServer.Client.Data;

namespace Think.PDAServer.Client
{
    /// <summary>
    /// Available præ composed queries.
    /// </summary>
    public class PDAServerQueries
    {
        /// <summary>
        /// PDA modules addr & port.
        /// </summary>
        IPAddress _address;
        ushort _port;
        /// <summary>
        /// Given to every client built here, so the client's traffic and error logs go through this
        /// delegate.
        /// </summary>
        Action<string, Exception> _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        /// <param name="logger"></param>
        public PDAServerQueries(IPAddress address, ushort port, Action<string, Exception> logger)
        {
            _address = address;
            _port = port;
            _logger = logger;
        }

        /// <summary>
        /// Get sessions (Async w/ timeout).
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public List<SessionInfo> GetSessions(TimeSpan? timeout = null)
        {
            timeout ??= TimeSpan.FromMinutes(1);
            // The timeout becomes milliseconds (30 s gives 30000), and the token cancels on its
            // own after that time. Because it starts counting here, it covers connecting, the
            // handshake and the reply wait together.
            var ct = new CancellationTokenSource((int)timeout.Value.TotalMilliseconds).Token;
            // Blocks the caller until the async query finishes or the token's deadline makes its
            // loop break.
            return GetSessionsAsync(ct).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Gets the current connected sessions.
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<List<SessionInfo>> GetSessionsAsync(CancellationToken? ct = null)
        {
            // Filled one row per HAVINGSESSION reply.
            List<SessionInfo> result = new();

            // Disposing the client stops its data thread and closes the connection, even when the
            // loop exits early.
            using (var cli = new PdaServerClient(_address, _port, _logger))
            {
                // Ready is set after the KEY exchange, on ITWORKING, or when the client's data
                // thread ends. Without a token, the default token's handle never fires, so only
                // Ready ends the wait. The command is sent whichever handle fired.
                WaitHandle.WaitAny(new[] { cli.Ready, ct.GetValueOrDefault().WaitHandle });

                cli.SendCommand(new CommCommand { Command = Command.SESSIONS_LIST });

                // Polling ends when the server closes the connection. Whatever was collected by
                // then is returned.
                while (cli.Socket.Connected)
                {
                    // Gives the client's data thread time to queue replies between polls.
                    await Task.Delay(10).ConfigureAwait(false);
                    if (ct.HasValue)
                        if (ct.Value.IsCancellationRequested)
                            break;

                    CommCommand rc = null;
                    // ReceiveCommand dequeues the oldest reply. Replies that are neither
                    // terminators nor rows are simply dropped.
                    if (cli.ReceiveCommand(ref rc))
                    {
                        // Row fields are positional. A reply with only three arguments still
                        // yields a row, with UserName, DeviceId, AppName and DeviceType set to "".
                        if (rc.Command == Command.BYE || rc.Command == Command.KILL || rc.Command == Command.HAVINGSESSION_END)
                            break;
                        else if (rc.Command == Command.HAVINGSESSION)
                            result.Add(new SessionInfo
                            {
                                UserId = rc.TryGetArgumentString(0, ""),
                                SessionId = rc.TryGetArgumentString(1, ""),
                                LastActionTime = rc.TryGetArgumentString(2, ""),
                                UserName = rc.TryGetArgumentString(3, ""),
                                DeviceId = rc.TryGetArgumentString(4, ""),
                                AppName = rc.TryGetArgumentString(5, ""),
                                DeviceType = rc.TryGetArgumentString(6, "")
                            });
                    }
                }
            }

            // Cancellation and disconnection do not throw, so the list may be partial or empty.
            return result;
        }

        /// <summary>
        /// Kills the session (Async w/ timeout).
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="message"></param>
        /// <param name="timeout"></param>
        public void KillSession(string sessionId, string message = null, TimeSpan? timeout = null)
        {
            timeout ??= TimeSpan.FromMinutes(1);
            // Same deadline handling as GetSessions.
            var ct = new CancellationTokenSource((int)timeout.Value.TotalMilliseconds).Token;
            KillSessionAsync(sessionId, message, ct).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Kills the given session id.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="message"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task KillSessionAsync(string sessionId, string message = null, CancellationToken? ct = null)
        {
            using (var cli = new PdaServerClient(_address, _port, _logger))
            {
                WaitHandle.WaitAny(new[] { cli.Ready, ct.GetValueOrDefault().WaitHandle });

                // A null message is sent as an empty string, so the argument count is always two.
                cli.SendCommand(new CommCommand { Command = Command.STOPSESSION, Arguments = new object[] { sessionId, message ?? string.Empty } });

                while (cli.Socket.Connected)
                {
                    await Task.Delay(10).ConfigureAwait(false);
                    if (ct.HasValue)
                        if (ct.Value.IsCancellationRequested)
                            break;

                    CommCommand rc = null;
                    // Returns on BYE, KILL or HAVINGSESSION_END. Cancellation or a dropped socket
                    // also just ends the method, so the caller sees the same completion either
                    // way.
                    if (cli.ReceiveCommand(ref rc))
                        if (rc.Command == Command.BYE || rc.Command == Command.KILL || rc.Command == Command.HAVINGSESSION_END)
                            return;
                }
            }
        }

        /// <summary>
        /// Kills all sessions (Async w/ timeout)
        /// </summary>
        /// <param name="message"></param>
        /// <param name="timeout"></param>
        public void KillAllSessions(string message = null, TimeSpan? timeout = null)
        {
            timeout ??= TimeSpan.FromMinutes(1);
            // Same deadline handling as GetSessions.
            var ct = new CancellationTokenSource((int)timeout.Value.TotalMilliseconds).Token;
            KillAllSessionsAsync(message, ct).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Kills all connected sessions.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task KillAllSessionsAsync(string message = null, CancellationToken? ct = null)
        {
            using (var cli = new PdaServerClient(_address, _port, _logger))
            {
                WaitHandle.WaitAny(new[] { cli.Ready, ct.GetValueOrDefault().WaitHandle });

                // A null message is sent as an empty string.
                cli.SendCommand(new CommCommand { Command = Command.STOPALLSESSIONS, Arguments = new object[] { message ?? string.Empty } });

                while (cli.Socket.Connected)
                {
                    await Task.Delay(10).ConfigureAwait(false);
                    if (ct.HasValue)
                        if (ct.Value.IsCancellationRequested)
                            break;

                    CommCommand rc = null;
                    // Same terminators as KillSessionAsync. No per-session replies are read.
                    if (cli.ReceiveCommand(ref rc))
                        if (rc.Command == Command.BYE || rc.Command == Command.KILL || rc.Command == Command.HAVINGSESSION_END)
                            return;
                }
            }
        }

        /// <summary>
        /// Ping the server (Async w/ timeout).
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns>true if connection was successfull</returns>
        public bool Ping(TimeSpan? timeout = null)
        {
            timeout ??= TimeSpan.FromMinutes(1);
            // Same deadline handling as GetSessions. Here a cancelled wait surfaces as false.
            var ct = new CancellationTokenSource((int)timeout.Value.TotalMilliseconds).Token;
            return PingAsync(ct).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Pings the server.
        /// </summary>
        /// <param name="ct"></param>
        /// <returns>true if connection was successfull</returns>
        public async Task<bool> PingAsync(CancellationToken? ct = null)
        {
            using (var cli = new PdaServerClient(_address, _port, _logger))
            {
                // If the handshake fails, the data thread's exit still sets Ready, so the ping is
                // sent and the loop ends once the socket is no longer connected.
                WaitHandle.WaitAny(new[] { cli.Ready, ct.GetValueOrDefault().WaitHandle });

                cli.SendCommand(new CommCommand { Command = Command.PING_CONN });

                while (cli.Socket.Connected)
                {
                    await Task.Delay(10).ConfigureAwait(false);
                    if (ct.HasValue)
                        if (ct.Value.IsCancellationRequested)
                            break;

                    CommCommand rc = null;
                    // BYE and KILL count as success as well as PONG, since any of them proves the
                    // server answered.
                    if (cli.ReceiveCommand(ref rc))
                        if (rc.Command == Command.BYE || rc.Command == Command.KILL || rc.Command == Command.PONG)
                            return true;
                }
            }

            // Reached on cancellation or disconnection before a qualifying reply.
            return false;
        }
    }
}
