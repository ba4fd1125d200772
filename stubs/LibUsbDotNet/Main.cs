// Stand-in for LibUsbDotNet (not the real library): the codes, ids and setup packet that
// 001_Communication and 004_PDDevices use. No registry here serves LibUsbDotNet.
namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        None = 0,
        Success = 0,
        IoTimedOut = -1007,
        ControlTimeout = -5,
    }

    public enum ReadEndpointID : byte
    {
        Ep06 = 0x86,
        Ep08 = 0x88,
    }

    public enum WriteEndpointID : byte
    {
        Ep02 = 0x02,
        Ep04 = 0x04,
    }

    public enum EndpointType : byte
    {
        Bulk = 2,
    }

    public struct UsbSetupPacket
    {
        public byte RequestType;
        public byte Request;
        public short Value;
        public short Index;
        public short Length;
    }

    public class UsbDeviceFinder
    {
        public int Vid;

        public UsbDeviceFinder(int vid)
        {
            Vid = vid;
        }
    }

    public class EndpointDataEventArgs : System.EventArgs
    {
        public byte[] Buffer { get; }
        public int Count { get; }

        public EndpointDataEventArgs(byte[] buffer, int count)
        {
            Buffer = buffer;
            Count = count;
        }
    }

    /// <summary>An entry of the device list: one plugged-in stand-in device.</summary>
    public class UsbRegistry
    {
        internal readonly StandInDevice _device;

        internal UsbRegistry(StandInDevice device)
        {
            _device = device;
        }

        public int Pid { get { return _device.Pid; } }

        public UsbDevice Device { get { return new UsbDevice(_device, false); } }

        public bool Open(out UsbDevice usbDevice)
        {
            usbDevice = new UsbDevice(_device, true);
            return true;
        }
    }

    public class UsbRegDeviceList
    {
        private readonly System.Collections.Generic.List<UsbRegistry> _entries;

        internal UsbRegDeviceList(System.Collections.Generic.List<UsbRegistry> entries)
        {
            _entries = entries;
        }

        public int Count { get { return _entries.Count; } }

        public UsbRegistry this[int index] { get { return _entries[index]; } }

        public UsbRegDeviceList FindAll(UsbDeviceFinder finder)
        {
            return new UsbRegDeviceList(_entries.FindAll(e => e._device.Vid == finder.Vid));
        }
    }
}

// The callers only name these two namespaces; a namespace exists through a type in it.
namespace LibUsbDotNet.LibUsb
{
    internal class LibUsbNamespace
    {
    }
}

namespace LibUsbDotNet.WinUsb
{
    internal class WinUsbNamespace
    {
    }
}
