using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using NfcReaderStandIn;

namespace UniversalDeviceApplication.ViewModels
{
    /// <summary>
    /// The NFC card tool's link to the card reader. A card holds one NDEF message in an NDEF
    /// TLV (0x03, length, message, 0xFE terminator) whose first record is a MIME record of type
    /// application/json carrying the access-control settings.
    /// </summary>
    public class NFC_Support
    {
        private const string JsonMimeType = "application/json";
        private const int BlockSize = 16;

        private NfcReader reader;

        public delegate void NfcCardStatusChange(bool IsProcessingCard, bool IsFinishedProcessing, string StatusMessage);
        public event NfcCardStatusChange OnNfcCardStatusChange;

        public bool IsReaderConnected { get; private set; }
        public bool IsCardConnected { get; private set; }

        /// <summary>
        /// The JSON text of the last card read, "" when it held none.
        /// </summary>
        public string JsonStringRead { get; private set; } = "";

        /// <summary>
        /// Set to stop reading the card on the reader; cleared when the next card is read.
        /// </summary>
        public bool CancelCracking { get; set; }

        public List<string> GetDevices()
        {
            return NfcReader.Attached.Select(r => r.Name).ToList();
        }

        public void ConnectReader(string ReaderName)
        {
            if (reader != null)
            {
                reader.CardChanged -= Reader_CardChanged;
            }
            reader = NfcReader.Attached.FirstOrDefault(r => r.Name == ReaderName);
            IsReaderConnected = reader != null;
            if (IsReaderConnected)
            {
                reader.CardChanged += Reader_CardChanged;
                Reader_CardChanged(reader, EventArgs.Empty);
            }
        }

        private async void Reader_CardChanged(object sender, EventArgs e)
        {
            IsCardConnected = reader.Card != null;
            if (!IsCardConnected)
            {
                OnNfcCardStatusChange?.Invoke(false, false, "No card on the reader.");
                return;
            }

            CancelCracking = false;
            OnNfcCardStatusChange?.Invoke(true, false, "Reading the card...");
            string json = await ReadCard();
            if (json == null)
            {
                OnNfcCardStatusChange?.Invoke(false, false, "Reading the card was canceled.");
            }
            else
            {
                JsonStringRead = json;
                OnNfcCardStatusChange?.Invoke(false, true, "The card was read.");
            }
        }

        /// <summary>
        /// Erases the card and leaves an empty NDEF message on it.
        /// </summary>
        public async Task FormatCard()
        {
            byte[] memory = new byte[reader.Card.Memory.Length];
            new byte[] { 0x03, 0x00, 0xFE }.CopyTo(memory, 0);
            reader.Write(0, memory);
            JsonStringRead = "";
            await Task.Yield();
        }

        public async Task WriteCard(string JsonText)
        {
            byte[] type = Encoding.ASCII.GetBytes(JsonMimeType);
            byte[] payload = Encoding.UTF8.GetBytes(JsonText);
            bool isShort = payload.Length < 256;

            // Message begin and end, short record when it fits, TNF 2 (MIME media type)
            List<byte> record = new List<byte> { (byte)(0x80 | 0x40 | (isShort ? 0x10 : 0x00) | 0x02), (byte)type.Length };
            record.AddRange(isShort ? new[] { (byte)payload.Length } : new[] { (byte)(payload.Length >> 24), (byte)(payload.Length >> 16), (byte)(payload.Length >> 8), (byte)payload.Length });
            record.AddRange(type);
            record.AddRange(payload);

            List<byte> tlv = new List<byte> { 0x03 };
            tlv.AddRange(record.Count < 0xFF ? new[] { (byte)record.Count } : new byte[] { 0xFF, (byte)(record.Count >> 8), (byte)record.Count });
            tlv.AddRange(record);
            tlv.Add(0xFE);

            reader.Write(0, tlv.ToArray());
            JsonStringRead = JsonText;
            await Task.Yield();
        }

        /// <summary>
        /// Reads the card block by block, as far as the NDEF TLV its first block announces; null
        /// when canceled.
        /// </summary>
        private async Task<string> ReadCard()
        {
            List<byte> data = new List<byte>();
            int capacity = reader.Card.Memory.Length;
            int size = BlockSize;
            for (int offset = 0; offset < Math.Min(size, capacity); offset += BlockSize)
            {
                if (CancelCracking)
                {
                    return null;
                }
                data.AddRange(reader.Read(offset, Math.Min(BlockSize, capacity - offset)));
                if (offset == 0 && data[0] == 0x03)
                {
                    // Type and length (three bytes when the first is 0xFF), the message, the terminator
                    size = data[1] == 0xFF ? 4 + ((data[2] << 8) | data[3]) + 1 : 2 + data[1] + 1;
                }
                await Task.Yield();
            }
            return JsonFromTlv(data.ToArray());
        }

        private static string JsonFromTlv(byte[] data)
        {
            if (data.Length < 2 || data[0] != 0x03)
            {
                return "";
            }
            int start = data[1] == 0xFF ? 4 : 2;
            int length = data[1] == 0xFF ? (data[2] << 8) | data[3] : data[1];
            if (length == 0)
            {
                return "";
            }

            byte header = data[start];
            bool isShort = (header & 0x10) != 0;
            bool hasId = (header & 0x08) != 0;
            int typeLength = data[start + 1];
            int at = start + 2;
            int payloadLength = isShort ? data[at] : (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            at += isShort ? 1 : 4;
            int idLength = hasId ? data[at++] : 0;
            string type = Encoding.ASCII.GetString(data, at, typeLength);
            at += typeLength + idLength;
            return (header & 0x07) == 0x02 && type == JsonMimeType ? Encoding.UTF8.GetString(data, at, payloadLength) : "";
        }
    }
}
