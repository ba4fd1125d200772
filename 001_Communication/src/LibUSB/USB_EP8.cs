/*
 * Reads blocks from USB bulk IN endpoint 8 with blocking calls only: ReInit opens the reader with
 * its event reads switched off, and every receive call turns them off again. receiveSamples_64k
 * and receiveSamples_4k each read one block of up to 64 KiB or 4 KiB. Each stores the byte count
 * in rec8_index, turns the bytes into little-endian words in the caller's array and returns the
 * LibUsbDotNet error code.
 */
using System;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace LibUSB
{
    public class USB_EP8 : IDisposable
    {
        public event ReceivedEventHandler_EP8 Received;

        public string _message = "";

        private const int _defaultTimeout = 1000; // 1000 ms
        private const int DefReadBufferSize = 32 * 1024; // 32k
        private const int readBufferSize = 32 * 1024; // 32k

        private int _timeout = _defaultTimeout;

        private UsbEndpointReader ept8;
        byte[] rec8_data = new byte[64 * 1024]; // hier werden ggf immer die letzten gelesenen Daten gespeichert
        public String ECode = "";

        //################################################################
        //################################################################
        public int rec8_index = 0;
        //################################################################
        //################################################################

        public USB_EP8(ref UsbDevice mDevice)
        {
            ReInit(ref mDevice);
        }
        public void ReInit(ref UsbDevice mDevice)
        {
            if (mDevice != null)
            {
                UsbEndpointReader.DefReadBufferSize = DefReadBufferSize;
                ept8 = mDevice.OpenEndpointReader(ReadEndpointID.Ep08, readBufferSize, EndpointType.Bulk);   // read Endpoint 8
                ept8.ReadThreadPriority = System.Threading.ThreadPriority.Highest;
                ept8.DataReceivedEnabled = false;
            }
        }
        public void Dispose()
        {
            if ((ept8 != null) && (ept8.IsDisposed == false))
            {
                // Only event reads are turned off and the reference is dropped; afterwards Reset
                // returns false, Flush returns true, and the receive methods need ReInit with a
                // device first.
                ept8.DataReceivedEnabled = false;
            }
            ept8 = null;
        }
        //################################################################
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
            if (ept8 != null)
            {
                return ept8.Reset();
            }
            return false;
        }
        public bool Flush()
        {
            // Starts as None, so with no reader Flush reports success; otherwise it reports
            // whether ReadFlush returned None.
            ErrorCode errorCode = ErrorCode.None;
            if (ept8 != null)
            {
                errorCode = ept8.ReadFlush();
            }
            return (errorCode == ErrorCode.None);
        }
        //################################################################
        //################################################################
        private int XferData(ref byte[] arr, ref int len)
        {
            int xfr = 0;
            try
            {
                // The Read's error code is not kept here; only the transferred byte count is
                // returned.
                ept8.Read(arr, 0, len, _timeout, out xfr);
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

        public ErrorCode receiveSamples_64k(ref ushort[] received_data)
        {
            // The field gets a new 64 KiB buffer on every call, so a size set through
            // ReceiveBufferSize holds only until the next call here.
            rec8_data = new byte[64 * 1024];
            rec8_index = 0;
            ept8.DataReceivedEnabled = false;
            ErrorCode err = ept8.Read(rec8_data, _timeout, out rec8_index);
            // With 0 bytes the caller's array is left as it was; 4096 bytes, for example, resize
            // it to 2048 words.
            if (rec8_index > 0)
            {
                toUshort(ref received_data, ref rec8_data, rec8_index);
            }

            return err;
        }
        public ErrorCode receiveSamples_4k(ref ushort[] received_data)
        {
            // A local 4 KiB buffer hides the field, so this call leaves rec8_data and
            // ReceiveBufferSize unchanged.
            byte[] rec8_data = new byte[4 * 1024];
            rec8_index = 0;
            ept8.DataReceivedEnabled = false;
            ErrorCode err = ept8.Read(rec8_data, _timeout, out rec8_index);
            if (rec8_index > 0)
            {
                toUshort(ref received_data, ref rec8_data, rec8_index);
            }

            return err;
        }

        public int ReceiveBufferSize
        {
            // Reports the byte size of the buffer currently held in the field, which is 65536
            // until it is set or replaced.
            get { if (rec8_data != null) return rec8_data.Length; else return -1; }
            set { rec8_data = new byte[value]; rec8_data.Initialize(); }
        }

        //################################################
        //################################################
        //################################################
        private void toUshort(ref ushort[] words, ref byte[] bytes, int anzahl)
        {
            // An odd byte count leaves the last byte out, because the loop only takes whole pairs.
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
        //################################################################
        public void toByte(ref byte[] data, ref ushort[] datau)
        {
            data = new byte[(datau.Length) * 2];
            for (int i = 0; i < datau.Length; i++)
            {
                data[(i * 2)] = (byte)(datau[i] - (datau[i] / 256) * 256);
                // Low byte first: 0x1234 is written as 0x34 then 0x12, the order toUshort reads
                // back.
                data[1 + (i * 2)] = (byte)(datau[i] / 256);
            }
        }
    }

}
