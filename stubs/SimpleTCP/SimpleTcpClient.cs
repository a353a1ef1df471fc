// Replacement for the SimpleTCP library's client, which no package registry here serves. It holds
// only what NetworkComm calls: a real TCP connection whose reads are raised as DataReceived, one
// event per read, and ConnectionInterrupted when the other side closes or the link breaks.
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SimpleTCP
{
    /// <summary>
    /// The bytes of one read from the connection.
    /// </summary>
    public class Message : EventArgs
    {
        public Message(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }

    public class SimpleTcpClient
    {
        private SynchronizationContext _context;
        private bool _isDisconnecting;

        public TcpClient TcpClient { get; private set; }

        public event EventHandler<Message> DataReceived;
        public event EventHandler ConnectionInterrupted;

        /// <summary>
        /// Connects and starts reading. Events are raised in the order of the reads, on the
        /// synchronization context of the caller (the UI thread in the program), else on a pool
        /// thread.
        /// </summary>
        public async Task Connect(string hostNameOrAddress, int port)
        {
            Disconnect();
            _context = SynchronizationContext.Current;
            _isDisconnecting = false;
            TcpClient client = new TcpClient();
            TcpClient = client;
            await client.ConnectAsync(hostNameOrAddress, port);
            Task reading = ReadLoop(client);
        }

        public void Disconnect()
        {
            _isDisconnecting = true;
            if (TcpClient != null)
            {
                TcpClient.Close();
                TcpClient = null;
            }
        }

        public void Write(byte[] data)
        {
            TcpClient.GetStream().Write(data, 0, data.Length);
        }

        private async Task ReadLoop(TcpClient client)
        {
            byte[] buffer = new byte[client.ReceiveBufferSize];
            try
            {
                NetworkStream stream = client.GetStream();
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    byte[] data = new byte[read];
                    Array.Copy(buffer, data, read);
                    Raise(() => DataReceived?.Invoke(this, new Message(data)));
                }
            }
            catch (Exception) { }

            if (!_isDisconnecting && client == TcpClient)
            {
                Raise(() => ConnectionInterrupted?.Invoke(this, EventArgs.Empty));
            }
        }

        private void Raise(Action raise)
        {
            if (_context != null)
            {
                _context.Send(state => raise(), null);
            }
            else
            {
                raise();
            }
        }
    }
}
