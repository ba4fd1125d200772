// Stand-in for LibUsbDotNet (not the real library): a handle on a plugged-in StandInDevice,
// with the members that 001_Communication and 004_PDDevices call. Exit ends library use: it
// closes every open handle.
using System.Collections.Generic;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    public class UsbDevice : IUsbDevice
    {
        public static bool ForceLibUsbWinBack = false;
        private static readonly List<UsbDevice> _opened = new List<UsbDevice>();

        internal readonly StandInDevice StandIn;
        private bool _isOpen;

        internal UsbDevice(StandInDevice standIn, bool open)
        {
            StandIn = standIn;
            _isOpen = open;
            if (open) lock (_opened) _opened.Add(this);
        }

        /// <summary>Every plugged-in stand-in device.</summary>
        public static UsbRegDeviceList AllLibUsbDevices
        {
            get
            {
                List<UsbRegistry> entries = new List<UsbRegistry>();
                foreach (StandInDevice device in StandInDevice.Plugged)
                {
                    entries.Add(new UsbRegistry(device));
                }
                return new UsbRegDeviceList(entries);
            }
        }

        public static void Exit()
        {
            lock (_opened)
            {
                foreach (UsbDevice device in _opened) device._isOpen = false;
                _opened.Clear();
            }
        }

        public bool IsOpen { get { return _isOpen; } }

        public bool Close()
        {
            _isOpen = false;
            lock (_opened) _opened.Remove(this);
            return true;
        }

        public UsbDeviceInfo Info { get { return new UsbDeviceInfo(StandIn.Serial, (short)StandIn.Pid); } }

        public bool SetConfiguration(byte config)
        {
            return StandIn.IsPlugged;
        }

        public bool ClaimInterface(int interfaceID)
        {
            return StandIn.IsPlugged;
        }

        public bool ReleaseInterface(int interfaceID)
        {
            return StandIn.IsPlugged;
        }

        public bool ControlTransfer(ref UsbSetupPacket setupPacket, byte[] buffer, int bufferLength, out int lengthTransferred)
        {
            return StandIn.ControlTransfer(setupPacket, buffer, bufferLength, out lengthTransferred);
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            return new UsbEndpointWriter(StandIn, writeEndpointID);
        }

        /// <summary>
        /// The endpoint type is ignored in this stub; LibUsbDotNet uses it to choose the transfer
        /// type.
        /// </summary>
        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID, int readBufferSize, EndpointType endpointType)
        {
            return new UsbEndpointReader(StandIn, readEndpointID, readBufferSize);
        }
    }
}

namespace LibUsbDotNet.Info
{
    public class UsbDeviceDescriptor
    {
        public short ProductID;
    }

    public class UsbDeviceInfo
    {
        public string SerialString { get; }
        public UsbDeviceDescriptor Descriptor { get; }

        internal UsbDeviceInfo(string serial, short productID)
        {
            SerialString = serial;
            Descriptor = new UsbDeviceDescriptor { ProductID = productID };
        }
    }
}
