/*
 * Sends and receives UDP multicast datagrams on one group address and port, and reports receive
 * and setup errors to a remote Serilog sink. The constructor binds a socket, joins the group and
 * starts an asynchronous receive chain. ReceivedCallback keeps that chain going and raises
 * UdpMessageReceived with each datagram's bytes. UpdateLocalIPAddress rebuilds the socket on a new
 * local address, and EndMulticastUdpClient tears it down. The file also defines a Json.NET
 * resolver that filters serialized properties by name, and a plain network device record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using UniversalDeviceApplication.Models;

using Serilog;


namespace UniversalDeviceApplication.ViewModels
{
    /// <summary>
    /// Narrows the properties Json.NET serializes for any type to, or away from, a fixed set of
    /// names, depending on IsNfcConfigFieldValid.
    /// </summary>
    public class NfcConfigContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Names are compared exactly and case-sensitively against JsonProperty.PropertyName, which
        /// is the serialized name after any renaming attributes.
        /// </summary>
        private static readonly string[] validNfcConfigFields = new string[] { "Title", "Settings", "Ident", "Value"};
        /// <summary>
        /// When true, only the listed names are kept; when false, every property except those names
        /// is kept.
        /// </summary>
        public bool IsNfcConfigFieldValid { get; set; } = true; //hacky but works

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization) 
        {
            var list = base.CreateProperties(type, memberSerialization);
            // Example: for properties Title, Id and Value, true yields Title and Value, while
            // false yields only Id.
            var predicate = IsNfcConfigFieldValid ? (Func<JsonProperty, bool>)(x => validNfcConfigFields.Contains(x.PropertyName))
                : x => !validNfcConfigFields.Contains(x.PropertyName);
            return list.Where(predicate).ToList();
        }
    }

    internal class MulticastUdpClient
    {
        //
        // This class represents the UDPMulticast client that can be used to send and receive multicast messages.
        // It can be configured to a send and receive from a specific multicast IP - port combination
        //
        private UdpClient _udpclient;            // UDP Client object reference
        private int _port;                           // Port to send and receive packets
        private IPAddress _multicastIPaddress;               // multicast IP address
        private IPAddress _localIPaddress;          // local IP address
        private IPEndPoint _localEndPoint;                // local Endpoint
        private IPEndPoint _remoteEndPoint;
        // UDP message received event
        public event EventHandler<UdpMessageReceivedEventArgs> UdpMessageReceived;

        /// <summary>
        /// Builds a display version from the assembly version, points the global Serilog logger at
        /// the remote sink, writes one Error event with the exception's message and stack trace,
        /// then flushes and closes the logger.
        /// </summary>
        public void LogError(Exception err)
        {
            string revisionModifier = "";
            int buildModifier = 0;

            Version assemblyVersion = typeof(ErrorReport).Assembly.GetName().Version;
            if (assemblyVersion.Revision > 0 && assemblyVersion.Revision < 101)
            {
                revisionModifier = "." + assemblyVersion.Revision.ToString() + " BETA";
            }
            else if (assemblyVersion.Revision > 100)
            {
                buildModifier = 1;
                revisionModifier = " rc" + assemblyVersion.Revision.ToString().Substring(1, 2).TrimStart(new char[1] { '0' });
            }

            var version = assemblyVersion.Major.ToString() + "." +
                          assemblyVersion.Minor.ToString() + "." +
                          (assemblyVersion.Build + buildModifier).ToString() +
                          revisionModifier;

            // Replaces the global Log.Logger on every call. CloseAndFlush at the end sends the
            // batched event before the method returns.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Seq("https://applogger.example/", batchPostingLimit: 1000, queueSizeLimit: 100000)
                .CreateLogger();

            Log.Error(
                "Application: {Application} || Version: {Version} || User: {UserName} || Machine: {MachineName} || Geo: {GeoLocation} || Error Message: {ErrorMsg} || Stack Trace: {StackTrace}",
                "GUDA",
                version,
                Environment.UserName,
                Environment.MachineName,
                "0,0",
                err.Message,
                err.StackTrace);

            Log.CloseAndFlush();
        }

        /// <summary>
        /// Same version and sink handling as LogError, but it writes a Warning with a free-text
        /// message. The socket setup code uses it for its errors.
        /// </summary>
        public void LogMessage(string msg)
        {
            string revisionModifier = "";
            int buildModifier = 0;

            Version assemblyVersion = typeof(ErrorReport).Assembly.GetName().Version;
            if (assemblyVersion.Revision > 0 && assemblyVersion.Revision < 101)
            {
                revisionModifier = "." + assemblyVersion.Revision.ToString() + " BETA";
            }
            else if (assemblyVersion.Revision > 100)
            {
                buildModifier = 1;
                revisionModifier = " rc" + assemblyVersion.Revision.ToString().Substring(1, 2).TrimStart(new char[1] { '0' });
            }

            var version = assemblyVersion.Major.ToString() + "." +
                          assemblyVersion.Minor.ToString() + "." +
                          (assemblyVersion.Build + buildModifier).ToString() +
                          revisionModifier;

            Log.Logger = new LoggerConfiguration()
                .WriteTo.Seq("https://applogger.example/", batchPostingLimit: 1000, queueSizeLimit: 100000)
                .CreateLogger();

            Log.Warning(
                "Application: {Application} || Version: {Version} || User: {UserName} || Machine: {MachineName} || Geo: {GeoLocation} || Message: {Msg}",
                "GUDA",
                version,
                Environment.UserName,
                Environment.MachineName,
                "0,0",
                msg);

            Log.CloseAndFlush();
        }

        // class constructor
        public MulticastUdpClient(IPAddress multicastIPaddress, int port, IPAddress localIPaddress = null)
        {
            // A failure not caught by the inner handlers ends setup early; it is logged only when
            // its HResult equals the value tested below.
            try
            {
                _multicastIPaddress = multicastIPaddress;
                _port = port;
                _localIPaddress = localIPaddress;
                // Any binds the socket on all local interfaces.
                if (localIPaddress == null)
                {
                    _localIPaddress = System.Net.IPAddress.Any;
                }
                //
                // Create a new end point for multicast
                _remoteEndPoint = new IPEndPoint(_multicastIPaddress, port);

                // Create a new instance of the uDPClient
                _udpclient = new UdpClient();

                // Create a new local end point for binding
                IPEndPoint _localEndPoint = new IPEndPoint(_localIPaddress, port); //setting the IP address and port
                // ReuseAddress has to be set before Bind so that other sockets can bind the same
                // port.
                _udpclient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                try
                {
                    // A bind failure is logged and setup still goes on to join the group and start
                    // receiving.
                    _udpclient.Client.Bind(_localEndPoint); //adding the udp connection property                    
                }
                catch (Exception ex)
                {
                    LogMessage($"{ex.Message} [/// ERROR ///] {ex.StackTrace}");
                }

                // Add socket to multicast group
                try
                {
                    // 50 is the time-to-live given to outgoing multicast packets.
                    _udpclient.JoinMulticastGroup(_multicastIPaddress, 50);
                }
                catch (Exception ex)
                {
                    LogMessage($"{ex.Message} [/// ERROR ///] {ex.StackTrace}");
                }

                // Starts the receive chain; each completion is handled by ReceivedCallback, which
                // issues the next BeginReceive.
                _udpclient.BeginReceive(new AsyncCallback(ReceivedCallback), null);
            }
            catch (Exception ex)
            {
                if (ex.HResult == -2147467259)
                {
                    LogMessage($"PC REBOOT MAY BE NEEDED! An attempt was made to access a socket in a way forbidden by its access permissions and the computer might need to be rebooted or the network adapter reset.");
                }
            }
        }

        // Updates the local ip address: drops from the multicast group, binds a new socket to the address and rejoins.
        public void UpdateLocalIPAddress(IPAddress localIPaddress)
        {
            // drop multicast group                
            _udpclient.DropMulticastGroup(_multicastIPaddress);

            // The group is dropped on the old socket before it is closed; the new socket then
            // joins on the new address.
            _localIPaddress = localIPaddress;
            // Closing ends the pending receive of the old socket, which stays bound to its address
            _udpclient.Close();
            _udpclient = new UdpClient();
            _udpclient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Unlike in the constructor, a bind failure here is not caught and reaches the caller,
            // which leaves the group not joined and no receive pending.
            _udpclient.Client.Bind(new IPEndPoint(_localIPaddress, _port));
            _remoteEndPoint = null;
            _remoteEndPoint = new IPEndPoint(_multicastIPaddress, _port);

            try
            {
                _udpclient.JoinMulticastGroup(_multicastIPaddress, 50);
            }
            catch (Exception ex)
            {
                LogMessage($"{ex.Message} [/// ERROR ///] {ex.StackTrace}");
            }
            // Restarts the receive chain on the new socket, because closing the old one ends its
            // chain.
            _udpclient.BeginReceive(new AsyncCallback(ReceivedCallback), null);
        }

        // Ends the multicast client
        public void EndMulticastUdpClient()
        {
            // Dropgroups
            _udpclient.DropMulticastGroup(_multicastIPaddress);
            // Each field is cleared before Close so that the receive completion raised by closing
            // fails the null checks in ReceivedCallback and returns without calling EndReceive.
            _udpclient.EnableBroadcast = false;

            // Reset locals
            _port = 0;
            _multicastIPaddress = null;
            _localIPaddress = null;
            _localEndPoint = null;
            _remoteEndPoint = null;

            // End and dispose of the async client
            _udpclient.Close();
            _udpclient.Dispose();
            _udpclient = null;
            GC.Collect();
        }

        // Sends a multicast message
        public void SendMulticast(byte[] bufferToSend)
        {
            try
            {
                // After EndMulticastUdpClient the client is null, so a send does nothing. Send
                // errors are discarded without logging.
                if (_udpclient != null) { _udpclient.Send(bufferToSend, bufferToSend.Length, _remoteEndPoint); }
            }
            catch (Exception) { }
        }

        // Triggered when a UDP message is received
        private void ReceivedCallback(IAsyncResult ar)
        {
            try
            {
                // This guard is what stops the chain after teardown: when any field is cleared, no
                // new receive is issued.
                if (this._udpclient != null && this._udpclient.Client != null && this._multicastIPaddress != null && this._localIPaddress != null)
                {
                    // Placeholder that EndReceive overwrites with the sender's address. The sender
                    // is not passed on to subscribers.
                    var senderEndPoint = new IPEndPoint(0, 0);
                    byte[] buffer;

                    buffer = _udpclient.EndReceive(ar, ref senderEndPoint); // get the bytes sent to me within the ip and port constraints
                    // The next receive is issued before subscribers run, so a slow handler does
                    // not delay reception. Handlers run on the thread that completed the receive.
                    _udpclient.BeginReceive(new AsyncCallback(ReceivedCallback), null);
                    UdpMessageReceived?.Invoke(this, new UdpMessageReceivedEventArgs { Buffer = buffer });
                }
            }
            catch (Exception) { }
        }

        // This class is used by the UDP Multicast thread event handler
        public class UdpMessageReceivedEventArgs : EventArgs
        {
            /// <summary>
            /// Payload of exactly one datagram, as returned by EndReceive.
            /// </summary>
            public byte[] Buffer { get; set; } // buffer received 
        }
    }

    /// <summary>
    /// Plain data holder for a network adapter's name, description, address text and speed, with no
    /// behavior of its own.
    /// </summary>
    public class NetworkDevice
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string IPAddress { get; set; }
        public long Speed { get; set; }
    }
}
