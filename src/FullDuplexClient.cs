using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Think.PDAServer.Client
{
    /// <summary>
    /// A TCP connection that receives in the background while the owner sends.
    /// </summary>
    internal class FullDuplexClient : IDisposable
    {
        #region Members..

        readonly object _receivedLock = new();
        readonly MemoryStream _receivedBuffer = new();
        readonly Action<string, Exception> _logger;

        /// <summary>
        /// The connected socket; it is no longer connected once either side closes.
        /// </summary>
        public Socket Socket { get; }

        #endregion Members..

        /// <summary>
        /// Connects to <paramref name="address"/>:<paramref name="port"/>; throws where it can't.
        /// </summary>
        public FullDuplexClient(IPAddress address, ushort port, Action<string, Exception> logger)
        {
            _logger = logger;
            Socket = new(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            Socket.Connect(address, port);
            new Thread(Receive) { IsBackground = true }.Start();
        }

        void Receive()
        {
            var buffer = new byte[8192];
            try
            {
                int count;
                while ((count = Socket.Receive(buffer)) > 0)
                    lock (_receivedLock)
                        _receivedBuffer.Write(buffer, 0, count);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Hands <paramref name="message"/> and <paramref name="exception"/> on to the logger.
        /// </summary>
        protected void Log(string message, Exception exception) => _logger?.Invoke(message, exception);

        /// <summary>
        /// The bytes received since the last call, or null when there are none.
        /// </summary>
        public byte[] GetReceived()
        {
            lock (_receivedLock)
            {
                if (_receivedBuffer.Length == 0)
                    return null;
                var bytes = _receivedBuffer.ToArray();
                _receivedBuffer.SetLength(0);
                return bytes;
            }
        }

        /// <summary>
        /// Sends all of <paramref name="data"/>.
        /// </summary>
        public void Send(byte[] data) => Socket.Send(data);

        /// <summary>
        /// Closes the connection; safe to call more than once.
        /// </summary>
        public void Close() => Socket.Close();

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public virtual void Dispose() => Close();
    }
}
