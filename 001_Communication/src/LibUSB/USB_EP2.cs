/*
 * Sends command words to USB bulk OUT endpoint 2 through LibUsbDotNet. The caller opens the device
 * and passes it in, and ReInit opens the endpoint writer. sendCommand splits each ushort into two
 * little-endian bytes and writes them in one blocking call, and ECode keeps the text of the last
 * write result. Once Dispose has released the writer, Reset, Flush and Abort return false and
 * sendCommand returns 0.
 */
using System;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace LibUSB
{
    public class USB_EP2 : IDisposable
    {
        /// <summary>
        /// Used by XferData as the write timeout in milliseconds unless TimeOut sets another value
        /// for this instance.
        /// </summary>
        public const int _defaultTimeout = 0x36EE80; // 3'600'000 ms = 1 hour

        private int _timeout = _defaultTimeout;

        private UsbEndpointWriter ept2 = null;
        public String ECode = ErrorCode.None.ToString();
        public USB_EP2(ref UsbDevice mDevice)
        {
            ReInit(ref mDevice);
        }
        public void ReInit(ref UsbDevice mDevice)
        {
            // With a null device the writer keeps its previous value, which is null right after
            // construction, so later sends return 0 instead of throwing.
            if (mDevice != null)
             {
                ept2 = mDevice.OpenEndpointWriter(WriteEndpointID.Ep02);
             }
        }
        public void Dispose()
        {
            if ((ept2 != null) && (ept2.IsDisposed == false))
            {
                ept2.Dispose();
            }
            ept2 = null;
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
            if (ept2 != null)
            {
                return ept2.Reset();
            }
            return false;
        }
        public bool Flush()
        {
            if (ept2 != null)
            {
                return ept2.Flush();
            }
            return false;
        }
        public bool Abort()
        {
            try
            {
                if (ept2 != null)
                {
                    return ept2.Abort();
                }

            }
            catch (Exception ex)
            {
                // Any exception from the library is rethrown as ArgumentException with its message
                // and source; the original exception is not attached as an inner exception.
                throw new ArgumentException("In ept2.Abort()\n" + ex.Message + "\n" + ex.Source, "");
            }
            return false;
        }
        //################################################################
        public int sendCommand(ushort[] command)
        {
            byte[] tmp = new byte[1];
            // toByte replaces the one-byte placeholder with a new array of twice the word count;
            // the return value is the number of bytes actually written, e.g. 3 words give 6 bytes
            // and a complete write returns 6.
            toByte(ref tmp, ref command);
            int len = tmp.Length;
            return XferData(ref tmp, ref len);
        }
        //################################################################
        private int XferData(ref byte[] arr, ref int len)
        {
            int xfr = 0;
            // Starts as ControlTimeout but is only read after a Write; when no writer is open,
            // ECode gets a fixed text and 0 bytes are reported.
            ErrorCode ec = ErrorCode.ControlTimeout;
            try
            {
                if (ept2 != null)
                {
                    ec = ept2.Write(arr, 0, len, _timeout, out xfr);
                    ECode = ec.ToString();
                }
                else
                {
                    ECode = "ept2==null";
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException("In ept2.XferData()\n" + ex.Message + "\n" + ex.Source, "");
            }
            return xfr;
        }
        //################################################################
        private void toUshort(ref ushort[] words, ref byte[] bytes, int anzahl)
        {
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
        private void toByte(ref byte[] data, ref ushort[] datau)
        {
            data = new byte[(datau.Length) * 2];
            for (int i = 0; i < datau.Length; i++)
            {
                // Low byte first: datau[i] - (datau[i]/256)*256 is the remainder mod 256, so
                // 0x1234 becomes 0x34 followed by 0x12.
                data[(i * 2)] = (byte)(datau[i] - (datau[i] / 256) * 256);
                data[1 + (i * 2)] = (byte)(datau[i] / 256);
            }
        }
    }

}
