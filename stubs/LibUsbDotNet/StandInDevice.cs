// Stand-in USB device (not real hardware): a test or the example plugs it in with a vendor id,
// product id and serial. It records what the host sends, keeps a power and a configured flag,
// and sends on EP6 and EP8 only what it was given.
using System;
using System.Collections.Generic;
using System.Threading;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public class StandInDevice
    {
        private static readonly List<StandInDevice> _plugged = new List<StandInDevice>();

        public readonly int Vid;
        public readonly int Pid;
        public readonly string Serial;
        public bool Powered;
        public bool Configured;
        /// <summary>Host-to-device vendor requests, in order.</summary>
        public readonly List<UsbSetupPacket> VendorRequests = new List<UsbSetupPacket>();
        public readonly List<byte[]> Ep2Writes = new List<byte[]>();
        public readonly List<byte[]> Ep4Writes = new List<byte[]>();

        private bool _bitstreamNext;
        private readonly Queue<byte[]> _ep6Given = new Queue<byte[]>();
        private readonly Queue<byte[]> _ep6Sent = new Queue<byte[]>();
        private readonly Queue<byte[]> _ep8 = new Queue<byte[]>();

        private StandInDevice(int vid, int pid, string serial)
        {
            Vid = vid;
            Pid = pid;
            Serial = serial;
        }

        public static StandInDevice Plug(int vid, int pid, string serial)
        {
            StandInDevice device = new StandInDevice(vid, pid, serial);
            lock (_plugged)
            {
                _plugged.Add(device);
            }
            return device;
        }

        public void Unplug()
        {
            lock (_plugged)
            {
                _plugged.Remove(this);
            }
        }

        internal static StandInDevice[] Plugged
        {
            get { lock (_plugged) { return _plugged.ToArray(); } }
        }

        public bool IsPlugged
        {
            get { lock (_plugged) { return _plugged.Contains(this); } }
        }

        /// <summary>A transfer the console sends on EP6 after its next EP2 write.</summary>
        public void GiveEp6(byte[] transfer)
        {
            lock (this) { _ep6Given.Enqueue(transfer); }
        }

        /// <summary>A reply that the next EP8 read returns.</summary>
        public void GiveEp8(byte[] reply)
        {
            lock (this) { _ep8.Enqueue(reply); Monitor.PulseAll(this); }
        }

        /// <summary>All bytes written on an endpoint, as 16-bit words, low byte first.</summary>
        public ushort[] Words(WriteEndpointID ep)
        {
            List<ushort> words = new List<ushort>();
            lock (this)
            {
                foreach (byte[] transfer in (ep == WriteEndpointID.Ep02 ? Ep2Writes : Ep4Writes))
                {
                    for (int i = 0; i + 1 < transfer.Length; i += 2)
                    {
                        words.Add((ushort)(transfer[i] | (transfer[i + 1] << 8)));
                    }
                }
            }
            return words.ToArray();
        }

        internal bool ControlTransfer(UsbSetupPacket packet, byte[] buffer, int bufferLength, out int lengthTransferred)
        {
            lengthTransferred = 0;
            if (!IsPlugged)
            {
                return false;
            }
            lock (this)
            {
                if (packet.Request == 0xC4) Powered = true;
                if (packet.Request == 0xC5) Powered = false;
                if (packet.Request == 0xB7)
                {
                    Configured = false;
                    _bitstreamNext = true;
                }
                if ((packet.RequestType & 0x80) == 0)
                {
                    VendorRequests.Add(packet);
                    return true;
                }
                string reply = packet.Request == 0xB8 ? "\0" + (Configured ? "1" : "0") : packet.Request.ToString("X2") + "OK";
                for (int i = 0; i < reply.Length && i < bufferLength; i++)
                {
                    buffer[i] = (byte)reply[i];
                    lengthTransferred++;
                }
            }
            return true;
        }

        internal ErrorCode Write(WriteEndpointID ep, byte[] buffer, int offset, int count, out int transferLength)
        {
            transferLength = 0;
            if (!IsPlugged)
            {
                return ErrorCode.IoTimedOut;
            }
            byte[] transfer = new byte[count];
            Array.Copy(buffer, offset, transfer, 0, count);
            lock (this)
            {
                if (ep == WriteEndpointID.Ep04)
                {
                    Ep4Writes.Add(transfer);
                }
                else
                {
                    Ep2Writes.Add(transfer);
                    if (_bitstreamNext)
                    {
                        _bitstreamNext = false;
                        Configured = true;
                    }
                    else
                    {
                        while (_ep6Given.Count > 0) _ep6Sent.Enqueue(_ep6Given.Dequeue());
                        Monitor.PulseAll(this);
                    }
                }
            }
            transferLength = count;
            return ErrorCode.None;
        }

        /// <summary>
        /// The next transfer sent on a read endpoint, or null after the timeout or once the
        /// reader no longer wants it.
        /// </summary>
        internal byte[] Take(ReadEndpointID ep, int timeout, Func<bool> wanted)
        {
            Queue<byte[]> queue = ep == ReadEndpointID.Ep06 ? _ep6Sent : _ep8;
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            lock (this)
            {
                while (wanted())
                {
                    if (queue.Count > 0) return queue.Dequeue();
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0) break;
                    Monitor.Wait(this, Math.Min(left, 50));
                }
                return null;
            }
        }

        internal void Drop(ReadEndpointID ep)
        {
            lock (this)
            {
                (ep == ReadEndpointID.Ep06 ? _ep6Sent : _ep8).Clear();
            }
        }
    }
}
