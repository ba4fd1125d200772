// Stand-in for LibUsbDotNet (not the real library): bulk endpoint writer and reader on a
// StandInDevice, with the members that 001_Communication calls.
using System;
using System.Threading;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public class UsbEndpointWriter : IDisposable
    {
        private readonly StandInDevice _device;
        private readonly WriteEndpointID _ep;

        internal UsbEndpointWriter(StandInDevice device, WriteEndpointID ep)
        {
            _device = device;
            _ep = ep;
        }

        public bool IsDisposed { get; private set; }

        public ErrorCode Write(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            // The timeout argument is ignored and the write completes at once; LibUsbDotNet's
            // writer waits at most that many milliseconds and can return a timeout error.
            return _device.Write(_ep, buffer, offset, count, out transferLength);
        }

        /// <summary>
        /// Reset, Flush and Abort here only return true; in LibUsbDotNet they act on the endpoint
        /// and its pending transfers.
        /// </summary>
        public bool Reset() { return true; }
        public bool Flush() { return true; }
        public bool Abort() { return true; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public class UsbEndpointReader
    {
        public static int DefReadBufferSize = 4096;

        private readonly StandInDevice _device;
        private readonly ReadEndpointID _ep;
        private readonly int _readBufferSize;
        private bool _dataReceivedEnabled;
        private int _generation;

        public event EventHandler<EndpointDataEventArgs> DataReceived;
        /// <summary>
        /// This stub never applies ReadThreadPriority to its read thread, unlike LibUsbDotNet,
        /// which uses it for the thread behind DataReceived.
        /// </summary>
        public ThreadPriority ReadThreadPriority = ThreadPriority.Normal;

        internal UsbEndpointReader(StandInDevice device, ReadEndpointID ep, int readBufferSize)
        {
            _device = device;
            _ep = ep;
            _readBufferSize = readBufferSize;
        }

        public bool IsDisposed { get { return false; } }

        /// <summary>While true, a background thread raises DataReceived for each sent transfer.</summary>
        public bool DataReceivedEnabled
        {
            get { return _dataReceivedEnabled; }
            set
            {
                if (value && !_dataReceivedEnabled)
                {
                    int generation = Interlocked.Increment(ref _generation);
                    Thread thread = new Thread(() => ReadThread(generation));
                    thread.IsBackground = true;
                    thread.Start();
                }
                else if (!value)
                {
                    Interlocked.Increment(ref _generation);
                }
                _dataReceivedEnabled = value;
            }
        }

        private void ReadThread(int generation)
        {
            while (generation == _generation)
            {
                byte[] transfer = _device.Take(_ep, 50, () => generation == _generation);
                if (transfer == null)
                {
                    continue;
                }
                // Chunks of at most the buffer size; a shorter (or empty) chunk ends the transfer.
                int offset = 0;
                do
                {
                    int count = Math.Min(_readBufferSize, transfer.Length - offset);
                    byte[] chunk = new byte[_readBufferSize];
                    Array.Copy(transfer, offset, chunk, 0, count);
                    offset += count;
                    DataReceived?.Invoke(this, new EndpointDataEventArgs(chunk, count));
                    if (count < _readBufferSize) break;
                } while (true);
            }
        }

        public ErrorCode Read(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            transferLength = 0;
            byte[] transfer = _device.Take(_ep, timeout, () => true);
            if (transfer == null)
            {
                return ErrorCode.IoTimedOut;
            }
            transferLength = Math.Min(count, transfer.Length);
            Array.Copy(transfer, 0, buffer, offset, transferLength);
            return ErrorCode.None;
        }

        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            return Read(buffer, 0, buffer.Length, timeout, out transferLength);
        }

        public ErrorCode ReadFlush()
        {
            _device.Drop(_ep);
            return ErrorCode.None;
        }

        public bool Flush()
        {
            _device.Drop(_ep);
            return true;
        }

        public bool Reset() { return true; }
    }
}
