using System;
using System.Collections.Generic;
using LibUsbDotNet;
using Xunit;

// The Receiver's handshake events and the stand-in device list are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Plugs in stand-in devices for one test and unplugs them after it.</summary>
    public abstract class UsbTest : IDisposable
    {
        private readonly List<StandInDevice> _devices = new List<StandInDevice>();

        protected StandInDevice Plug(string serial, int pid = 0x0551, int vid = 0x16c0)
        {
            StandInDevice device = StandInDevice.Plug(vid, pid, serial);
            _devices.Add(device);
            return device;
        }

        protected static byte[] Bytes(params ushort[] words)
        {
            byte[] bytes = new byte[words.Length * 2];
            for (int i = 0; i < words.Length; i++)
            {
                bytes[2 * i] = (byte)words[i];
                bytes[2 * i + 1] = (byte)(words[i] >> 8);
            }
            return bytes;
        }

        public virtual void Dispose()
        {
            foreach (StandInDevice device in _devices) device.Unplug();
        }
    }
}
