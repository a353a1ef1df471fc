using Newtonsoft.Json;
using SimpleTCP;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using UniversalDeviceApplication.Models;

namespace UniversalDeviceApplication.ViewModels
{
    /// <summary>
    /// Keeps per-instance state for the multicast client, the TCP client, frame reassembly and the
    /// transfer sockets. No member takes a lock around that state.
    /// </summary>
    public class NetworkComm
    {
        /// <summary>
        /// Polls the TCP link every 5 seconds once StartTCPClient has connected, and stops itself
        /// as soon as the link is gone; only another successful StartTCPClient starts it again.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Started by StartUpdateFileServer after the transfer command has been written, and
        /// stopped when the device connects; if 10 seconds pass first, its tick reports -111/-111.
        /// </summary>
        private DispatcherTimer FileTransferTimeout;
        public delegate void DataRecived(string data);
        /// <summary>
        /// Raised with the decoded JSON text of each discovery reply received over UDP and of each
        /// complete frame received over TCP.
        /// </summary>
        public event DataRecived OnDataRecived;
        /// <summary>
        /// Dotted address of the local interface. It binds the multicast client and the file
        /// listener and is sent to the device in discovery, update and download packets. Null or
        /// empty makes discovery bind to IPAddress.Any, but CreateNewListener parses it
        /// unconditionally.
        /// </summary>
        public string LocalNetworkIPAddress;

        private byte[] FakeKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Holds the key in its Encode form, two bytes per key byte, so Decode turns a 32-byte
        /// value into a 16-byte key. A null value makes Decode throw before its own try block, so
        /// every command method that decodes it logs the error and sends nothing.
        /// </summary>
        public byte[] EncryptionKey { get; set; }

        /// <summary>
        /// Receives every caught exception in the class; async paths await ErrorCollection, while
        /// the synchronous helpers call it without waiting.
        /// </summary>
        public ErrorReport ErrorFile;

        /// <summary>
        /// Multicast group address read from application settings when the instance is created;
        /// DeviceDiscovery parses it on each run, so a malformed setting shows up there as a failed
        /// discovery.
        /// </summary>
        private string DiscoveryIPaddress = Properties.Settings.Default.myDiscoveryAddress;

        /// <summary>
        /// HandleClientRequest tests this after every chunk it reads. StartUpdateFileServer resets
        /// it, so it only takes effect when set while a transfer is running.
        /// </summary>
        public bool UserAbortFileTransfer = false;

        /// <summary>
        /// Discovery, command and config packets pre-increment this, so the first of them carries
        /// PID 1 and later ones keep counting up within one instance.
        /// </summary>
        private int _PackIDValue = 0;
        private int backlog;

        /// <summary>
        /// Created lazily by InitializeMulticast and kept between discoveries; SendDebugMessage
        /// sends nothing while it is null.
        /// </summary>
        private MulticastUdpClient udpClientWrapper = null;
        private const int DiscoveryPort = 64010;

        private List<string> LocalIPs;

        /// <summary>
        /// When true, the next discovery ends the existing multicast client and builds a new one on
        /// the current local address. While it is false, the first client is reused even if
        /// LocalNetworkIPAddress has changed.
        /// </summary>
        public bool IsNewNetworkInterface;


        /// <summary>
        /// StartTCPClient connects to TCP_IPaddress on this port, so both must be set before
        /// calling it.
        /// </summary>
        public int TCP_Port;

        /// <summary>
        /// Gates Client_ConnectionInterrupted, so a dropped link is reported only while this is
        /// true; CloseTCPConnection clears it.
        /// </summary>
        public bool IsUserAuthenticated = false;


        public string TCP_IPaddress = "";
        static ManualResetEvent connectDone = new ManualResetEvent(false);
        static ManualResetEvent sendDone = new ManualResetEvent(false);
        static ManualResetEvent receiveDone = new ManualResetEvent(false);
        static ManualResetEvent listenerDone = new ManualResetEvent(false);

        /// <summary>
        /// Created once by StartTCPClient and reused for later connects, so its DataReceived and
        /// ConnectionInterrupted handlers are attached a single time.
        /// </summary>
        private SimpleTcpClient client = null;

        /// <summary>
        /// Bytes carried from one receive call to the next: either the start of a frame still
        /// waiting for the rest of its bytes (IsPacketFragmented), or bytes that followed a
        /// complete frame (IsLeftOverBytesYet).
        /// </summary>
        private byte[] TempBuffer = null;
        private bool IsPacketFragmented = false;
        private bool IsLeftOverBytesYet = false;
        /// <summary>
        /// Total frame size, header included, that a fragmented TempBuffer must reach before it is
        /// parsed again. When the read ended inside the header, this is just one more than the
        /// bytes held.
        /// </summary>
        private int CompletePacketLength = 0;

        /// <summary>
        /// Listener for one file transfer, opened on a random port by CreateNewListener and stopped
        /// when that transfer finishes.
        /// </summary>
        TcpListener serverSocket;

        /// <summary>
        /// The single device connection accepted for a transfer; both FileTransferTimeout_Tick and
        /// HandleClientRequest close it and set it back to null.
        /// </summary>
        TcpClient clientSocket;

        /// <summary>
        /// Port picked by the last CreateNewListener call; the transfer command sends it to the
        /// device.
        /// </summary>
        int serverSocketPort = -1;

        /// <summary>
        /// Source file for an upload, target file for a download; StartUpdateFileServer sets it
        /// before the listener opens.
        /// </summary>
        public string UpdateFilePath = "";

        /// <summary>
        /// Read only to name the interface in the transfer debug message; when it is null the name
        /// is left out.
        /// </summary>
        public NetworkInterface currentNIC;

        //Size and checksum of the file the device is about to send, from its command reply
        public int DownloadFileSize;
        public long DownloadFileCSUM;

        //File transfer tuning: bytes per write, microseconds to wait after each write, and
        //0 for asynchronous or 1 for synchronous writes
        public int BUFFER_SIZE = (int)Math.Pow(2, 19);
        /// <summary>
        /// BUFFER_SIZE above works out to 524,288 bytes, and HandleClientRequest allocates one
        /// buffer of that size per transfer.
        /// </summary>
        public int WRITE_DELAY = 0;
        /// <summary>
        /// Any value other than 1 selects WriteAsync, so 0 is not the only asynchronous setting.
        /// </summary>
        public int UPDATE_METHOD = 0;

        static private string response = string.Empty;

        /// <summary>
        /// Static, so all instances draw listener ports from the same generator.
        /// </summary>
        static private Random r = new Random();

        #region Constructor

        //***************************************************************
        // The constructor for the class
        //***************************************************************
        public NetworkComm()
        {
            //Create a new ErrorReport class
            ErrorFile = new ErrorReport();

            //Create a new instance of the dispatchertimer
            dispatcherTimer = new DispatcherTimer();

            //Attach an event handler to the dispatcher timer
            dispatcherTimer.Tick += DispatcherTimer_Tick;

            //Set the time interval for the timer, how often DispatchTimer_Tick is going to run
            //In this case do it every 5 seconds
            dispatcherTimer.Interval = new TimeSpan(0, 0, 5);

            // Both DispatcherTimers attach to the dispatcher of the thread that builds this
            // object, and their ticks run on that thread. The transfer timeout is only created
            // here; StartUpdateFileServer starts it.
            FileTransferTimeout = new DispatcherTimer();
            FileTransferTimeout.Tick += FileTransferTimeout_Tick;
            FileTransferTimeout.Interval = new TimeSpan(0, 0, 10);
        }

        #endregion
        //***************************************************************
        // The timer that times out for the file transfer unless update
        // event is triggered.
        //***************************************************************
        private void FileTransferTimeout_Tick(object sender, EventArgs e)
        {
            //Stop the timer
            FileTransferTimeout.Stop();
            //Disable the timer
            FileTransferTimeout.IsEnabled = false;
            
            // clientSocket is only assigned once AcceptTcpClientAsync returns. A tick during the
            // wait therefore finds it null and only raises the progress event.
            if (clientSocket != null)
            {
                clientSocket.Close();
                clientSocket = null;
            }

            //Notify subscribers that the a timeout has occured
            OnUpdateProgress(-111, -111, 0);
        }


        public delegate void SocketConnectionStatus(bool IsSocketConnected);
        /// <summary>
        /// Raised by the polling timer with the current link state, and by
        /// Client_ConnectionInterrupted with false.
        /// </summary>
        public event SocketConnectionStatus OnSocketConnectionStatus;

        public delegate void UDPSocketConnectionStatus(bool IsSocketConnected, string Message = "");
        /// <summary>
        /// Raised only by DeviceDiscovery, with false and the exception message, when a discovery
        /// attempt throws.
        /// </summary>
        public event UDPSocketConnectionStatus OnUDPSocketConnectionStatus;

        public delegate void CustomDebugger(string DebugMessage, int DebugLevel = 1);
        /// <summary>
        /// SendCommand and StartUpdateFileServer raise this with level 2.
        /// </summary>
        public event CustomDebugger OnCustomDebugger;

        #region DispatcherTimer_Tick

        //*****************************************************************
        // When the dispatcher times out check the status of the connection
        //*****************************************************************
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            //If the client is not null
            if (client != null)
            {
                //And the TcpClient is not null
                if (client.TcpClient != null)
                {
                    //Then fire the event that there is something
                    OnSocketConnectionStatus?.Invoke(ValidateTcpConnection());

                    // The link is checked a second time rather than reusing the value just
                    // reported. A lost link stops polling, and polling only resumes after
                    // StartTCPClient connects again.
                    if (ValidateTcpConnection() == false)
                    {
                        //Stop the timer
                        dispatcherTimer.Stop();
                        return;
                    }
                }
                else
                {
                    //Stop the timer
                    dispatcherTimer.Stop();
                    return;
                }

            }
            else
            {
                //Stop the timer
                dispatcherTimer.Stop();
            }

        }

        #endregion

        #region Device Discovery

        //***************************************************************
        // Create the deviced discovery packet and start the discovery
        //***************************************************************
        private async Task InitializeMulticast(IPAddress MulticastGroupIP, int DiscoveryPort, IPAddress localIPaddress)
        {
            // Builds the multicast client on the first call, or again when IsNewNetworkInterface
            // is set; otherwise the existing client stays. The group, port and local address
            // passed in therefore only take effect when a new client is made.
            try
            {
                if (udpClientWrapper != null && IsNewNetworkInterface)
                {
                    //Release the udp client to that a new one can be created
                    udpClientWrapper.EndMulticastUdpClient();
                    udpClientWrapper = null;
                }

                if (udpClientWrapper == null)
                {
                    udpClientWrapper = new MulticastUdpClient(MulticastGroupIP, DiscoveryPort, localIPaddress);
                    // The reply handler is attached only to a freshly created client, so a reused
                    // client keeps its single subscription.
                    udpClientWrapper.UdpMessageReceived += UdpClientWrapper_UdpMessageReceived;
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged and swallowed, so DeviceDiscovery still goes on to
                // SendMulticast; if no client exists, that call throws into DeviceDiscovery's own
                // catch.
                await ErrorFile.ErrorCollection(ex);
            }
        }

        public async Task DeviceDiscovery()
        {
            // Sends one discovery packet to the group. Replies arrive later through
            // UdpClientWrapper_UdpMessageReceived, not as a result of this call.
            try
            {
                string JsonOutString = "";
                IPAddress MulticastGroupIP = IPAddress.Parse(DiscoveryIPaddress);
                IPAddress localIPaddress;
                // Null or empty means bind to all interfaces. The same value, null included, still
                // goes into the packet's IPaddress below.
                if (LocalNetworkIPAddress != null && LocalNetworkIPAddress != "")
                {
                    localIPaddress = IPAddress.Parse(LocalNetworkIPAddress);
                }
                else
                {
                    localIPaddress = IPAddress.Any;
                }

                //Construct a DiscoveryPacket
                DiscoveryPacket discoveryPacket = new DiscoveryPacket();

                //Increment our local PacketID and assign it the DiscoveryPacket
                _PackIDValue = _PackIDValue + 1;
                discoveryPacket.PID = _PackIDValue;

                //Assign a PacketType to differenciate actuall payload
                discoveryPacket.P_TYPE = (short)PacketTypes.DISCOVERY;

                //Create a discoveryData object
                if(discoveryPacket.P_DATA == null)
                {
                    discoveryPacket.P_DATA = new DiscoveryData();
                }

                //Assign the LocalIP we use for discovery
                discoveryPacket.P_DATA.IPaddress = LocalNetworkIPAddress;

                //We are starting so this is the first try in this discovery instance
                discoveryPacket.P_DATA.Repeated = false;

                //Serialize the data so that we can send it accross
                JsonOutString = Newtonsoft.Json.JsonConvert.SerializeObject(discoveryPacket);

                // Outgoing mode adds the 0x02, length and 0x00 header that
                // UdpClientWrapper_UdpMessageReceived parses on the other side.
                byte[] DiscoveryPacketObfuscated = ObfuscateJsonString(JsonOutString, false);

                // The client has to exist before sending; this call creates it, or replaces it
                // when IsNewNetworkInterface is set.
                await InitializeMulticast(MulticastGroupIP, DiscoveryPort, localIPaddress);

                //Send the multicast packet 
                udpClientWrapper.SendMulticast(DiscoveryPacketObfuscated);

                discoveryPacket = null;
            }
            catch (Exception ex)
            {
                // Any failure, including a malformed group or local address, reaches the view as a
                // UDP failure carrying the exception text.
                OnUDPSocketConnectionStatus?.Invoke(false, ex.Message);
                await ErrorFile.ErrorCollection(ex);
            }
        }

        //*****************************************************************
        // Broadcast a debug line as a message packet on the discovery group
        //*****************************************************************
        public async Task SendDebugMessage(string DebugMessage)
        {
            try
            {
                // Uses the discovery client, so debug lines only go out after a discovery has
                // created it. The packet carries no PID and does not advance _PackIDValue.
                if (udpClientWrapper != null)
                {
                    MessagePacket messagePacket = new MessagePacket();
                    messagePacket.P_TYPE = (short)PacketTypes.MESSAGE;
                    messagePacket.P_DATA = new MessageData();
                    messagePacket.P_DATA.Title = "DEBUG";
                    messagePacket.P_DATA.Message = DebugMessage;

                    udpClientWrapper.SendMulticast(ObfuscateJsonString(JsonConvert.SerializeObject(messagePacket), false));
                }
            }
            catch (Exception ex)
            {
                await ErrorFile.ErrorCollection(ex);
            }
        }

        public async Task CancelMulticastUdpClient()
        {
            try
            {
                // With no client, this line throws NullReferenceException and the catch logs it.
                // Otherwise the client is ended, unsubscribed and dropped, so the next discovery
                // builds a new one.
                udpClientWrapper.EndMulticastUdpClient();
                udpClientWrapper.UdpMessageReceived -= UdpClientWrapper_UdpMessageReceived;
                udpClientWrapper = null;
            }
            catch (Exception ex)
            {
                await ErrorFile.ErrorCollection(ex);
            }
        }

        //*****************************************************************
        // Method that gets triggered whenever there is a UDP packet
        //*****************************************************************
        // When a UDP packet was recived, make sure that it belongs to us by 
        // removing the incrementing PacketID and validate.
        //*****************************************************************
        private async void UdpClientWrapper_UdpMessageReceived(object sender, MulticastUdpClient.UdpMessageReceivedEventArgs e)
        {
            try
            {
                int CountKey = 0;

                int TempMsgLength = 0;
                // Holds the ASCII length digits. Four slots allow lengths up to 9999; a fifth
                // digit throws IndexOutOfRangeException, which the catch logs.
                byte[] TempMsgByte = new byte[4];

                //We know that the first packet needs to be 
                if (e.Buffer[0] == 0x02)
                {

                    // Reads digits from index 1 until a zero byte. For a header of 0x02 '5' '7'
                    // 0x00, the loop stores '5' and '7' and leaves CountKey at 3, one past the
                    // digits.
                    byte tempValue = 255;
                    while (tempValue != 0)
                    {
                        tempValue = e.Buffer[CountKey + 1];
                        if (tempValue != 0)
                        {
                            TempMsgByte[CountKey] = tempValue;
                        }
                        CountKey++;
                    }

                    // Trims the array to the digit count; the extra count came from the
                    // terminating zero.
                    Array.Resize(ref TempMsgByte, CountKey - 1);

                    // Parses the digits as a decimal body length, 57 in the example above.
                    TempMsgLength = Convert.ToInt32(Encoding.Default.GetString(TempMsgByte));

                    byte[] TempHolderBytes = CreateSpecialByteArray(TempMsgLength);
                    CountKey = 0;
                    for (int i = 0; i < TempHolderBytes.Length; i++)
                    {
                        // The body starts after the marker, the digits and the zero: offset 2 + 2
                        // = 4 for a two-digit length.
                        TempHolderBytes[i] = e.Buffer[i + TempMsgByte.Length + 2];
                        CountKey++;
                    }

                    string TempKeyString = Encoding.Default.GetString(TempHolderBytes);
                    // Incoming mode applies the same per-byte XOR and returns the bytes without a
                    // header; they are then read back as text.
                    string RawMsgToAppend = Encoding.Default.GetString(ObfuscateJsonString(TempKeyString, true));

                    // The type is matched by substring on the raw JSON instead of by
                    // deserializing. Datagrams of any other type are ignored.
                    if (RawMsgToAppend.Contains("\"P_TYPE\":3"))
                    {
                        DiscoveryReplyPacket recivedPacket = new DiscoveryReplyPacket();
                        recivedPacket = JsonConvert.DeserializeObject<DiscoveryReplyPacket>(RawMsgToAppend);

                        AcknowledgePacket ackPacket = new AcknowledgePacket();
                        ackPacket.PID = recivedPacket.PID;
                        ackPacket.P_TYPE = (short)PacketTypes.CMD_ACK;

                        string JsonOutString = Newtonsoft.Json.JsonConvert.SerializeObject(ackPacket);

                        byte[] AckPacketObfuscated = ObfuscateJsonString(JsonOutString, false);

                        // The acknowledgement goes to the multicast group, not to the address of
                        // the device that replied.
                        udpClientWrapper.SendMulticast(AckPacketObfuscated);

                        recivedPacket = null;

                        if (OnDataRecived != null)
                        {
                            OnDataRecived(RawMsgToAppend);
                        }
                    }
                }

                TempMsgByte = null;
            }
            catch (Exception ex)
            {
                // A bad header, a short datagram or malformed JSON abandons only this datagram;
                // subscribers are not told.
                if (ErrorFile !=  null)
                {
                    await ErrorFile.ErrorCollection(ex);
                }
            }
        }

        //*****************************************************************
        // Obfuscate the Json string to prevent network sniffing.
        //*****************************************************************
        private static byte[] ObfuscateJsonString(string JsonASCII, bool IsIncoming)
        {
            // XORs each byte of the text with the 17-entry Key, cycling by i % 17, into an array
            // pre-filled with 0xFF. Incoming calls return that array as it is. Outgoing calls
            // prepend 0x02, the body length in decimal digits and 0x00, so a 57-byte body becomes
            // 0x02 '5' '7' 0x00 followed by 57 bytes, 61 in all.
            byte[] bytes = System.Text.Encoding.Default.GetBytes(JsonASCII);
            byte[] ObfuscateByteArray = CreateSpecialByteArray(JsonASCII.Length);
            byte[] OutArray = ObfuscateByteArray;
            byte[] Key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            try
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    ObfuscateByteArray[i] = (byte)(bytes[i] ^ Key[i % Key.Length]);
                }

                if (IsIncoming == true)
                {
                    OutArray = ObfuscateByteArray;
                }
                else
                {
                    byte[] TempArray = System.Text.Encoding.Default.GetBytes(ObfuscateByteArray.Length.ToString());

                    // The size adds 2 to body plus digits: one byte for the marker and one for the
                    // terminating zero that readers scan for.
                    byte[] ByteDataPacket = CreateSpecialByteArray(ObfuscateByteArray.Length + TempArray.Length + 2);

                    ByteDataPacket[0] = 0x02;
                    for (int i = 0; i < TempArray.Length; i++)
                    {
                        ByteDataPacket[i + 1] = TempArray[i];
                    }

                    // ASCII digits are never 0x00, so the first zero after the marker always ends
                    // the length field.
                    ByteDataPacket[TempArray.Length + 1] = 0x00;

                    for (int i = 0; i < ObfuscateByteArray.Length; i++)
                    {
                        ByteDataPacket[i + TempArray.Length + 2] = ObfuscateByteArray[i];
                    }

                    OutArray = ByteDataPacket;
                }
                Key = null;

            }
            catch (Exception)
            {
                
            }

            // The catch is silent. If the XOR loop fails, this returns the body array as far as it
            // got, without a header, and callers never see an exception from here.
            return OutArray;
        }

        private static byte[] CreateSpecialByteArray(int length)
        {
            // Every new byte is 0xFF, so any slot a later loop does not overwrite stays 0xFF
            // rather than 0.
            byte[] returnByteArray = new byte[length];
            for (int i = 0; i < returnByteArray.Length; i++)
            {
                returnByteArray[i] = 0xFF;
            }
            return returnByteArray;
        }

        private string EncryptPwd(string Pwd, byte[] DiscoveredKey)
        {
            // XORs the password bytes with the decoded key, cycling over the key's length, then
            // Encode turns each byte into two printable ones, so a 6-character password becomes a
            // 12-character string. An empty key throws DivideByZeroException on i % 0; that is
            // logged, and the 0xFF placeholder is returned.
            byte[] ObfuscateByteArray = CreateSpecialByteArray(Pwd.Length);
            byte[] PwdByteArray= System.Text.Encoding.Default.GetBytes(Pwd);
            byte[] Encode01 = CreateSpecialByteArray(Pwd.Length * 2);

            try
            {
                for (int i = 0; i < PwdByteArray.Length; i++)
                {
                    ObfuscateByteArray[i] = (byte)(PwdByteArray[i] ^ DiscoveredKey[i % DiscoveredKey.Length]);
                }

                Encode01 = Encode(ObfuscateByteArray);

            }
            catch (Exception ex)
            {
                ErrorFile.ErrorCollection(ex);
            }
            return System.Text.Encoding.Default.GetString(Encode01);
        }

        private string DecryptPwd(string Pwd, byte[] DiscoveredKey)
        {
            // Inverse of EncryptPwd: Decode halves the text back to bytes, and the same cycling
            // XOR restores the password. It expects even-length input, as EncryptPwd produces.
            byte[] ObfuscateByteArray = CreateSpecialByteArray(Pwd.Length/2);
            byte[] PwdByteArray = System.Text.Encoding.Default.GetBytes(Pwd);
            byte[] Encode01 = CreateSpecialByteArray(Pwd.Length / 2);
            try
            {

                Encode01 = Decode(PwdByteArray);

                for (int i = 0; i < PwdByteArray.Length / 2; i++)
                {
                    ObfuscateByteArray[i] = (byte)(Encode01[i] ^ DiscoveredKey[i % DiscoveredKey.Length]);
                }
            }
            catch (Exception ex)
            {
                ErrorFile.ErrorCollection(ex);
            }
            return System.Text.Encoding.Default.GetString(ObfuscateByteArray);
        }

        private byte[] Encode(byte[] InBytes)
        {
            // Splits each byte into nibbles and stores each nibble doubled plus a position offset:
            // the high nibble with (i % 6) + 51, the low nibble with (i % 8) + 48.
            byte[] OutputBytes = CreateSpecialByteArray(InBytes.Length * 2);
            try
            {
                for (int i = 0; i < InBytes.Length; i++)
                {
                    // Example for 0x4A at i = 0: high nibble 4 gives 8 + 0 + 51 = 59, low nibble
                    // 10 gives 20 + 0 + 48 = 68. Outputs always fall within 48 to 86, which are
                    // printable ASCII.
                    OutputBytes[i * 2] = Convert.ToByte((((Convert.ToInt16(InBytes[i]) / 16) * 2) + (i % 6) + 51));
                    OutputBytes[(i * 2) + 1] = Convert.ToByte(((Convert.ToByte(InBytes[i]) % 16) * 2) + (i % 8) + 48);
                }
            }
            catch (Exception ex)
            {
                ErrorFile.ErrorCollection(ex);
            }
            return OutputBytes;
        }

        private byte[] Decode(byte[] InBytes)
        {
            // Reverses Encode pair by pair. For 59, 68 at i = 0: (59 - 51) / 2 = 4, times 16 is
            // 64, plus (68 - 48) / 2 = 10, gives 74, or 0x4A. An odd trailing byte is ignored.
            byte[] OutputBytes = CreateSpecialByteArray(InBytes.Length / 2);
            try
            {
                for (int i = 0; i < InBytes.Length / 2; i++)
                {
                    // A pair that did not come from Encode can give a value outside 0 to 255;
                    // Convert.ToByte then throws OverflowException, and the remaining output bytes
                    // stay 0xFF.
                    OutputBytes[i] = Convert.ToByte(((((Convert.ToInt16(InBytes[(i * 2)]) - (51 + (i % 6))) / 2) * 16) + ((Convert.ToInt16(InBytes[(i * 2) + 1]) - (48 + (i % 8))) / 2)));
                }
            }
            catch (Exception ex)
            {
                ErrorFile.ErrorCollection(ex);
            }

            return OutputBytes;
        }

        #endregion


        public async Task StartTCPClient()
        {
            // Connects to TCP_IPaddress:TCP_Port and starts the 5-second poll only if the link is
            // up afterwards. A failed connect is logged and the client is told to disconnect.
            try
            {
                if (client == null)
                {
                    client = new SimpleTcpClient();
                    client.DataReceived += Client_DataReceived;
                    client.ConnectionInterrupted += Client_ConnectionInterrupted;
                }
                await client.Connect(TCP_IPaddress, TCP_Port);

                if (ValidateTcpConnection())
                {
                    dispatcherTimer.Start();
                }
            }
            catch (Exception ex)
            {

                await ErrorFile.ErrorCollection(ex);
                client.Disconnect();
            }
            
        }

        private void Client_ConnectionInterrupted(object sender, EventArgs e)
        {
            // Only an authenticated session reports the drop to the view; before login, an
            // interruption raises nothing.
            if (this.IsUserAuthenticated)
            {
                //Trigger the connection flag so the View knows something changed
                this.OnSocketConnectionStatus(false);
            }


        }

        private async void Client_DataReceived(object sender, Message e)
        {
            // Parses the new read, then keeps feeding TempBuffer back in while ProcessStreamData
            // reports leftover bytes, so one read holding three frames raises OnDataRecived three
            // times. The loop ends once a pass completes a frame with nothing after it, or stores
            // a partial frame, since both paths clear IsLeftOverBytesYet.
            try
            {
                await ProcessStreamData(e.Data);

                while (this.IsLeftOverBytesYet == true)
                {
                    if (this.TempBuffer != null)
                    {
                        //We have a packet in the Tempbuffer
                        await ProcessStreamData(this.TempBuffer);
                    }
                    else
                    {
                        this.IsLeftOverBytesYet = false;
                    }
                }

            }
            catch (Exception ex)
            {
                await ErrorFile.ErrorCollection(ex);
            }
            
        }

        private async Task ProcessStreamData(byte[] DataStream)
        {
            // Rebuilds framed packets from a TCP stream, where one read can split a frame or join
            // several. A fragmented read is joined onto TempBuffer and parsed again once it
            // reaches CompletePacketLength. Otherwise the 0x02 header gives the body length; a
            // whole body is decoded, acknowledged and raised, and any bytes after it go to
            // TempBuffer for Client_DataReceived to feed back in.
            try
            {
                int i = 0;
                int max = DataStream.Length;
                int messageLength = 0;
                // Room for up to 16 length digits; it is trimmed below to the number actually
                // read.
                byte[] TempMesgByte = new byte[16];

                if (this.IsPacketFragmented == true)
                {
                    int tempLength = TempBuffer.Length;
                    int actualLenth = DataStream.Length;
                    // Holds the stored bytes followed by this read, so the joined data begins at
                    // the original frame header; i ends at their combined length.
                    byte[] FullData = CreateSpecialByteArray(tempLength + actualLenth);

                    //Assemble a complete packet
                    i = 0;
                    for (int j = 0; j < tempLength; j++)
                    {
                        FullData[j] = TempBuffer[j];
                        i++;
                    }

                    for (int j = 0; j< actualLenth; j++)
                    {
                        FullData[j + tempLength] = DataStream[j];
                        i++;
                    }

                    // Example: a 61-byte frame (4 header bytes plus a 57-byte body) that first
                    // arrived as 40 bytes set CompletePacketLength to 61. A next read of 30 bytes
                    // gives 70, which is at least 61, so all 70 bytes are parsed from the header
                    // and the 9 after the frame become leftovers.
                    if ((tempLength + actualLenth) >= this.CompletePacketLength)
                    {
                        //WE HAVE IT, the stored bytes start with the packet's header
                        this.IsPacketFragmented = false;
                        await ProcessStreamData(FullData);
                        return;
                    }
                    else if (this.CompletePacketLength - i> 0)
                    {
                        //Packet Still Fragmented, store this one for next mode time
                        this.TempBuffer = null;
                        // Still short, so the joined bytes are kept for the next read and
                        // IsPacketFragmented stays set.
                        this.TempBuffer = CreateSpecialByteArray(FullData.Length);
                        this.TempBuffer = FullData;
                        return;
                    }
                }
                else
                {
                    // Only a read that starts with the 0x02 marker has its header parsed here.
                    if (DataStream[0] == 0x02 && this.IsPacketFragmented == false)
                    {
                        this.TempBuffer = null;
                        byte tempValue = 255;
                        while (tempValue != 0)
                        {
                            // When i + 1 equals max, the next digit or the zero would lie past
                            // this read, so the header itself is split across reads.
                            if (i + 1 == max)
                            {
                                //The read ends inside the header, keep it until more bytes arrive
                                this.IsPacketFragmented = true;
                                this.IsLeftOverBytesYet = false;
                                // The real length is not known yet, so one byte more than held is
                                // enough to trigger a new parse of the joined data; that parse
                                // finds the full header and sets the true length.
                                this.CompletePacketLength = max + 1;
                                this.TempBuffer = DataStream;
                                return;
                            }
                            tempValue = DataStream[i + 1];
                            if (tempValue != 0)
                            {
                                TempMesgByte[i] = tempValue;
                            }
                            i++;
                        }
                        // Same trimming as the UDP path: i counted the digits plus the terminating
                        // zero.
                        Array.Resize(ref TempMesgByte, i - 1);

                        messageLength = Convert.ToInt32(Encoding.Default.GetString(TempMesgByte));

                    }

                    // Copies at most messageLength body bytes and stops at the end of this read; i
                    // counts how many were available.
                    byte[] TempHolderBytes = CreateSpecialByteArray(messageLength);
                    i = 0;
                    for (int j = 0; j < TempHolderBytes.Length && j + TempMesgByte.Length + 2 < max; j++)
                    {
                        TempHolderBytes[j] = DataStream[j + TempMesgByte.Length + 2];
                        i++;
                    }

                    // A whole body is present only when every one of its bytes was copied. In the
                    // 61-byte example, a 40-byte first read copies 36 body bytes and goes to the
                    // fragmented branch below.
                    if (i == messageLength)
                    {
                        //WE HAVE IT 
                        this.IsPacketFragmented = false;
                        string TempKeyString = Encoding.Default.GetString(TempHolderBytes);
                        string RawMsgToAppend = Encoding.Default.GetString(ObfuscateJsonString(TempKeyString, true));

                        // Each frame is acknowledged according to its packet type before it is
                        // raised to subscribers.
                        AckPacket(RawMsgToAppend);
                        OnDataRecived(RawMsgToAppend);

                        // The frame size is body plus digits plus 2; any bytes past that belong to
                        // the next frame.
                        if (DataStream.Length > (messageLength + TempMesgByte.Length + 2))
                        {
                            //We already have the packet, but we have part of a new packet as well
                            //So we add that into the temp buffer.
                            this.IsLeftOverBytesYet = true;

                            byte[] TempReminBuffer = CreateSpecialByteArray(DataStream.Length - (messageLength + TempMesgByte.Length + 2));
                            i = (messageLength + TempMesgByte.Length + 2);
                            for (int j = 0; j < TempReminBuffer.Length; j++)
                            {
                                TempReminBuffer[j] = DataStream[i];
                                i++;
                            }

                            this.TempBuffer = null;
                            this.TempBuffer = CreateSpecialByteArray(TempReminBuffer.Length);
                            this.TempBuffer = TempReminBuffer;

                            // After the copy, i equals the read's length, so this always returns,
                            // and the caller's loop processes TempBuffer next.
                            if (i == DataStream.Length)
                            {
                                return;
                            }
                        }
                        else
                        {
                            //We can still have some packets left in the templeftover array

                            this.IsLeftOverBytesYet = false;
                            return;
                        }

                    }
                    else
                    {
                        //Still waiting for more packets, keep this read with its header until the rest arrives
                        this.IsPacketFragmented = true;
                        this.IsLeftOverBytesYet = false;
                        // Records the full frame size so the fragmented branch knows when enough
                        // bytes have been joined; TempBuffer keeps the whole read, header
                        // included.
                        this.CompletePacketLength = messageLength + TempMesgByte.Length + 2;
                        this.TempBuffer = DataStream;
                    }
                }
            }
            catch (Exception ex)
            {
                await ErrorFile.ErrorCollection(ex);
            }
            
            
        }

        private async Task AckPacket(string JsonPacketString)
        {
            // Acknowledges received TCP packets of every type except 0 to 3 and 7. The PID is read
            // by deserializing the packet as its own type and is sent back in a CMD_ACK packet on
            // the same connection.
            try
            {
                int PacketType = 0;
                PacketType = GetPacketType(JsonPacketString);
                // GetPacketType returns 999 for text it cannot match. That value passes this test
                // and reaches default, so that ack carries the PID a new AcknowledgePacket starts
                // with.
                if (PacketType > 3 && PacketType != 7)
                {
                    byte[] Payload;
                    AcknowledgePacket ackPacket = new AcknowledgePacket();
                    ackPacket.P_TYPE = (short)PacketTypes.CMD_ACK;
                    switch (PacketType)
                    {
                        case (short)PacketTypes.CONFIGURATION:
                            ConfigPacket TempConfigPacket = new ConfigPacket();
                            TempConfigPacket = JsonConvert.DeserializeObject<ConfigPacket>(JsonPacketString);
                            ackPacket.PID = TempConfigPacket.PID;
                            TempConfigPacket = null;
                            break;
                        case (short)PacketTypes.STATUS:

                            StatusPacket TempStatusPacket = new StatusPacket();
                            TempStatusPacket = JsonConvert.DeserializeObject<StatusPacket>(JsonPacketString);
                            ackPacket.PID = TempStatusPacket.PID;
                            TempStatusPacket = null;
                            break;
                        case (short)PacketTypes.COMMAND:

                            CommandPacket TempCommandPacket = new CommandPacket();
                            TempCommandPacket = JsonConvert.DeserializeObject<CommandPacket>(JsonPacketString);
                            ackPacket.PID = TempCommandPacket.PID;
                            TempStatusPacket = null;
                            break;
                        case (short)PacketTypes.AUTH:

                            AuthPacket TempAuthPacket = new AuthPacket();
                            TempAuthPacket = JsonConvert.DeserializeObject<AuthPacket>(JsonPacketString);
                            ackPacket.PID = TempAuthPacket.PID;
                            TempAuthPacket = null;

                            break;
                        case (short)PacketTypes.KEY:

                            KeyPacket TempKeyPacket = new KeyPacket();
                            TempKeyPacket = JsonConvert.DeserializeObject<KeyPacket>(JsonPacketString);
                            ackPacket.PID = TempKeyPacket.PID;
                            TempKeyPacket = null;

                            break;
                        case (short)PacketTypes.MESSAGE:

                            MessagePacket TempMessagePacket = new MessagePacket();
                            TempMessagePacket = JsonConvert.DeserializeObject<MessagePacket>(JsonPacketString);
                            ackPacket.PID = TempMessagePacket.PID;
                            TempKeyPacket = null;

                            break;

                        default:
                            break;
                    }



                    string JsonOutString = Newtonsoft.Json.JsonConvert.SerializeObject(ackPacket);
                    Payload = ObfuscateJsonString(JsonOutString, false);

                    // Skipped without error when the link is down, and the acknowledgement is not
                    // retried later.
                    if (ValidateTcpConnection())
                    {
                        client.Write(Payload);
                    }

                    ackPacket = null;
                }
            }
            catch (Exception ex)
            {
                await ErrorFile.ErrorCollection(ex);
            }

        }
        /// <summary>
        /// Get Packet type from the incoming serialized data
        /// </summary>
        /// <param name="JsonPacketString"></param>
        /// <returns></returns>
        private int GetPacketType(string JsonPacketString)
        {
            // Matches the exact text "P_TYPE":N followed by a comma, so the property must not be
            // the last one in the object and there must be no space after the colon; the comma
            // also keeps 1 from matching 10. Example: {"PID":5,"P_TYPE":4,...} gives 4, and
            // anything unmatched gives 999.
            int typenum = -1;

            if (JsonPacketString.Contains("\"P_TYPE\":0,"))
            {
                typenum = 0;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":1,"))
            {
                typenum = 1;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":2,"))
            {
                typenum = 2;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":3,"))
            {
                typenum = 3;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":4,"))
            {
                typenum = 4;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":5,"))
            {
                typenum = 5;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":6,"))
            {
                typenum = 6;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":7,"))
            {
                typenum = 7;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":8,"))
            {
                typenum = 8;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":9,"))
            {
                typenum = 9;
            }
            else if (JsonPacketString.Contains("\"P_TYPE\":10,"))
            {
                typenum = 10;
            }
            else
            {
                typenum = 999;
            }

            return typenum;
        }

        public void CloseTCPConnection()
        {
            //We proactively disconnecting, so we do not want an event to fire up
            client.Disconnect();
            // Clearing the flag keeps later interruption events from reaching
            // OnSocketConnectionStatus until it is set true again.
            this.IsUserAuthenticated = false;
        }

        /// <summary>
        /// First step of the command authentication, send User ID and Password
        /// </summary>
        /// <param name="UserName"></param>
        /// <param name="Password"></param>
        /// <returns></returns>
        public async Task TryLogin(string UserName, string Password)
        {
            try
            {
                byte[] Payload;
                byte[] TempByteArray = Decode(this.EncryptionKey); //Process encryption key

                //Apply first layer of encryption key to Password
                string EncryptedPassword = this.EncryptPwd(Password, TempByteArray);

                //Wrap the command data
                CommandDataSettings commandDataSettings = new CommandDataSettings();
                CommandData commandData = new CommandData();
                CommandPacket commandPacket = new CommandPacket();

                // Example: with a 32-byte EncryptionKey, Decode yields 16 key bytes, and a
                // 6-character password is sent as a 12-character PW string. The user name goes out
                // as given.
                commandDataSettings.UN = UserName;
                commandDataSettings.PW = EncryptedPassword;

                commandData.CMD = (ushort)CommandsCodes.CMD_LOGIN;
                commandData.CMD_DATA = commandDataSettings;

                _PackIDValue = _PackIDValue + 1;
                commandPacket.PID = _PackIDValue;
                commandPacket.P_TYPE = (short)PacketTypes.COMMAND;
                commandPacket.P_DATA = commandData;

                string JsonOutString = Newtonsoft.Json.JsonConvert.SerializeObject(commandPacket);
                Payload = ObfuscateJsonString(JsonOutString, false);

                // A packet built while the link is down is dropped without error, but _PackIDValue
                // has already advanced; the other command methods behave the same way.
                if (ValidateTcpConnection())
                {
                    client.Write(Payload);
                }

                commandData = null;
                commandDataSettings = null;
            }
            catch (Exception ex)
            {
                await ErrorFile.ErrorCollection(ex);
            }

        }

        /// <summary>
        /// Logout the user and clear authentication
        /// </summary>
        /// <returns></returns>
        public async Task DeviceLogout()
        {
            try
            {
                byte[] Payload;

                CommandData commandData = new CommandData();
                CommandPacket commandPacket = new CommandPacket();

                // Logout sends no CMD_DATA, and IsUserAuthenticated is not changed here.
                commandData.CMD = (ushort)CommandsCodes.CMD_LOGOUT;

                _PackIDValue = _PackIDValue + 1;
                commandPacket.PID = _PackIDValue;
                commandPacket.P_TYPE = (short)PacketTypes.COMMAND;
                commandPacket.P_DATA = commandData;

                string JsonOutString = Newtonsoft.Json.JsonConvert.SerializeObject(commandPacket);
                Payload = ObfuscateJsonString(JsonOutString, false);

                if (ValidateTcpConnection())
                {
                    client.Write(Payload);
                }

                commandData = null;
            }
            catch (Exception ex)
            {
                await ErrorFile.ErrorCollection(ex);
            }

        }

        /// <summary>
        /// Command to reboot the device.
        /// </summary>
        /// <returns></returns>
        public async Task DeviceReset()
        {
            try
            {
                byte[] TempByteArray = Decode(this.EncryptionKey);

                byte[] Payload;
                CommandDataSettings commandDataSettings = new CommandDataSettings();
                CommandData commandData = new CommandData();
                CommandPacket commandPacket = new CommandPacket();

                // Reboot is the only setting filled in. Other CommandDataSettings fields are
                // serialized at their defaults, because this SerializeObject call uses no
                // null-handling options.
                commandDataSettings.Reboot = true;

                commandData.CMD = (ushort)CommandsCodes.CMD_REBOOT;
                commandData.CMD_DATA = commandDataSettings;

                _PackIDValue = _PackIDValue + 1;
                commandPacket.PID = _PackIDValue;
                commandPacket.P_TYPE = (short)PacketTypes.COMMAND;
                commandPacket.P_DATA = commandData;

                string JsonOutString = Newtonsoft.Json.JsonConvert.SerializeObject(commandPacket);
                Payload = ObfuscateJsonString(JsonOutString, false);

                if (ValidateTcpConnection())
                {
                    client.Write(Payload);
                }

                commandData = null;
                commandDataSettings = null;

            }
            catch (Exception ex)
            {
                await ErrorFile.ErrorCollection(ex);

            }

        }

        /// <summary>
        /// Command to enable and or disable a device.
        /// </summary>
        /// <returns></returns>
        public async Task DeviceEnableDisable()
        {
            try
            {
                byte[] TempByteArray = Decode(this.EncryptionKey);

                byte[] Payload;
                // Enable is always set to true; the method has no parameter that asks for disable.
                CommandDataSettings commandDataSettings = new CommandDataSettings();
                CommandData commandData = new CommandData();
                CommandPacket commandPacket = new CommandPacket();

                //Set the enable value
                commandDataSettings.Enable = true;

                commandData.CMD = (ushort)CommandsCodes.CMD_ENABLE_DISABLE;
                commandData.CMD_DATA = commandDataSettings;

                _PackIDValue = _PackIDValue + 1;
                commandPacket.PID = _PackIDValue;
                commandPacket.P_TYPE = (short)PacketTypes.COMMAND;
                commandPacket.P_DATA = commandData;

                string JsonOutString = Newtonsoft.Json.JsonConvert.SerializeObject(commandPacket);
                Payload = ObfuscateJsonString(JsonOutString, false);

                if (ValidateTcpConnection())
                {
                    client.Write(Payload);
                }

                commandData = null;
                commandDataSettings = null;
            }
            catch (Exception ex)
            {
                await ErrorFile.ErrorCollection(ex);
            }

        }


        public async Task SetUsernamePassword(string UserName, string Password)
        {

            // Handles the password the same way as TryLogin, under CMD_SET_USERPASS: XOR with the
            // decoded key, then Encode. The user name does not go through EncryptPwd.
            try
            {
                byte[] Payload;
                byte[] TempByteArray = Decode(this.EncryptionKey); //Process encryption key

                //Apply first layer of encryption key to Password
                string EncryptedPassword = this.EncryptPwd(Password, TempByteArray);

                //Wrap the command data
                CommandDataSettings commandDataSettings = new CommandDataSettings();
                CommandData commandData = new CommandData();
                CommandPacket commandPacket = new CommandPacket();

                commandDataSettings.UN = UserName;
                commandDataSettings.PW = EncryptedPassword;

                commandData.CMD = (ushort)CommandsCodes.CMD_SET_USERPASS;
                commandData.CMD_DATA = commandDataSettings;

                _PackIDValue = _PackIDValue + 1;
                commandPacket.PID = _PackIDValue;
                commandPacket.P_TYPE = (short)PacketTypes.COMMAND;
                commandPacket.P_DATA = commandData;

                string JsonOutString = Newtonsoft.Json.JsonConvert.SerializeObject(commandPacket);
                Payload = ObfuscateJsonString(JsonOutString, false);

                if (ValidateTcpConnection())
                {
                    client.Write(Payload);
                }

                commandData = null;
                commandDataSettings = null;

            }
            catch (Exception ex)
            {

                await ErrorFile.ErrorCollection(ex);
            }
        }
        /// <summary>
        /// Command to initiate the update file transfer sequence.
        /// </summary>
        /// <returns></returns>
        public async Task InitUpdateSequence(int RandomPortOpened, int CmdNum)
        {
            // Tells the device the address and port of the listener, plus the size and byte-sum
            // checksum of the file to expect; CmdNum selects the command code.
            try
            {
                byte[] TempByteArray = Decode(this.EncryptionKey);
                byte[] Payload;
                CommandDataSettings commandDataSettings = new CommandDataSettings();
                CommandData commandData = new CommandData();
                CommandPacket commandPacket = new CommandPacket();

                // The whole file is read into memory only to compute these two values;
                // HandleClientRequest opens it again to stream it.
                byte[] fileBytes = File.ReadAllBytes(this.UpdateFilePath);

                int fileSize = fileBytes.Length;
                long fileCheckSum = 0;
                // The checksum is the plain sum of unsigned byte values: 0x01, 0xFF, 0x10 gives 1
                // + 255 + 16 = 272. A long cannot overflow for any file that fits in a byte array.
                foreach (byte b in fileBytes)
                {
                    fileCheckSum += b;
                }

                commandDataSettings.IPaddress = this.LocalNetworkIPAddress;
                commandDataSettings.Port = RandomPortOpened;
                commandDataSettings.Size = fileSize;
                commandDataSettings.CSUM = fileCheckSum;


                commandData.CMD = CmdNum;
                commandData.CMD_DATA = commandDataSettings;

                _PackIDValue = _PackIDValue + 1;
                commandPacket.PID = _PackIDValue;
                commandPacket.P_TYPE = (short)PacketTypes.COMMAND;
                commandPacket.P_DATA = commandData;

                string JsonOutString = Newtonsoft.Json.JsonConvert.SerializeObject(commandPacket);
                Payload = ObfuscateJsonString(JsonOutString, false);

                if (ValidateTcpConnection())
                {
                    client.Write(Payload);
                }

                commandPacket = null;
                commandData = null;
                commandDataSettings = null;
            }
            catch (Exception ex)
            {
                // A missing or unreadable file is only logged here, so StartUpdateFileServer still
                // starts the timeout and waits for a connection.
                await ErrorFile.ErrorCollection(ex);

            }

        }

        public async Task SetLocalTime()
        {
            try
            {
                byte[] TempByteArray = Decode(this.EncryptionKey);

                byte[] Payload;
                CommandDataSettings commandDataSettings = new CommandDataSettings();
                CommandData commandData = new CommandData();
                CommandPacket commandPacket = new CommandPacket();

                //Create unix timestamp to send to the device
                TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
                // Whole seconds since the Unix epoch, truncated by the cast: 90.7 seconds after it
                // would be sent as 90.
                int tstamp = (int)t.TotalSeconds;


                commandDataSettings.Time = tstamp;

                commandData.CMD = (ushort)CommandsCodes.CMD_SET_TIME;
                commandData.CMD_DATA = commandDataSettings;

                _PackIDValue = _PackIDValue + 1;
                commandPacket.PID = _PackIDValue;
                commandPacket.P_TYPE = (short)PacketTypes.COMMAND;
                commandPacket.P_DATA = commandData;

                string JsonOutString = Newtonsoft.Json.JsonConvert.SerializeObject(commandPacket);
                Payload = ObfuscateJsonString(JsonOutString, false);

                if (ValidateTcpConnection())
                {
                    client.Write(Payload);
                }

                commandData = null;
                commandDataSettings = null;
            }
            catch (Exception ex)
            {
                await ErrorFile.ErrorCollection(ex);

            }

        }
        public async Task SetLocalTimeZone(string LocalRegion, string LocalTimeZone)
        {
            try
            {
                byte[] TempByteArray = Decode(this.EncryptionKey);

                byte[] Payload;
                CommandDataSettings commandDataSettings = new CommandDataSettings();
                CommandData commandData = new CommandData();
                CommandPacket commandPacket = new CommandPacket();

                // Region and zone strings are passed through unchanged, in whatever form the
                // caller supplies.
                commandDataSettings.Region = LocalRegion;
                commandDataSettings.Zone = LocalTimeZone;

                commandData.CMD = (ushort)CommandsCodes.CMD_SET_TIMEZONE;
                commandData.CMD_DATA = commandDataSettings;

                _PackIDValue = _PackIDValue + 1;
                commandPacket.PID = _PackIDValue;
                commandPacket.P_TYPE = (short)PacketTypes.COMMAND;
                commandPacket.P_DATA = commandData;

                string JsonOutString = Newtonsoft.Json.JsonConvert.SerializeObject(commandPacket);
                Payload = ObfuscateJsonString(JsonOutString, false);

                if (ValidateTcpConnection())
                {
                    client.Write(Payload);
                }

                commandData = null;
                commandDataSettings = null;
            }
            catch (Exception ex)
            {
                await ErrorFile.ErrorCollection(ex);
            }

        }

        public async Task UpdateConfig(ConfigData configData)
        {
            try
            {
                // Unlike commands, the ConfigData goes out as its own CONFIGURATION packet.
                ConfigPacket configPacket = new ConfigPacket();

                _PackIDValue = _PackIDValue + 1;
                configPacket.PID = _PackIDValue;
                configPacket.P_TYPE = (short)PacketTypes.CONFIGURATION;
                configPacket.P_DATA = configData;

                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.ContractResolver = new JsonPropertiesResolver();
                // With NullValueHandling.Ignore, any null property is left out of the JSON instead
                // of being sent as null.
                settings.NullValueHandling = NullValueHandling.Ignore;

                string JsonOutString = JsonConvert.SerializeObject(configPacket, Formatting.None, settings);
                byte[] Payload = ObfuscateJsonString(JsonOutString, false);

                if (ValidateTcpConnection())
                {
                    client.Write(Payload);
                }

                Payload = null;

            }
            catch (Exception ex)
            {
                await ErrorFile.ErrorCollection(ex);
            }

        }

        /// <summary>
        /// Sends one command packet, built the way DeviceReset builds its own.
        /// </summary>
        private async Task SendCommand(int CmdNum, CommandDataSettings commandDataSettings)
        {
            try
            {
                CommandPacket commandPacket = new CommandPacket();
                commandPacket.P_DATA = new CommandData();
                commandPacket.P_DATA.CMD = CmdNum;
                commandPacket.P_DATA.CMD_DATA = commandDataSettings;

                _PackIDValue = _PackIDValue + 1;
                commandPacket.PID = _PackIDValue;
                commandPacket.P_TYPE = (short)PacketTypes.COMMAND;

                byte[] Payload = ObfuscateJsonString(JsonConvert.SerializeObject(commandPacket), false);

                if (ValidateTcpConnection())
                {
                    client.Write(Payload);
                    // The debug line is raised only when the write was attempted, so a dropped
                    // link produces neither the packet nor the message.
                    OnCustomDebugger?.Invoke("COMMAND [" + CmdNum.ToString() + "] sent.", 2);
                }
            }
            catch (Exception ex)
            {
                await ErrorFile.ErrorCollection(ex);
            }
        }

        public async Task ClearUserPins()
        {
            await SendCommand((ushort)CommandsCodes.CMD_CLEAR_USERPINS, new CommandDataSettings());
        }

        public async Task Sp2LocateCmd()
        {
            await SendCommand((ushort)CommandsCodes.CMD_SP2_LOCATE, new CommandDataSettings());
        }

        /// <summary>
        /// Asks an SP2 device for the official update file name of this firmware version; the
        /// device answers with a command packet that carries it in Filename.
        /// </summary>
        public async Task Sp2FirmwareUpdateRequest(string firmwareVersion)
        {
            await SendCommand((ushort)CommandsCodes.CMD_FIRMWARE_UPDATE_REQUEST, new CommandDataSettings { Filename = firmwareVersion });
        }

        /// <summary>
        /// CMD is the calibration command itself (plain, [A] or [B]).
        /// </summary>
        public async Task SpeakerCalibration(int CMD)
        {
            await SendCommand(CMD, new CommandDataSettings());
        }

        public async Task FactoryReset()
        {
            await SendCommand((ushort)CommandsCodes.CMD_FACTORYRESET, new CommandDataSettings());
        }

        /// <summary>
        /// The device answers a download command with a command packet carrying the size and
        /// checksum of the file it will send, both 0 when it has none.
        /// </summary>
        public async Task InitSnapshotDownloadSequence()
        {
            await SendCommand((ushort)CommandsCodes.CMD_SNAPSHOT_DOWNLOAD, new CommandDataSettings());
        }

        public async Task InitDiagnosticLogsDownloadSequence()
        {
            await SendCommand((ushort)CommandsCodes.CMD_DUMP_LOGS, new CommandDataSettings());
        }

        public async Task InitCreateCsrSequence(string CompanyName, string CompanyDivision, string Country, string State, string Locality, string DomainName1, string DomainName2, string DomainName3, string DomainName4, string CertIPaddress)
        {
            // Every certificate field is copied as given; unused domain or address slots are sent
            // with whatever the caller passed, null included.
            CommandDataSettings commandDataSettings = new CommandDataSettings();
            commandDataSettings.CompanyName = CompanyName;
            commandDataSettings.CompanyDivision = CompanyDivision;
            commandDataSettings.Country = Country;
            commandDataSettings.State = State;
            commandDataSettings.Locality = Locality;
            commandDataSettings.DomainName1 = DomainName1;
            commandDataSettings.DomainName2 = DomainName2;
            commandDataSettings.DomainName3 = DomainName3;
            commandDataSettings.DomainName4 = DomainName4;
            commandDataSettings.CertIPaddress = CertIPaddress;

            await SendCommand((ushort)CommandsCodes.CMD_CREATE_CSR, commandDataSettings);
        }

        /// <summary>
        /// Asks whether a CSR file is on the device; the answer comes back in CheckFileExists.
        /// </summary>
        public async Task InitCheckForCsrFile()
        {
            // Differs from InitCreateCsrSequence only in sending CheckFileExists = true instead of
            // the certificate fields.
            await SendCommand((ushort)CommandsCodes.CMD_CREATE_CSR, new CommandDataSettings { CheckFileExists = true });
        }

        public bool ValidateTcpConnection()
        {
            // True only when client and its TcpClient exist and TcpClient.Connected is true.
            // Connected reflects the socket's state as of its last operation, so a peer that
            // vanished without closing still reads as connected until a read or write fails.
            bool IsTcpConnected = true;
            try
            {
                if(client != null)
                {
                    if (client.TcpClient != null)
                    {
                        if (client.TcpClient.Connected == false)
                        {
                            IsTcpConnected = false;
                        }

                    }
                    else
                    {
                        IsTcpConnected = false;
                    }
                }
                else
                {
                    IsTcpConnected = false;
                }
            }
            catch (Exception ex)
            {
                ErrorFile.ErrorCollection(ex);
            }

            return IsTcpConnected;

        }

        #region RSYNC

        public delegate void UpdateProgress(long position, long total, double avgwritespeed);
        /// <summary>
        /// During a transfer, position and total are byte counts and the third value is average
        /// microseconds per write. The fixed pairs -111, -1, 0 and -999 are raised for timeout,
        /// abort, completion, and listener or transfer errors.
        /// </summary>
        public event UpdateProgress OnUpdateProgress;

        private async Task CreateNewListener()
        {
            // Parsing happens before the loop, so a null or malformed LocalNetworkIPAddress throws
            // straight to the caller without the -999 progress event.
            IPAddress localAddress = IPAddress.Parse(this.LocalNetworkIPAddress);

            while (true)
            {
                // Random.Next excludes its upper bound, so ports fall in 49152 to 65534. The loop
                // keeps drawing until a listener starts, with no limit on attempts.
                this.serverSocketPort = r.Next(49152, 65535);
                try
                {
                    serverSocket = null;
                    serverSocket = new TcpListener(localAddress, serverSocketPort);
                    serverSocket.Start();
                    break;
                }
                catch (Exception ex)
                {
                    serverSocket = null;
                    //Only a port that is taken or reserved is worth another try, any other error ends the transfer
                    if (!(ex is SocketException socketError && (socketError.SocketErrorCode == SocketError.AddressAlreadyInUse || socketError.SocketErrorCode == SocketError.AccessDenied)))
                    {
                        this.OnUpdateProgress?.Invoke(-999, -999, 0);
                        throw;
                    }
                    // Each refused port is logged before the next one is drawn.
                    await this.ErrorFile.ErrorCollection(ex);
                }
            }
        }

        public async Task StartUpdateFileServer(string FilePath, int CmdNum, bool IsDownload = false)
        {
            try
            {
                // Runs one transfer end to end. It opens a listener, sends the command carrying
                // the listener's port, waits for the device to connect with the 10-second timeout
                // running, then streams the file. The listener is opened first because the port it
                // gets is what the command sends.
                this.UpdateFilePath = FilePath;
                // Cleared here so an abort left from an earlier transfer does not stop this one
                // after its first read.
                this.UserAbortFileTransfer = false;

                //Function that sets up the listener with available port

                await CreateNewListener();

                OnCustomDebugger?.Invoke("File transfer port " + this.serverSocketPort + (currentNIC != null ? " on " + currentNIC.Name : "") + " opened.", 2);

                //send update command to device, or for a download tell it where to send the file
                if (IsDownload)
                {
                    // A download sends only the address and port. The total used for progress
                    // comes from DownloadFileSize, which must already hold the size the device
                    // reported.
                    await SendCommand(CmdNum, new CommandDataSettings { IPaddress = this.LocalNetworkIPAddress, Port = this.serverSocketPort });
                }
                else
                {
                    await InitUpdateSequence(this.serverSocketPort, CmdNum);
                }

                //Set a timeout, (for update to quickly return -111/-111
                FileTransferTimeout.IsEnabled = true;
                // Started after the command has been written, so the 10 seconds count from the
                // request.
                FileTransferTimeout.Start();


                //Sit and listen for connection
                clientSocket = await serverSocket.AcceptTcpClientAsync();


                if (clientSocket != null)
                {
                    //Stop the file transfer timeout
                    FileTransferTimeout.Stop();
                    FileTransferTimeout.IsEnabled = false;

                    //Handle sending the client the file, or receiving it
                    await HandleClientRequest(IsDownload);

                }




            }
            catch (Exception ex)
            {
                // Listener errors rethrown by CreateNewListener end here after its -999 event; in
                // that case no command is sent and the timeout never starts.
                await ErrorFile.ErrorCollection(ex);
            }
        }

        public async Task StartSnapShotDownload(string path, string deviceName)
        {
            // The download is saved in path as <deviceName>_Snapshots.zip. HandleClientRequest
            // opens it with FileMode.Create, which replaces any file of that name.
            await StartUpdateFileServer(Path.Combine(path, deviceName + "_Snapshots.zip"), (ushort)CommandsCodes.CMD_SNAPSHOT_DOWNLOAD, true);
        }

        public async Task StartDiagnosticLogsDownload(string path, string deviceName)
        {
            await StartUpdateFileServer(Path.Combine(path, deviceName + "_DiagnosticLogs.zip"), (ushort)CommandsCodes.CMD_DUMP_LOGS, true);
        }

        public async Task StartCsrFileDownload(string path, string deviceName)
        {
            await StartUpdateFileServer(Path.Combine(path, deviceName + ".csr"), (ushort)CommandsCodes.CMD_CREATE_CSR, true);
        }

        private async Task HandleClientRequest(bool IsDownload = false)
        {
            try
            {
                // Copies between the accepted socket and the file in BUFFER_SIZE chunks, in the
                // direction IsDownload sets. It raises OnUpdateProgress after every write, then a
                // final event: 0/0 when the source runs dry, -1/-1 after an abort, -999/-999 on an
                // exception.
                int ChunkCounter = 0;
                Stopwatch writeTimer = new Stopwatch();
                using (NetworkStream networkStream = clientSocket.GetStream())
                {
                    // For a download, FileMode.Create creates or truncates the target; an upload
                    // opens the existing file read-only.
                    using (Stream fileStream = IsDownload ? new FileStream(this.UpdateFilePath, FileMode.Create, FileAccess.Write) : new FileStream(this.UpdateFilePath, FileMode.Open, FileAccess.Read))
                    {
                        //An upload reads the file and writes to the device, a download the other way
                        Stream sourceStream = IsDownload ? networkStream : fileStream;
                        Stream targetStream = IsDownload ? fileStream : networkStream;
                        // Upload progress uses the file's length as its total. Download progress
                        // uses DownloadFileSize, so a value of 0 there reports a total of 0.
                        long total = IsDownload ? this.DownloadFileSize : fileStream.Length;
                        byte[] buffer = new byte[BUFFER_SIZE];

                        int bytesRead;
                        // A download ends when the device closes its side and ReadAsync returns 0.
                        // The abort flag is tested after each read, so the chunk read at that
                        // moment is dropped, not written.
                        while ((bytesRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length)) != 0 && this.UserAbortFileTransfer == false)
                        {
                            // The stopwatch is never reset, so it accumulates the time spent in
                            // all writes so far.
                            writeTimer.Start();
                            if (UPDATE_METHOD == 1)
                            {
                                targetStream.Write(buffer, 0, bytesRead);
                            }
                            else
                            {
                                await targetStream.WriteAsync(buffer, 0, bytesRead);
                            }
                            writeTimer.Stop();
                            // Example: three writes totalling 6 ms report 6 * 1000 / 3 = 2000
                            // microseconds per write. The position is the file's, so it counts
                            // bytes read for an upload and bytes written for a download.
                            ChunkCounter++;
                            //Average microseconds per write
                            this.OnUpdateProgress(fileStream.Position, total, writeTimer.Elapsed.TotalMilliseconds * 1000 / ChunkCounter);
                            if (WRITE_DELAY > 0)
                            {
                                // WRITE_DELAY times 10,000 ticks per millisecond, divided by 1000,
                                // is WRITE_DELAY * 10 ticks, one microsecond each: 500 becomes
                                // 5,000 ticks, or 0.5 ms.
                                await Task.Delay(TimeSpan.FromTicks(WRITE_DELAY * TimeSpan.TicksPerMillisecond / 1000));
                            }
                        }

                        if (this.UserAbortFileTransfer == true)
                        {
                            this.OnUpdateProgress(-1, -1, 0);
                        }else
                        {
                            this.OnUpdateProgress(0, 0, 0);
                        }
                        
                        fileStream.Close();
                        fileStream.Dispose();
                    }

                    networkStream.Close();
                    networkStream.Dispose();
                }
                // Each transfer stops its listener and closes the accepted socket, so the next
                // transfer opens a fresh port through CreateNewListener.
                serverSocket.Stop();
                serverSocket = null;
                clientSocket.Close();
                clientSocket = null;

            }
            catch (Exception ex)
            {
                // Any failure while opening the file or copying reports -999/-999 to subscribers.
                this.OnUpdateProgress(-999, -999, 0);
                this.ErrorFile.ErrorCollection(ex);
            }
        }





        #endregion

    }
}
