using System;
using System.Net.Sockets;
using System.Text;

namespace LumoAPI
{
    /// <summary>
    /// Manages communications between LumoAPI and Lumo application.
    /// </summary>
    class LumoConnection
    {
        /// <summary>
        /// Wraps one TCP link; messages in both directions are UTF-8 text terminated by a NUL
        /// character.
        /// </summary>
        private string _hostname;
        private int _port;
        private TcpClient _tcpClient;
        private NetworkStream _networkStream;
        /// <summary>
        /// Holds text received but not yet ended by a NUL, so a message split across reads is
        /// joined before dispatch.
        /// </summary>
        private string _message;
        private bool _connected;

        /// <summary>
        /// Reads arrive in chunks of at most 1024 bytes; longer messages accumulate in _message.
        /// </summary>
        private byte[] _buffer = new byte[1024];

        /// <summary>
        /// Keeps the bytes of a UTF-8 character split between two reads until the rest arrives.
        /// </summary>
        private Decoder _decoder = Encoding.UTF8.GetDecoder();

        /// <summary>
        /// Contains all incoming messages from Lumo.
        /// </summary>
        /// <param name="message">Message sent from Lumo</param>
        public delegate void MessageReceivedEventHandler(string message);

        /// <summary>
        /// Occurs whenever connection to Lumo closes.
        /// </summary>
        public delegate void ConnectionClosedEventHandler();

        /// <summary>
        /// Guards the socket, stream, buffer and _connected across the caller's thread and the
        /// async read callback.
        /// </summary>
        private object _connectionLock = new object();

        public LumoConnection(string hostname, int port)
        {
            _hostname = hostname;
            _port = port;
        }

        public event MessageReceivedEventHandler MessageReceived;
        public event ConnectionClosedEventHandler ConnectionClosed;

        /// <summary>
        /// Connects to Lumo application.
        /// </summary>
        /// <returns>True if connecting succeeded, otherwise false.</returns>
        public bool Connect()
        {
            lock (_connectionLock)
            {
                try
                {
                    // Calling Connect while already connected does nothing and returns true.
                    if (!_connected)
                    {
                        Logger.Instance.WriteLog("Connecting to Lumo in " + _hostname + ":" + _port);
                        _tcpClient = new TcpClient(_hostname, _port);

                        _networkStream = _tcpClient.GetStream();

                        // Starts reading data for incoming messages
                        if (_networkStream != null)
                        {
                            _connected = true;
                            // Text left from an earlier connection is no part of this one's messages.
                            _message = null;
                            _decoder.Reset();
                            // Starts the read loop; each completed read in OnDataRead queues the
                            // next one.
                            _networkStream.BeginRead(_buffer, 0, _buffer.Length, OnDataRead, _networkStream);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure to connect leaves the object disconnected and raises
                    // ConnectionClosed.
                    Dispose();
                }

                return _connected;
            }
        }

        /// <summary>
        /// Disconnects from Lumo application.
        /// </summary>
        public void Dispose()
        {
            lock (_connectionLock)
            {
                // Closes network stream
                if (_networkStream != null)
                {
                    _networkStream.Dispose();
                    _networkStream = null;
                }

                // Closes TCP connection
                if (_tcpClient != null)
                {
                    _tcpClient.Close();
                    _tcpClient = null;
                }

                _connected = false;

                // Dispatches event that informs about closed connection
                if (ConnectionClosed != null)
                {
                    // Raised inside the lock, so a handler that blocks on another thread needing
                    // this lock would deadlock.
                    ConnectionClosed();
                }
            }
        }

        /// <summary>
        /// Reads data from incoming connection.
        /// </summary>
        private void OnDataRead(IAsyncResult result)
        {
            try
            {
                lock (_connectionLock)
                {
                    if (_networkStream != null)
                    {
                        // A zero byte count means the remote side closed the connection.
                        int byteCount = _networkStream.EndRead(result);

                        // Handles received data
                        if (byteCount > 0)
                        {
                            // Only the bytes actually read are decoded, so stale data from an
                            // earlier read is never appended.
                            char[] chars = new char[_decoder.GetCharCount(_buffer, 0, byteCount)];
                            _decoder.GetChars(_buffer, 0, byteCount, chars, 0);
                            _message += new string(chars);

                            // Handles all messages in message queue
                            while (_message.IndexOf("\0") > -1)
                            {
                                // Removes any unwanted characters before the start of XML,
                                // within this message only.
                                if (_message.IndexOf("<") > 0 && _message.IndexOf("<") < _message.IndexOf("\0"))
                                {
                                    _message = _message.Substring(_message.IndexOf("<"));
                                }

                                MessageReceivedEventHandler messageReceived = MessageReceived;
                                if (messageReceived != null)
                                {
                                    // Handlers run asynchronously on the thread pool, so messages
                                    // may be processed out of order and outside the lock. Each
                                    // handler is invoked alone, since BeginInvoke takes one target.
                                    foreach (MessageReceivedEventHandler handler in messageReceived.GetInvocationList())
                                    {
                                        handler.BeginInvoke(_message.Substring(0, _message.IndexOf("\0")), OnMessageHandled, handler);
                                    }
                                }
                                _message = _message.Substring(_message.IndexOf("\0") + 1);
                            }

                            // Rearms the read only after a successful read; every exit path other
                            // than this one ends in Dispose.
                            _networkStream.BeginRead(_buffer, 0, _buffer.Length, OnDataRead, _networkStream);
                        }
                        // if byteCount == 0, connection has been closed
                        else
                        {
                            Dispose();
                        }
                    }
                }
            }
            catch (Exception)
            {
                Dispose();
            }
        }

        private void OnMessageHandled(IAsyncResult result)
        {
            // Pairs each BeginInvoke with EndInvoke on the handler it was begun on, which may
            // since have been removed, so exceptions from the handler surface here, on the
            // thread-pool callback.
            ((MessageReceivedEventHandler)result.AsyncState).EndInvoke(result);
        }

        /// <summary>
        /// Sends a message to Lumo.
        /// </summary>
        public bool SendMessage(string message)
        {
            lock (_connectionLock)
            {
                bool result = false;

                try
                {
                    if (_networkStream != null)
                    {
                        // The NUL terminator is how the receiving side splits the stream into
                        // messages.
                        message += "\0";
                        byte[] messageBuf = Encoding.UTF8.GetBytes(message);
                        _networkStream.Write(messageBuf, 0, messageBuf.Length);

                        result = true;
                    }
                }
                catch (Exception)
                {
                    result = false;

                    // A failed write closes the whole connection, so the caller must reconnect
                    // before sending again.
                    Dispose();
                }

                return result;
            }
        }
    }
}
