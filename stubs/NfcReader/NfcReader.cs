// Stand-in for an NFC card reader, a device that is not rebuilt. One reader is attached, holding a
// blank card in memory; the card's bytes are read and written as they are, with no keys or
// sectors. A test or a try places another card, or takes it off, through Card.
using System;
using System.Collections.Generic;

namespace NfcReaderStandIn
{
    public class NfcCard
    {
        public NfcCard(int capacity = 1024)
        {
            Memory = new byte[capacity];
        }

        public byte[] Memory { get; }
    }

    public class NfcReader
    {
        private NfcCard card = new NfcCard();

        public static List<NfcReader> Attached { get; } = new List<NfcReader> { new NfcReader("Stand-in NFC Reader") };

        public NfcReader(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Raised when a card is placed on the reader or taken off.
        /// </summary>
        public event EventHandler CardChanged;

        /// <summary>
        /// The card on the reader, null when there is none.
        /// </summary>
        public NfcCard Card
        {
            get { return card; }
            set { card = value; CardChanged?.Invoke(this, EventArgs.Empty); }
        }

        public byte[] Read(int offset, int count)
        {
            byte[] data = new byte[count];
            Array.Copy(CardOrThrow().Memory, offset, data, 0, count);
            return data;
        }

        public void Write(int offset, byte[] data)
        {
            Array.Copy(data, 0, CardOrThrow().Memory, offset, data.Length);
        }

        private NfcCard CardOrThrow()
        {
            if (card == null)
            {
                throw new InvalidOperationException("No card on " + Name);
            }
            return card;
        }
    }
}
