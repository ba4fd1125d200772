/*
 * Sends command words to USB bulk OUT endpoint 4 the same way the endpoint 2 sender does: each
 * ushort is split into two little-endian bytes and written in one blocking call, and ECode records
 * the last result. Writes here give up after one second by default.
 */
using System;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace LibUSB
{
    public class USB_EP4
    {
        public const int _defaultTimeout = 1000; // 1000 ms

        private int _timeout = _defaultTimeout;

        private UsbEndpointWriter ept4 = null;
        public String ECode = "";
        public USB_EP4(ref UsbDevice mDevice)
        {
            ReInit(ref mDevice);
        }
        public void ReInit(ref UsbDevice mDevice)
        {
            // There is no null check, so the device must be open; with null, OpenEndpointWriter is
            // called on null and the constructor throws NullReferenceException.
            ept4 = mDevice.OpenEndpointWriter(WriteEndpointID.Ep04);
        }
        /// <summary>
        /// A plain method, because the class does not implement IDisposable, so a using block
        /// cannot call it.
        /// </summary>
        public void Dispose()
        {
            if ((ept4 != null) && (ept4.IsDisposed == false))
            {
                ept4.Dispose();
            }
            ept4 = null;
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
            if (ept4 != null)
            {
                return ept4.Reset();
            }
            return false;
        }
        public bool Flush()
        {
            if (ept4 != null)
            {
                return ept4.Flush();
            }
            return false;
        }
        //################################################################
        public int sendCommand(ushort[] command)
        {
            byte[] tmp = new byte[1];
            toByte(ref tmp, ref command);
            int len = tmp.Length;
            return XferData(ref tmp, ref len);
        }
        //################################################################
        private int XferData(ref byte[] arr, ref int len)
        {
            int xfr = 0;
            // If the writer has been disposed, no write happens, ECode keeps its previous text and
            // 0 is returned.
            ErrorCode ec = ErrorCode.None;
            try
            {
                if (ept4 != null)
                {
                    ec = ept4.Write(arr, 0, len, _timeout, out xfr);
                    ECode = ec.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException("In ept4.XferData()\n" + ex.Message + "\n" + ex.Source, "");
            }
            return xfr;
        }
        //################################################################
        private void toUshort(ref ushort[] words, ref byte[] bytes, int anzahl)
        {
            // Rebuilds words from little-endian byte pairs, e.g. bytes 0x34, 0x12 give 0x1234,
            // after resizing the array to anzahl/2 words.
            Array.Resize(ref words, anzahl / 2);

            int ib = 0;
            int iw = 0;
            while (ib < anzahl)
            {
                words[iw] = (ushort)(((0xff & bytes[ib + 1]) << 8) | bytes[ib]);
                ib = ib + 2;
                iw++;
            }
        }
        //################################################################
        public void toByte(ref byte[] data, ref ushort[] datau)
        {
            // Always allocates a fresh array, so the caller's buffer is replaced rather than
            // filled, with two bytes per word and the low byte first.
            data = new byte[(datau.Length) * 2];
            for (int i = 0; i < datau.Length; i++)
            {
                data[(i * 2)] = (byte)(datau[i] - (datau[i] / 256) * 256);
                data[1 + (i * 2)] = (byte)(datau[i] / 256);
            }
        }
    }

}
