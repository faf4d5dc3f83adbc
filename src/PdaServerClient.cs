using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Think.PDAServer.Client
{
    internal class PdaServerClient : FullDuplexClient
    {
        #region Static Objects..

        static SimpleRSA.Key GLOBAL_KEY = new SimpleRSA.Key {Exponent = 257, Modulus = 2146292957};

        #endregion Static Objects..

        #region Members..

        object _lock = new();
        Thread _dataThread;
        LinkedList<CommCommand> _received = new();

        volatile bool _running = true;
        bool _prevCharIsACarriageReturn;

        MemoryStream _localRecBuf = new();
        int _nextPacketLength = -1;
        public int NextPacketLength
        {
            get => _nextPacketLength;
            set => _nextPacketLength = value;
        }

        public ManualResetEvent Ready { get; } = new(false);

        SimpleRSA.Key _serverPubKey = new SimpleRSA.Key { Exponent = 0, Modulus = 0 };
		SimpleRSA.Key _clientPubKey;
		SimpleRSA.Key _clientPrivKey;

		#endregion Members..

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="address"></param>
		/// <param name="port"></param>
		/// <param name="logger"></param>
		public PdaServerClient(IPAddress address, ushort port, Action<string, Exception> logger)
        : base(address, port, logger)
        {
            _dataThread = new Thread(Data);
            _dataThread.Start();
        }

        void Data()
        {
            if (string.IsNullOrEmpty(Thread.CurrentThread.Name))
                Thread.CurrentThread.TryCatch(t => t.Name = $"Client data thread ({Socket.NullOr(s => s.RemoteEndPoint.NullOr(re => re.ToString().Split(':').FirstOrDefault().NullOr(a => a, "unknown"), "unknown"), "unknown")})", (t, e) =>
                {
                }); //Nice to know, who's who...

            try
            {
                SendCommand(CommCommand.CommonCommand(Command.WELCOME), encrypt: true);

                while (_running)
                {
                    byte[] bytes = GetReceived();

                    if (bytes != null)
                    {
                        for (int a = 0; a < bytes.Length; ++a)
                        {
                            byte inByte = bytes[a];

                            if (inByte == 0xd)
                            {
                                _prevCharIsACarriageReturn = true;
                            }
                            else if (inByte == 0xa && _prevCharIsACarriageReturn)
                            {
                                var incoming = _localRecBuf.ToArray();

                                if (_serverPubKey.Modulus != 0)
                                    incoming = SimpleRSA.Decrypt(Convert.FromBase64String(Encoding.UTF8.GetString(incoming)), _clientPrivKey);

								var cm = CommCommand.FromBytes(incoming);

								if (cm != null)
                                {
                                    if (_serverPubKey.Modulus == 0 && cm.Command == Command.KEY)
                                    {
                                        _serverPubKey = new SimpleRSA.Key { Exponent = BitConverter.ToInt64(SimpleRSA.Decrypt(Convert.FromBase64String(cm.TryGetArgumentString(0, "")), GLOBAL_KEY), 0), Modulus = BitConverter.ToInt64(SimpleRSA.Decrypt(Convert.FromBase64String(cm.TryGetArgumentString(1, "")), GLOBAL_KEY), 0) };

                                        try
                                        {
                                            SimpleRSA.GenerateKeys(out _clientPubKey, out _clientPrivKey);
                                            SendCommand(CommCommand.CommonCommand(Command.KEY, Convert.ToBase64String(SimpleRSA.Encrypt(BitConverter.GetBytes(_clientPubKey.Exponent), GLOBAL_KEY)), Convert.ToBase64String(SimpleRSA.Encrypt(BitConverter.GetBytes(_clientPrivKey.Modulus), GLOBAL_KEY))), encrypt: false);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log("Unhandled exception caught when generating RSA keys.", ex);
                                        }

										Ready.Set();
									}
                                    else if (cm.Command == Command.ITWORKING)
                                    {
                                        Ready.Set();
                                    }
                                }

                                _localRecBuf.SetLength(0);
                                if (cm != null)
                                {
                                    Log($"< {cm}", null);

                                    lock (_lock)
                                        _received.AddLast(cm);
                                }
                                else
                                    Log($"<? {Encoding.ASCII.GetString(incoming)}", null);
                            }
                            else
                            {
                                _prevCharIsACarriageReturn = false;
                                _localRecBuf.WriteByte(inByte);
                            }
                        }
                    }
                    else
                        Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                Log("Fatal error processing received data", ex);
            }
            finally
            {
                Close();
                Ready.Set(); //wakes whoever still waits on a handshake that will not come
            }
        }

        public bool ReceiveCommand(ref CommCommand command)
        {
            command = null;

            lock (_lock)
            {
                if (_received.Count > 0)
                {
                    command = _received.First.Value;
                    _received.RemoveFirst();
                }
            }

            return command != null;
        }

        public void SendCommand(CommCommand commCommand, bool encrypt = true)
        {
            if (commCommand != null)
            {
                try
                {
                    Log($"> {commCommand}", null);

                    if (encrypt && _serverPubKey.Modulus != 0 && _clientPrivKey.Modulus != 0)
                        Send(Encoding.UTF8.GetBytes(Convert.ToBase64String(SimpleRSA.Encrypt(commCommand.ToBytes(), _serverPubKey))));
                    else
						Send(commCommand.ToBytes());

                    Send(Encoding.UTF8.GetBytes("\r\n"));
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException($"Error sending command to client: '{commCommand}'", ex);
                }
            }
        }

        public override void Dispose()
        {
            _running = false;
            _dataThread.TryCatch(t => t.IsBackground = true, (t, e) => { }); //just in case, do not hang on exit?! [should not, but well...]
            _dataThread.TryCatch(t => t.Abort(), (t, e) => { });
            base.Dispose();
        }
    }
}
