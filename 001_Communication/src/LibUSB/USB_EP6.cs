/*
 * Receives data from USB bulk IN endpoint 6 in two ways. In event mode the LibUsbDotNet reader
 * calls ept6_DataReceived for each chunk, which turns it into little-endian words in receivedData
 * and raises Received; a chunk that does not fill the 32 KiB read buffer marks the end of a packet
 * and sets rec8_done, counts it and timestamps it. In blocking mode receiveSamplesCyUSB turns
 * event reads off and reads a fixed number of 16-byte samples in one call, and receiveSamplesEvent
 * switches back. ReInit opens the shared reader and Dispose detaches it.
 */
using System;
using System.Linq;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace LibUSB
{
    public class USB_EP6
    {
        public event ReceivedEventHandler_EP6 Received;

        public bool debug_mode = false;

        private const int _defaultTimeout = 0x36EE80; // 3'600'000 ms = 1 hour
        public const int DefReadBufferSize = 32 * 1024; // 32k
        public const int readBufferSize = 32 * 1024; // 32k

        /// <summary>
        /// Seconds since the last packet end; before any packet has ended the reference time is
        /// DateTime.MinValue, so the result is far larger than any real gap.
        /// </summary>
        internal double TimeSinceLastUsbPacketEnd
        {
            get
            {
                DateTime time = DateTime.Now;
                TimeSpan ts = time - DateTimeUsbPacketEnd;
                return ts.TotalSeconds;
            }
        }
        private DateTime DateTimeUsbPacketEnd = DateTime.MinValue;
        private int _timeout = _defaultTimeout;

        public UsbEndpointReader ept6 = null;
        public String usbMsg = "";
        public String ECode = "";

        /// <summary>
        /// Starts at 16384 words, the size of one full 32 KiB chunk, so full chunks reuse this
        /// array and only chunks of other sizes allocate a new one.
        /// </summary>
        ushort[] _receivedDataEvent = new ushort[readBufferSize / 2];
        public int _receiveBufferSize_OBSOLET = 256 * 1024 * 64;
        /// <summary>
        /// UInt16 counter: in the default unchecked context it wraps to 0 after 65535 chunks.
        /// </summary>
        public UInt16 count_ept6_DataReceived = 0;
        public Int32 count_PacketEnd = 0;

        private bool _rec8_done = false;
        private int rec8_index = 0;

        public ErrorCode _usbErrCode = ErrorCode.Success;

        //################################################################
        //################################################################

        public USB_EP6(ref UsbDevice mDevice)
        {
            ReInit(ref mDevice);
        }
        public void ReInit(ref UsbDevice mDevice)
        {
            if (mDevice != null)
            {
                UsbEndpointReader.DefReadBufferSize = DefReadBufferSize;
                ept6 = mDevice.OpenEndpointReader(ReadEndpointID.Ep06, readBufferSize, EndpointType.Bulk);

                // Subscribing and enabling DataReceived makes the reader read continuously and
                // call ept6_DataReceived for each chunk; Dispose undoes both.
                ept6.DataReceived += new EventHandler<EndpointDataEventArgs>(ept6_DataReceived);
                ept6.DataReceivedEnabled = true;
                ept6.ReadThreadPriority = System.Threading.ThreadPriority.Highest;
            }
        }
        public void Dispose()
        {
            if (ept6 != null)
            {
                ept6.ReadThreadPriority = System.Threading.ThreadPriority.Normal;
                ept6.DataReceivedEnabled = false;   // Wichtig!! Event abmelden
                // Removing a newly created delegate works because delegates compare equal by
                // target and method.
                ept6.DataReceived -= new EventHandler<EndpointDataEventArgs>(ept6_DataReceived);
                ept6 = null;
            }
        }
        //################################################################
        public bool DataReceivedEnabled
        {
            get
            {
                return ept6.DataReceivedEnabled;
            }
            set
            {
                ept6.DataReceivedEnabled = value;
            }
        }
        public int TimeOut
        {
            get
            {
                return _timeout;
            }
            set
            {
                _timeout = value;
            }
        }
        public bool Reset()
        {
            if (ept6 != null)
            {
                return ept6.Reset();
            }
            return false;
        }
        public bool Flush()
        {
            if (ept6 != null)
            {
                return ept6.Flush();
            }
            return false;
        }
        //################################################################
        private int XferData(ref byte[] arr, ref int len)
        {
            int xfr = 0;
            try
            {
                ErrorCode ec = ept6.Read(arr, 0, len, _timeout, out xfr);
                ECode = ec.ToString();
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Exception:\n " + ex.Message + "\n" + ex.Source, "");
            }
            return xfr;
        }

        //-----------------------------

        private int receiveData(ref byte[] data, ref int len)
        {
            return XferData(ref data, ref len);
        }
        //######################################################################
        //######################################################################
        void ept6_DataReceived(object sender, EndpointDataEventArgs args)
        {
            count_ept6_DataReceived++;
            // Cleared on every chunk and set again only on a packet-end chunk, so rec8_done is
            // true only between the end of a packet and the next chunk; rec8_index sums the bytes
            // of the current packet and is back to 0 once it ends.
            rec8_done = false;
            rec8_index += args.Count;
            // The array is resized to match the chunk, so receivedData always holds exactly the
            // last chunk. An odd byte count leaves the last byte out.
            if (_receivedDataEvent.Length * 2 != args.Count)
            {
                _receivedDataEvent = new ushort[args.Count / 2];
            }

            int ib = 0;
            int iw = 0;
            while (ib + 1 < args.Count)
            {
                _receivedDataEvent[iw] = (ushort)(((0xff & args.Buffer[ib + 1]) << 8) | args.Buffer[ib]);
                ib = ib + 2;
                iw++;
            }

            // Any chunk of other than exactly 32768 bytes ends a packet, the zero test included.
            // If 70000 bytes arrive as 32768, 32768 and 4464, only the third chunk ends the
            // packet. A transfer that is an exact multiple of 32768 ends only when a shorter
            // chunk, such as an empty one, follows. The test relies on DefReadBufferSize matching
            // the readBufferSize used in ReInit.
            if ((args.Count == 0) || (args.Count != USB_EP6.DefReadBufferSize))
            {
                DateTimeUsbPacketEnd = DateTime.Now;
                rec8_done = true;
                rec8_index = 0;
                count_PacketEnd++;
                // Handlers run inside this callback and must copy receivedData before returning,
                // because the next chunk overwrites or replaces that array.
                OnReceived(EventArgs.Empty);
            }
            else
            {
                OnReceived(EventArgs.Empty);
            }
        }
        ////####################################################################
        ////####################################################################
        protected virtual void OnReceived(EventArgs e)
        {
            if (Received != null)
            {
                Received(this, e);
            }
        }
        public bool rec8_done
        {
            get { return _rec8_done; }
            set { _rec8_done = value; }
        }
        public int receiveSamplesCyUSB(ref ushort[] received_data, int samples, int timeout)
        {
            rec8_done = false;
            // Each sample is 16 bytes (8 words): samples = 100 gives a 1600-byte buffer, and a
            // full read yields 800 words and returns 100, while a short read of 1000 bytes yields
            // 500 words and returns 62.
            byte[] rec8_data = new byte[samples * 16];
            int transferLength;
            // Event reads are turned off before the blocking Read. The Read's status is kept in
            // _usbErrCode, and the timeout argument is used instead of TimeOut.
            ept6.DataReceivedEnabled = false;
            _usbErrCode = ept6.Read(rec8_data, timeout, out transferLength);
            ept6.Flush();
            toUshort(ref received_data, ref rec8_data, transferLength);

            return transferLength / 16;
        }
        public ushort[] receivedData
        {
            get
            {
                return _receivedDataEvent;
            }
        }
        public void receiveSamplesEvent()
        {
            rec8_done = false;
            rec8_index = 0;
            count_ept6_DataReceived = 0;
            count_PacketEnd = 0;
            // Counters and flags are reset before event reads are turned back on, so the next
            // acquisition counts from zero.
            ept6.DataReceivedEnabled = true;
            ept6.ReadThreadPriority = System.Threading.ThreadPriority.Highest;
        }

        public int ReceiveBufferSize
        {
            get { return _receiveBufferSize_OBSOLET; }
            set { _receiveBufferSize_OBSOLET = value; }
        }

        //################################################
        //################################################
        private void toUshort(ref ushort[] words, ref byte[] bytes, int anzahl)
        {
            // Reuses or resizes the caller's array to exactly anzahl/2 words. An odd anzahl leaves
            // the last byte out.
            Array.Resize(ref words, anzahl / 2);

            int ib = 0;
            int iw = 0;
            while (ib + 1 < anzahl)
            {
                words[iw] = (ushort)(((0xff & bytes[ib + 1]) << 8) | bytes[ib]);
                ib = ib + 2;
                iw++;
            }
        }
        private ushort[] toUshort(byte[] bytes, int anzahl)
        {
            ushort[] words = new ushort[anzahl / 2];
            words.Initialize();

            int ib = 0;
            int iw = 0;
            while (ib < anzahl)
            {
                words[iw] = (ushort)(((0xff & bytes[ib + 1]) << 8) | bytes[ib]);
                ib = ib + 2;
                iw++;
            }
            return words;
        }
        //################################################################
        public void toByte(ref byte[] data, ref ushort[] datau)
        {
            data = new byte[(datau.Length) * 2];
            for (int i = 0; i < datau.Length; i++)
            {
                data[(i * 2)] = (byte)(datau[i] - (datau[i] / 256) * 256);
                data[1 + (i * 2)] = (byte)(datau[i] / 256);
            }
        }
    }

}
