/*
 * Base for an encrypted socket channel. StartSecureCommunication must run once the derived class
 * has connected _socket: it performs the key exchange, creates the Rijndael encryptor and
 * decryptor, resets the traffic counters and starts an asynchronous receive loop. Each receive
 * decrypts whole cipher blocks from _cryptoBuffer into _dataBuffer, hands the plaintext to
 * MessageParser and then re-arms itself; the parser's MessageReceived event reaches the derived
 * OnMessageReceived. Send serializes a Message, pads it to whole blocks, then encrypts and writes
 * it under a lock on the socket. Every socket failure ends in the derived OnConnectionInterupt.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

using Awesome.Communication.Security;
using System.Diagnostics.CodeAnalysis;


namespace Awesome.Communication
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public abstract class CommunicatorBase : IChannelBase
    {
        /// <summary>
        /// Holds decrypted plaintext that waits to be parsed; _dataOffset counts the bytes kept
        /// from earlier rounds that did not yet form a complete message.
        /// </summary>
        private byte[] _dataBuffer = new byte[4096];
        private int _dataOffset;

        /// <summary>
        /// Holds raw ciphertext from the socket; _cryptoOffset counts the leftover bytes of an
        /// incomplete cipher block, which the next receive appends to.
        /// </summary>
        protected byte[] _cryptoBuffer = new byte[1024];
        protected int _cryptoOffset;
        protected MessageParser _parser = new MessageParser();

        protected Socket _socket;
        private ICryptoTransform _encryptor;
        private ICryptoTransform _decryptor;

        protected DateTime _connectedSince;
        protected DateTime _lastReceived;
        protected Int64 _transferedRx;
        protected Int64 _transferedTx;

        protected String _remoteIp;

        Security.KeyExchangeResult _exchangeResult;
        internal Security.KeyExchangeResult KeyExchangeResult
        {
            get
            {
                return _exchangeResult;
            }
            private set { _exchangeResult = value; }
        }

        public CommunicatorBase()
        {
            // Every message the parser completes from received data goes to the derived
            // OnMessageReceived.
            _parser.MessageReceived += new EventHandler<MessageEventArgs>(OnMessageReceived);
        }

        protected void StartSecureCommunication()
        {
            // The key exchange runs synchronously on the socket before receiving starts; an
            // earlier receive would take the exchange bytes as ciphertext.
            this.KeyExchangeResult = PerformKeyExchange();

            var rijndael = Rijndael.Create();
            rijndael.Mode = System.Security.Cryptography.CipherMode.CBC;
            rijndael.KeySize = 128;
            rijndael.BlockSize = 128;
            // Send pads with zero bytes itself and only TransformBlock is called on whole blocks,
            // so the transforms' own padding step is never reached.
            rijndael.Padding = System.Security.Cryptography.PaddingMode.Zeros;

            rijndael.Key = KeyExchangeResult.CryptoKey;
            rijndael.IV = KeyExchangeResult.IV;

            this._decryptor = rijndael.CreateDecryptor();
            this._encryptor = rijndael.CreateEncryptor();


            this._connectedSince = DateTime.UtcNow;

            // The cast needs a connected IP socket; the remote address is kept as text.
            this._remoteIp = ((IPEndPoint)_socket.RemoteEndPoint).Address.ToString();
            this._transferedRx = 0;
            this._transferedTx = 0;

            // From here on the decryptor and its CBC chain state are used only by the receive
            // callbacks, which run one after another.
            StartReceiving();
        }

        protected virtual Security.KeyExchangeResult PerformKeyExchange()
        {
            // Sends the integer 1 as four bytes in the machine's byte order before the exchange. A
            // derived class that overrides this method skips both steps unless it calls the base.
            _socket.Send(BitConverter.GetBytes(1));

            return DefaultKeyExchange.Perform(_socket);
        }

        protected abstract void OnMessageReceived(object sender, MessageEventArgs e);
        protected abstract void OnConnectionInterupt();


        public double? EstimateTraficPerDay
        {
            get
            {
                // Null until StartSecureCommunication has stamped the connection time, and also
                // during the first minute after that.
                if (_connectedSince == default(DateTime))
                    return null;

                var onlineFor = DateTime.UtcNow.Subtract(_connectedSince);
                if (onlineFor < TimeSpan.FromMinutes(1))
                    return null;

                // Scales the bytes of both directions to a day: 1,000,000 bytes after 12 hours
                // (0.5 days) gives 2,000,000.
                return ((_transferedRx + _transferedTx) / onlineFor.TotalDays);
            }
        }

        public double CurrentTraffic
        {
            get
            {
                return (_transferedRx + _transferedTx);
            }
        }



        public bool KeyExchangeDone
        {
            get
            {
                // True once StartSecureCommunication has created both transforms.
                return _encryptor != null && _decryptor != null;
            }
        }

        private void StartReceiving()
        {
            try
            {
                // Receives only into the free tail after the carried-over ciphertext, so a partial
                // block from the previous round stays in front of the new data.
                this._socket.BeginReceive(_cryptoBuffer, _cryptoOffset, _cryptoBuffer.Length - _cryptoOffset, SocketFlags.None, Receive, null);
            }
            catch (ObjectDisposedException)
            {
                OnConnectionInterupt();
            }
            catch (SocketException sex)
            {
                Log.Debug("Start Receive: Lost connection to {0}. Error: {1}, {2}", GetPartnerName(), sex.ErrorCode, sex.Message);
                OnConnectionInterupt();
            }
            catch (Exception ex)
            {
                Log.Error("Error starting receiving of messages with {0}", ex, GetPartnerName());
                OnConnectionInterupt();
            }
        }

        private void Receive(IAsyncResult ar)
        {
            int received = 0;
            int usedDataBufferSpace = 0;

            try
            {
                received = _socket.EndReceive(ar);
                // A zero-byte receive means the peer closed the connection.
                if (received == 0)
                {
                    OnConnectionInterupt();
                    return;
                }

                _transferedRx += received;
                _lastReceived = DateTime.UtcNow;

                var usedCryptoBuffer = _cryptoOffset + received;
                // Only whole cipher blocks can be decrypted. With a block size of 16, 5 carried
                // bytes plus 40 new ones give 45, so 2 blocks (32 bytes) are decrypted and 13
                // bytes wait for the next round.
                var blockCount = usedCryptoBuffer / Constants.MessageBlockSize;
                var size = blockCount * Constants.MessageBlockSize;

                var decryptedBytes = 0;
                if (size > 0)
                {
                    // Plaintext is appended after the unparsed bytes already waiting in
                    // _dataBuffer.
                    decryptedBytes = _decryptor.TransformBlock(this._cryptoBuffer, 0, size, this._dataBuffer, _dataOffset);
                }

                usedDataBufferSpace = _dataOffset + decryptedBytes;
                // The parser's return value is taken as the count of bytes consumed from the front
                // of the data buffer.
                var parsedBytes = this._parser.Parse(this._dataBuffer, usedDataBufferSpace, this.GetPartnerName());

                // Both buffers keep only their unprocessed tails, and the returned counts become
                // the offsets the next round appends at. On the crypto side decryptedBytes counts
                // as processed, which takes the decryptor's output length to equal the ciphertext
                // it consumed.
                _dataOffset = MessageParser.CopyUnProcessedToBeginning(this._dataBuffer, parsedBytes, usedDataBufferSpace);
                _cryptoOffset = MessageParser.CopyUnProcessedToBeginning(this._cryptoBuffer, decryptedBytes, usedCryptoBuffer);


                // The next receive starts only after this one is fully handled, so callbacks never
                // overlap and the buffers need no lock.
                StartReceiving();
            }
            catch (ObjectDisposedException)
            {
                OnConnectionInterupt();
            }
            catch (ThreadAbortException)
            {
                OnConnectionInterupt();
            }
            catch (SocketException sex)
            {
                Log.Debug("Receive: Lost connection to {0}. Error: {1}, {2}", GetPartnerName(), sex.ErrorCode, sex.Message);
                OnConnectionInterupt();
            }
            catch (Exception ex)
            {
                // Any other failure, such as a parse error, is logged with the buffer contents
                // before the connection is treated as lost.
                OnReceiveError(ex, received, usedDataBufferSpace);
                OnConnectionInterupt();
            }
        }

        /// <summary>
        /// bytesInDataBuffer is still zero when the failure came before decryption, and then no
        /// buffer bytes are dumped.
        /// </summary>
        protected virtual void OnReceiveError(Exception ex, int received, int bytesInDataBuffer)
        {
            Log.Error("Error parsing incomming message from {0}. Received: {1}. Data offset: {2}. Data buffer: {3}",
                ex, GetPartnerName(), received, _dataOffset, BitConverter.ToString(_dataBuffer, 0, bytesInDataBuffer));
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.IO", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Awesome.Log.Debug(System.String,System.Object[])")]
        internal bool Send(Message message)
        {
            try
            {
                // The message writes its frames into memory first, so the total length is known
                // before padding.
                var stream = new MemoryStream();
                message.Send(stream);

                int size = (int)stream.Length;
                // An empty serialization, such as a message with zero parts, sends nothing and
                // reports false.
                if (size <= 0)
                    return false;

                // Pads up to a whole block: 37 bytes with a block size of 16 leave a remainder of
                // 5, so 11 bytes are added for a total of 48. MemoryStream.SetLength fills the
                // added bytes with zeros.
                if ((size % Constants.MessageBlockSize) > 0)
                {
                    size += Constants.MessageBlockSize - (size % Constants.MessageBlockSize);
                    stream.SetLength(size);
                }

                // The lock keeps encryption and the socket write together, so concurrent senders
                // cannot interleave bytes on the wire or advance the CBC chain out of step with
                // what is written.
                lock (_socket)
                {
                    byte[] crypted = new byte[size];
                    // GetBuffer returns the stream's whole internal array, which may be longer;
                    // only the first size bytes are encrypted.
                    _encryptor.TransformBlock(stream.GetBuffer(), 0, size, crypted, 0);

                    _transferedTx += _socket.Send(crypted);
                }
                OnSendComplete(message);

                return true;
            }
            catch (ObjectDisposedException)
            {
                OnConnectionInterupt();
            }
            catch (SocketException sex)
            {
                Log.Debug("Send: Lost connection to {0}. Error: {1}, {2}", GetPartnerName(), sex.ErrorCode, sex.Message);
                OnConnectionInterupt();
            }
            catch (Exception x)
            {
                Log.Warn("Message of type {0} could not be send to {1}", x, message.GetType().Name, GetPartnerName());
                OnConnectionInterupt();
            }

            return false;
        }

        protected virtual void OnSendComplete(Message message)
        {
            if (message.MessageType != MessageType.HttpPartialData)
                Log.Debug("Send message of type {0} to {1}", message.GetType().Name, GetPartnerName());
        }

        protected virtual String GetPartnerName()
        {
            try
            {
                // Any failure here, such as a null or closed socket, yields "unknown", so the
                // logging paths that call this never throw from it.
                return _socket.RemoteEndPoint.ToString();
            }
            catch { return "unknown"; }

        }
        #region IChannelBase Members

        byte[] IChannelBase.MyPublicKey { get { return KeyExchangeResult.MyPublicKey; } }
        byte[] IChannelBase.PartnersPublicKey { get { return KeyExchangeResult.PartnersPublicKey; } }

        bool IChannelBase.Send(Message message)
        {
            return Send(message);
        }

        public Int64 TotalTraffic { get { return _transferedRx + _transferedTx; } }

        #endregion
    }
}
