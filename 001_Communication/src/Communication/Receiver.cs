/*
 * Turns the word stream from a USB endpoint wrapper into accumulated two-dimensional result
 * matrices and timestamp tables, or into a raw sample array. Each chunk arrives in OnReceived,
 * which copies it and queues it together with the endpoint's packet-end counter and end flag. A
 * worker thread started by Thread_receiveSamples takes one chunk per step and decodes it with
 * makeDoubleOutOf128bit. The worker stops once the decoder reports a complete acquisition or the
 * counter reaches PacketEnds. Callers step the worker with DataRequest followed by
 * DataReceivedDone, through three static reset events that every instance shares. In the decoded
 * modes nothing is accumulated until createDoubleMatrixMatlab has sized the buffers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using LibUsbDotNet;
using LibUSB;

namespace Communication
{
    /// <summary>
    /// The DataRequest and DataReceivedDone handshake pauses the worker between chunks. That gives
    /// callers a point where the matrices and counters are not being written by the decoder.
    /// </summary>
    public class Receiver
    {
        /// <summary>
        /// Static, so shared by every instance. The worker sets it after finishing a step, and
        /// DataRequest resets it and then polls it. It starts set.
        /// </summary>
        private static ManualResetEvent _manualReset_DataReady = new ManualResetEvent(true);
        /// <summary>
        /// The worker waits on this after each step; DataRequest resets it and DataReceivedDone
        /// sets it. It starts set, so until the first DataRequest the worker does not pause between
        /// steps.
        /// </summary>
        public static ManualResetEvent _manualReset_GetData = new ManualResetEvent(true);
        /// <summary>
        /// Wakes the worker when its queue is empty. OnReceived and DataRequest set it, and the
        /// worker resets it after waking. It starts unset.
        /// </summary>
        public static ManualResetEvent _manualReset_ProcessLoop = new ManualResetEvent(false);
        private string _identifier = "";
        /// <summary>
        /// One-shot latch for DataReceivedAverage. The raise method clears it, and only a caller
        /// setting the property back to true re-arms the event.
        /// </summary>
        private bool _Unlock_OnDataReceivedAverage = true;
        /// <summary>
        /// One-shot latch for DataReceivedPacketEnd, cleared each time the event is raised.
        /// </summary>
        private bool _Unlock_OnDataReceivedPacketEnd = true;

        public USB_EP6 usb = null;

        private const int _defaultTimeout = 3600000;
        public int receivedSamples = 0;
        /// <summary>
        /// Set by the worker on exit. It is true only when the worker stopped on its own, through
        /// completion or the packet-end count, and false when abortProcessThread ended it.
        /// </summary>
        public bool receivedDone = false;
        /// <summary>
        /// Set by the decoder when the last row has its full count of passes (decoded modes) or at
        /// a packet end (raw mode). Setting it ends the worker after the current step.
        /// </summary>
        public bool receivedDoneComplete = false;
        public bool DebugEnable = false;

        public Thread processThread = null;
        /// <summary>
        /// Setting this true ends the worker loop at its next check. A worker blocked on one of the
        /// reset events only reaches that check once the event is set.
        /// </summary>
        public bool abortProcessThread = false;
        /// <summary>
        /// Raw-mode buffers created by Thread_receiveSamples. Raw decoding adds to them, so they
        /// must exist before the first raw chunk.
        /// </summary>
        public List<short> raw_data_list;
        public List<byte> raw_overflow_list;

        /// <summary>
        /// Number of points stored so far. It is bumped per record or per stored point depending on
        /// datamode, and in raw mode it is set to the sample total at each packet end.
        /// </summary>
        public uint sample_count = 0;
        int _count_PacketEnd = 0;

        public int ACQ_CHANNELS = 1;
        /// <summary>
        /// Read only by calcAllCorFactors during construction. Field initializers run before the
        /// constructor body, so changing these later leaves the look-up tables unchanged.
        /// </summary>
        public int DECIMATOR_N_STAGES = 4;
        public int DECIMATOR_M_DELAY = 1;

        /// <summary>
        /// Scale divisors indexed by the rounded decimation rate of a row, from 0 to 8191, filled
        /// by calcAllCorFactors.
        /// </summary>
        public double[] LOOK_UP_DECIMATION = new double[8192];
        /// <summary>
        /// The same table built with the fixed stage and delay values used in the
        /// FPGA_Firmware_20190123 mode.
        /// </summary>
        public double[] LOOK_UP_DECIMATION_20190123 = new double[8192];
        public int count_processLoops = 0;
        public int count_processLoopsData = 0;
        /// <summary>
        /// Counts failed dequeues. The three queues are dequeued in step, so a failure means one
        /// queue ran short of the others.
        /// </summary>
        public int count_dequeueError = 0;
        public int last_count_dequeueError = 0;
        public int count_ProcessExit = 0;
        public int count_onReceived = 0;
        public bool FlushEnable = false;
        public bool dataReady = false;
        public bool packetEndReceived = false;
        public int last_count_queueACQData = 0;
        public int last_count_queuePacketEndReceived = 0;
        public int last_count_queuePacketCount = 0;
        /// <summary>
        /// Counts steps that began with the three queues at different lengths.
        /// </summary>
        public int queueSizeError = 0;
        public DateTime processThreadStartTime;

        /// <summary>
        /// Expected number of passes per row. The acquisition is complete when the last row's pass
        /// count equals this value.
        /// </summary>
        private int _averages = 1;
        /// <summary>
        /// Stays false until createDoubleMatrixMatlab runs. While it is false, the decoded modes
        /// skip non-empty chunks entirely.
        /// </summary>
        private bool matlab_matrix_initialized = false;
        /// <summary>
        /// Result matrices are indexed [row, column] and sized nyCount by nxCount. matrix_real_2
        /// and matrix_imag_2 receive values only in datamodes 1 and 5.
        /// </summary>
        public double[,] matrix_real = new double[1, 1];
        public double[,] matrix_real_2 = new double[1, 1];
        public double[,] matrix_imag = new double[1, 1];
        public double[,] matrix_imag_2 = new double[1, 1];
        /// <summary>
        /// Per-cell hit and overflow counts, kept as int and also as ushort and byte. The narrow
        /// copies wrap past 65535 and 255 in the default unchecked context.
        /// </summary>
        public int[,] matrix_check = new int[1, 1];
        public int[,] matrix_check_overflow = new int[1, 1];
        public ushort[,] matrix_check_u16 = new ushort[1, 1];
        public byte[,] matrix_check_overflow_u8 = new byte[1, 1];
        public int nyCount = 0;
        public int nxCount = 0;
        /// <summary>
        /// Passes per row, incremented each time a record lands on column 0 of that row.
        /// </summary>
        public int[] averages_per_window = new int[0];
        /// <summary>
        /// Per-row 48-bit timestamps, taken from timestamp records whose overflow bit is clear.
        /// </summary>
        public ulong[] timestamp_start_trep = new ulong[0];
        public ulong[] timestamp_start_acq = new ulong[0];

        // 3x3 array 
        // key is input index (0-2) and gradient axis number (0-2):
        // 00 01 02
        // 10 11 12
        // 20 21 22
        public ulong[,,] timestamp_io_edge_low = new ulong[1, 3, 3];
        public ulong[,,] timestamp_io_edge_high = new ulong[1, 3, 3];

        /// <summary>
        /// Flattened copies of the edge tables built by prepareTimeStampIOEdgeArray, each nyCount *
        /// 9 entries long.
        /// </summary>
        public ulong[] timestamp_io_edge_low_array = new ulong[0];
        public ulong[] timestamp_io_edge_high_array = new ulong[0];


        public double[] data_raw_double = new double[0];
        /// <summary>
        /// Raw-mode result. At each packet end it is replaced with all samples collected since the
        /// previous packet end.
        /// </summary>
        public short[] data_raw = new short[1];
        /// <summary>
        /// Selects the decoder path in makeDoubleOutOf128bit: the 20221129 record layout, the
        /// 20190123 layout or RawData.
        /// </summary>
        public int recMode = ReceiveMode.FPGA_Firmware_20221129;


        public bool LOOK_UP_READY = false;
        public ushort[] data_debug = new ushort[1];
        /// <summary>
        /// Per-row decimation rates. Row m is divided by the look-up entry at
        /// Math.Round(DecimationRate[m]), and rows past the end of this array get a divisor of
        /// -1.0.
        /// </summary>
        public double[] DecimationRate = new double[1];
        /// <summary>
        /// Set by createDoubleMatrixMatlab so that the next decoded chunk first resets the position
        /// trackers.
        /// </summary>
        private bool initValues = false;

        public DateTime lastRX = DateTime.Now;

        /// <summary>
        /// Position trackers carried across chunks. lastx and lasty hold the previous record's raw
        /// coordinates, xx and yy count wraps of those coordinates, and -1 marks a row or frame
        /// that has just finished.
        /// </summary>
        private int lastx = 0;
        private int lasty = 0;
        private int last_newy = 0;
        private int xx = 0;
        private int yy = 0;
        public int debugIndex = 0;
        /// <summary>
        /// The worker stops when the packet-end counter dequeued with a chunk equals this value.
        /// </summary>
        public int PacketEnds = 1;

        /// <summary>
        /// Three parallel queues filled in step by OnReceived. The worker takes one item from each
        /// per chunk, so their order must stay aligned.
        /// </summary>
        public ConcurrentQueue<ushort[]> queueACQData = new ConcurrentQueue<ushort[]>();
        public ConcurrentQueue<int> queuePacketCount = new ConcurrentQueue<int>();
        public ConcurrentQueue<bool> queuePacketEndReceived = new ConcurrentQueue<bool>();

        /// <summary>
        /// These start at -1, so the first createDoubleMatrixMatlab call always allocates.
        /// </summary>
        private int nyCountPrevious = -1;
        private int nxCountPrevious = -1;

        public int CutSamples = 5;
        
		public string ReceiverMessage = "";


        /// <summary>
        /// Initializes a new instance of the <see cref="Receiver"/> class.
        /// </summary>
        /// <param name="mDevice"></param>
        public Receiver(ref UsbDevice mDevice)
        {
            // LOOK_UP_READY is an instance field that starts false, so every new instance builds
            // the tables here, before the USB wrapper exists.
            if (!LOOK_UP_READY)
            {
                calcAllCorFactors();
            }
            ReInit(ref mDevice);
        }

        public void ReInit(ref UsbDevice dev)
        {
            // Lets the receiver rebind to a new device handle; the previous wrapper is disposed
            // before the new one is made.
            if (usb != null)
            {
                usb.Dispose();
                usb = null;
            }

            usb = new USB_EP6(ref dev);
            // Every chunk the wrapper delivers reaches OnReceived through this subscription, on
            // whatever thread the wrapper raises it.
            usb.Received += new ReceivedEventHandler_EP6(OnReceived);
        }

        public double TimeSinceLastUsbPacketEnd
        {
            get
            {
                if (usb != null)
                {
                    return usb.TimeSinceLastUsbPacketEnd;
                }
                else
                {
                    // With no wrapper bound, the gap is reported as infinite, so any comparison
                    // against a timeout treats it as expired.
                    return double.PositiveInfinity;
                }
            }
        }

        public string identifier
        {
            get { return _identifier; }
            set { _identifier = value; }
        }

        public bool Unlock_OnDataReceivedAverage
        {
            get { return _Unlock_OnDataReceivedAverage; }
            set { _Unlock_OnDataReceivedAverage = value; }
        }

        public bool Unlock_OnDataReceivedPacketEnd
        {
            get { return _Unlock_OnDataReceivedPacketEnd; }
            set { _Unlock_OnDataReceivedPacketEnd = value; }
        }

        public string ECode
        {
            get { return usb.ECode; }
        }

        public void Dispose()
        {
            if (usb != null)
            {
                usb.DataReceivedEnabled = false;
                // Removing a freshly built delegate works because delegates compare equal by
                // target and method. The wrapper is only silenced here, not disposed.
                usb.Received -= new ReceivedEventHandler_EP6(OnReceived);
            }
        }

        /// <summary>
        /// Flush, Reset, TimeOut, BufferSize, DataReceivedEnabled and ECode forward straight to the
        /// wrapper. They throw NullReferenceException if no wrapper is bound.
        /// </summary>
        public Boolean Flush()
        {
            return (usb.Flush());
        }

        public bool Reset()
        {
            return (usb.Reset());
        }

        public event DataReceivedEventHandler DataReceived;
        public event DataReceivedPacketEndEventHandler DataReceivedPacketEnd;
        public event DataReceivedAverageEventHandler DataReceivedAverage;

        public Object Averages
        {
            get { return _averages; }
            set
            {
                // A Boolean of either value means one pass. Anything else goes through
                // Convert.ToInt32, so "4" or 4.0 gives 4, and a null value throws at GetType
                // before any conversion.
                if (value.GetType() == typeof (Boolean))
                {
                    _averages = 1;
                }
                else
                {
                    _averages = Convert.ToInt32(value);
                }
            }
        }

        public int TimeOut
        {
            get { return usb.TimeOut; }
            set { usb.TimeOut = value; }
        }


        /// <summary>
        /// Starts one acquisition: resets counters and buffers, starts the worker at above-normal
        /// priority, then starts the wrapper's event-driven reception.
        /// </summary>
        public void Thread_receiveSamples()
        {
            usb.count_ept6_DataReceived = 0;
            sample_count = 0;
            count_PacketEnd = 0;
            // The raw-mode lists start with room for 1048576 entries each and grow as needed.
            raw_data_list = new List<short>(1048576);
            raw_overflow_list = new List<byte>(1048576);
            receivedDone = false;
            receivedDoneComplete = false;
            packetEndReceived = false;
            dataReady = false;
            abortProcessThread = false;
            processThread = new Thread(Process);
            processThread.Priority = ThreadPriority.AboveNormal;
            processThread.Start();
            // wait for processThread to start
            do
            {
            } while (!processThread.IsAlive);
            // Reception starts only once the worker is alive. From then on, chunks flow through
            // OnReceived into the queues.
            usb.receiveSamplesEvent();
            return;
        }

        public bool DataReceivedEnabled
        {
            get { return usb.DataReceivedEnabled; }
            set { usb.DataReceivedEnabled = value; }
        }

        public int receiveSamples(int samples, int timeout)
        {
            // Each sample is one 128-bit record of eight 16-bit words, so 100 samples need 100 *
            // 128 / 16 = 800 words.
            ushort[] receiveData = new ushort[samples * 128 / 16];
            // Synchronous path: the buffer is filled directly and decoded on the calling thread,
            // bypassing the queues and the worker.
            int returnValue = usb.receiveSamplesCyUSB(ref receiveData, samples, timeout);
            makeDoubleOutOf128bit(receiveData);
            return returnValue;
        }

        public int count_PacketEnd
        {
            get { return _count_PacketEnd; }
            set { _count_PacketEnd = value; }
        }

        public void Clear()
        {
            count_ProcessExit = 0;
            // Drains all three queues so that a new acquisition does not begin with chunks left
            // from the previous one.
            while (queuePacketCount.Count > 0)
            {
                int tempPacketCount = 0;
                queuePacketCount.TryDequeue(out tempPacketCount);
            }
            while (queueACQData.Count > 0)
            {
                ushort[] tempArrayACQData;
                queueACQData.TryDequeue(out tempArrayACQData);
            }
            while (queuePacketEndReceived.Count > 0)
            {
                bool packetEnd;
                queuePacketEndReceived.TryDequeue(out packetEnd);
            }
        }

        private void OnReceived(Object sender, EventArgs e)
        {
            // While FlushEnable is true, incoming chunks are dropped and only counted.
            if (!FlushEnable)
            {
                // Copies the chunk into its own array before queuing, so later writes to
                // usb.receivedData do not change what the worker decodes.
                ushort[] tempArrayUshort = new ushort[usb.receivedData.Length];
                Array.Copy(usb.receivedData, tempArrayUshort, tempArrayUshort.Length);
                queueACQData.Enqueue(tempArrayUshort);
                // The packet-end counter and end flag are read at the same moment as the data and
                // queued alongside it. The worker therefore sees the values that belonged to this
                // chunk.
                queuePacketCount.Enqueue(usb.count_PacketEnd);
                queuePacketEndReceived.Enqueue(usb.rec8_done);
                // Wakes the worker if it is waiting on an empty queue.
                _manualReset_ProcessLoop.Set();
            }
            count_onReceived++;
        }

        /// <summary>
        /// Lets the worker process one step, then blocks until it has finished, or until the worker
        /// has ended. DataReceivedDone must follow, or the worker waits on GetData forever.
        /// </summary>
        public bool DataRequest()
        {
            _manualReset_DataReady.Reset();
            _manualReset_GetData.Reset();
            _manualReset_ProcessLoop.Set();
            // Polls every 10 ms so that a worker that has exited, or was never started, does not
            // block the caller. The method always returns true.
            while (!_manualReset_DataReady.WaitOne(10) && processThread != null && processThread.IsAlive) { }
            return true;
        }
        public void DataReceivedDone()
        {
            // Lets the worker continue past the step it has just reported.
            _manualReset_GetData.Set();
        }



        private void Process()
        {
            processThreadStartTime = DateTime.Now;
            receivedDoneComplete = false;
            bool abortProcess = false;
            while (!abortProcess && !abortProcessThread)
            {
                // One chunk per step. The data, its packet-end flag and its packet-end counter are
                // taken from the three queues in that order.
                if (queueACQData.Count > 0)
                {
                    dataReady = false;
                    if (queueACQData.Count != queuePacketCount.Count || queueACQData.Count != queuePacketEndReceived.Count)
                    {
                        queueSizeError++;
                    }
                    last_count_queueACQData = queueACQData.Count;
                    ushort[] tempArrayUshort;
                    if (queueACQData.TryDequeue(out tempArrayUshort))
                    {
                        last_count_queuePacketEndReceived = queuePacketEndReceived.Count;
                        // The end flag is dequeued before decoding because makeDoubleOutOf128bit
                        // reads packetEndReceived to decide completion for this chunk.
                        if (!queuePacketEndReceived.TryDequeue(out packetEndReceived))
                        {
                            count_dequeueError++;
                        }
                        makeDoubleOutOf128bit(tempArrayUshort);
                        last_count_queuePacketCount = queuePacketCount.Count;
                        // The counter is dequeued straight into the backing field of
                        // count_PacketEnd.
                        if (!queuePacketCount.TryDequeue(out _count_PacketEnd))
                        {
                            count_dequeueError++;
                        }
                        // Stops after this step if the decoder marked completion or the counter
                        // reaches PacketEnds. For example, with PacketEnds = 1, the chunk queued
                        // with counter value 1 is the last one decoded.
                        abortProcess = receivedDoneComplete || PacketEnds == count_PacketEnd;
                        count_processLoopsData++;
                    }
                    else
                    {
                        count_dequeueError++;
                    }
                    last_count_dequeueError = count_dequeueError;
                    // Reports the step as done, then waits for DataReceivedDone. While GetData
                    // stays set, as it does before any DataRequest, the worker goes straight on.
                    dataReady = true;
                    _manualReset_DataReady.Set();
                    _manualReset_GetData.WaitOne();
                }
                else
                {
                    // request data
                    dataReady = true;
                    // Queue empty: sleeps until OnReceived or DataRequest sets ProcessLoop, then
                    // resets it for the next wait. It reports a finished step without decoding
                    // anything.
                    _manualReset_ProcessLoop.WaitOne();
                    _manualReset_ProcessLoop.Reset();
                    _manualReset_DataReady.Set();
                    _manualReset_GetData.WaitOne();
                }
                count_processLoops++;
            }
            // receivedDone is true only for a natural stop. An exit through abortProcessThread
            // leaves it false and raises no DataReceived.
            dataReady = true;
            receivedDone = abortProcess;
            lastRX = DateTime.Now;
            // Both events run on this worker thread, packet end first. The packet-end event fires
            // only if the last dequeued flag was set and its latch is open.
            if (packetEndReceived)
            {
                OnDataReceivedPacketEnd(EventArgs.Empty);
            }
            if (receivedDone == true)
            {
                OnDataReceived(EventArgs.Empty);
            }
            count_ProcessExit++;
        }

        public int BufferSize
        {
            get { return usb.ReceiveBufferSize; }
            set { usb.ReceiveBufferSize = value; }
        }

        public void createDoubleMatrixMatlab(int yyy, int xxx)
        {
            initValues = true;
            receivedDoneComplete = false;
            // Reallocates only when the size changed, or when raw mode replaced
            // matrix_check_overflow with a single row, which shows as a length that no longer
            // matches matrix_real. Otherwise the existing buffers are zeroed in place.
            if (nxCountPrevious != xxx || nyCountPrevious != yyy || matrix_check_overflow.Length != matrix_real.Length)
            {
                matrix_real = new double[yyy, xxx];
                matrix_imag = new double[yyy, xxx];
                matrix_real_2 = new double[yyy, xxx];
                matrix_imag_2 = new double[yyy, xxx];

                matrix_check = new int[yyy, xxx];
                matrix_check_overflow = new int[yyy, xxx];
                matrix_check_u16 = new ushort[yyy, xxx];
                matrix_check_overflow_u8 = new byte[yyy, xxx];

                // Row-indexed tables get one entry per row. The edge tables get nine per row, in a
                // 3 by 3 block.
                averages_per_window = new int[yyy];
                timestamp_start_acq = new ulong[yyy];
                timestamp_start_trep = new ulong[yyy];
                timestamp_io_edge_low = new ulong[yyy, 3, 3];
                timestamp_io_edge_high = new ulong[yyy, 3, 3];

                timestamp_io_edge_low_array = new ulong[yyy * 3 * 3];
                timestamp_io_edge_high_array = new ulong[yyy * 3 * 3];

                nyCount = yyy;
                nxCount = xxx;
                nyCountPrevious = nyCount;
                nxCountPrevious = nxCount;
            }
            else
            {
                clearDoubleMatrixMatlab();
            }
            if (DebugEnable)
            {
                // The debug capture grows with rows, columns and averages. For 2 rows, 3 columns
                // and 1 average it holds 3 * 26 * 4 * 1 = 312 words.
                data_debug = new ushort[(yyy + 1)*((xxx + 10)*2)*4*_averages];
            }
            // From here on, the decoded modes accumulate non-empty chunks.
            matlab_matrix_initialized = true;
        }

        public void createDoubleMatrix_TEST(int yyy, int xxx)
        {
            // Fills a known pattern. For 2 rows and 3 columns, matrix_real rows are 0, 1, 2 and 3,
            // 4, 5, and each matrix_imag value is one higher.
            createDoubleMatrixMatlab(yyy, xxx);
            int counter = 0;
            for (int a = 0; a < yyy; a++)
            {
                for (int b = 0; b < xxx; b++)
                {
                    matrix_real[a, b] = counter;
                    matrix_imag[a, b] = counter + 1;
                    counter += 1;
                }

                // Edge timestamps encode their own indices as row * 1000 + input * 100 + 10, 20 or
                // 30. Row 1, input 2 gives 1210, 1220 and 1230, the same in the low and high
                // tables.
                for (int c = 0; c < 3; c++)
                {
                    timestamp_io_edge_low[a, c, 0] = Convert.ToUInt64(a*1000 + c*100 + 10);
                    timestamp_io_edge_low[a, c, 1] = Convert.ToUInt64(a*1000 + c*100 + 20);
                    timestamp_io_edge_low[a, c, 2] = Convert.ToUInt64(a*1000 + c*100 + 30);
                    timestamp_io_edge_high[a, c, 0] = Convert.ToUInt64(a*1000 + c*100 + 10);
                    timestamp_io_edge_high[a, c, 1] = Convert.ToUInt64(a*1000 + c*100 + 20);
                    timestamp_io_edge_high[a, c, 2] = Convert.ToUInt64(a*1000 + c*100 + 30);
                }
            }
        }

        public void prepareTimeStampIOEdgeArray()
        {
            // Writes [row, input, axis] into the flat array in column-major order: row varies
            // fastest, then input, then axis. Position = row + nyCount * input + 3 * nyCount *
            // axis; with nyCount = 2, entry 3 is [1,1,0] and entry 6 is [0,0,1].
            int counter = 0;
            for (int a = 0; a < 3; a++)
            {
                for (int c = 0; c < 3; c++)
                {
                    for (int b = 0; b < nyCount; b++)
                    {
                        timestamp_io_edge_low_array[counter++] = timestamp_io_edge_low[b, c, a];
                    }
                }
            }
            // The high-edge table is flattened in the same order.
            counter = 0;
            for (int a = 0; a < 3; a++)
            {
                for (int c = 0; c < 3; c++)
                {
                    for (int b = 0; b < nyCount; b++)
                    {
                        timestamp_io_edge_high_array[counter++] = timestamp_io_edge_high[b, c, a];
                    }
                }
            }
        }

        public void clearDoubleMatrixMatlab()
        {
            // Zeroes in place using nyCount and nxCount, which must match the current allocation
            // made by createDoubleMatrixMatlab.
            for (int a = 0; a < nyCount; a++)
            {
                for (int b = 0; b < nxCount; b++)
                {
                    matrix_real[a, b] = 0.0;
                    matrix_imag[a, b] = 0.0;
            
                    matrix_real_2[a, b] = 0.0;
                    matrix_imag_2[a, b] = 0.0;

                    matrix_check[a, b] = 0;
                    matrix_check_overflow[a, b] = 0;
                    matrix_check_u16[a, b] = 0;
                    matrix_check_overflow_u8[a, b] = 0;
                }
                averages_per_window[a] = 0;
                for (int c = 0; c < 3; c++)
                {
                    timestamp_io_edge_low[a, c, 0] = ulong.MinValue;
                    timestamp_io_edge_low[a, c, 1] = ulong.MinValue;
                    timestamp_io_edge_low[a, c, 2] = ulong.MinValue;
                    timestamp_io_edge_high[a, c, 0] = ulong.MinValue;
                    timestamp_io_edge_high[a, c, 1] = ulong.MinValue;
                    timestamp_io_edge_high[a, c, 2] = ulong.MinValue;
                }
                timestamp_start_acq[a] = ulong.MinValue;
                timestamp_start_trep[a] = ulong.MinValue;
            }
        }

        private void calcAllCorFactors()
        {
            // For each rate i from 4 to 8191 the divisor is (i*M)^N / 2^ceil(N*log2(i*M)) times
            // 2^45. The ratio part lies between one half and one.
            int M = DECIMATOR_M_DELAY;
            int N = DECIMATOR_N_STAGES;
            double factor = 1.0;
            double Fn = (Math.Pow(2.0, 15.0) * Math.Pow(2.0, 30.0));
            // only used in the 20190123 mode:
            double N_20190123 = 6.0;
            double M_20190123 = 1;

            for (int i = 4; i < LOOK_UP_DECIMATION.Length; i++)
            {
                factor = 1.0 * i;
                // With N = 4, M = 1 and i = 5 this gives 625 / 2^10 = 0.6103515625 of 2^45. The
                // 20190123 table, with N = 6, gives 15625 / 2^14 = 0.95367431640625.
                LOOK_UP_DECIMATION[i] = (Math.Pow(factor * M,N)/Math.Pow(2.0,Math.Ceiling(N * Math.Log(factor*M,2))))*Fn;
                LOOK_UP_DECIMATION_20190123[i] = (Math.Pow(factor * M_20190123, N_20190123) / Math.Pow(2.0, Math.Ceiling(N_20190123 * Math.Log(factor * M_20190123, 2)))) * Fn;
            }
            // Rates 0 to 3 get a divisor of 1.0 and leave those rows unscaled. Because the loop
            // starts at 4, log2 of 0 never enters the formula.
            LOOK_UP_DECIMATION[0] = 1.0;
            LOOK_UP_DECIMATION[1] = 1.0;
            LOOK_UP_DECIMATION[2] = 1.0;
            LOOK_UP_DECIMATION[3] = 1.0;
            LOOK_UP_DECIMATION_20190123[0] = 1.0;
            LOOK_UP_DECIMATION_20190123[1] = 1.0;
            LOOK_UP_DECIMATION_20190123[2] = 1.0;
            LOOK_UP_DECIMATION_20190123[3] = 1.0;
            LOOK_UP_READY = true;
        }

        private void makeDoubleOutOf128bit(ushort[] acq_data)
        {
            // The first chunk after createDoubleMatrixMatlab restarts position tracking and the
            // debug capture from zero.
            if (initValues == true)
            {
                ReceiverMessage = "";
                lastx = 0;
                lasty = 0;
                xx = 0;
                yy = 0;
                last_newy = 0;
                initValues = false;
                debugIndex = 0;
            }
            // Three paths: decoded non-empty chunks, decoded empty chunks (completion check only)
            // and raw mode.
            if (recMode != ReceiveMode.RawData && acq_data.Length != 0)
            {
                double decimator_scaling = 1.0;
                double shiftedValueA;
                double shiftedValueB;
                double shiftedValueC = 0.0;
                double shiftedValueD = 0.0;
                int originalx;
                int originaly;
                int n;
                int m = 0;
                int datamode;
                int overflow;
                int xlimit = 0;
                // Rounds each row's rate to a look-up index. Math.Round defaults to banker's
                // rounding, so 2.5 becomes 2 and 3.5 becomes 4.
                int[] tempArrayExt = new int[DecimationRate.Length];
                for (int i = 0; i < tempArrayExt.Length; i++)
                {
                    tempArrayExt[i] = (int) Math.Round(DecimationRate[i]);
                }
                if (matlab_matrix_initialized == true)
                {
                    if (DebugEnable)
                    {
                        // A chunk is copied into data_debug only if it fits completely. A chunk
                        // that would overflow the buffer is skipped whole.
                        if (debugIndex + acq_data.Length < data_debug.Length)
                        {
                            for (int debugCounter = 0; debugCounter < acq_data.Length; debugCounter++)
                            {
                                data_debug[debugIndex] = acq_data[debugCounter];
                                debugIndex++;
                            }
                        }
                    }
                    if (recMode == ReceiveMode.FPGA_Firmware_20221129)
                    {
                        // Records are eight words long; the loop steps by 8 through the i += 7 in
                        // each branch plus the loop's i++. A trailing part shorter than eight
                        // words is ignored: for 20 words, records start at 0 and 8, and words 16
                        // to 19 are skipped.
                        for (int i = 0; i < acq_data.Length - 7; i++)
                        {
                            // Header word layout: bit 15 is the timestamp flag, bit 12 the
                            // overflow flag, bits 8 to 11 the datamode. Its low byte carries the
                            // upper part of the row index.
                            int timestampInformation = (0x8000 & acq_data[i]) >> 15;
                            overflow = (0x1000 & acq_data[i]) >> 12;
                            datamode = (0x0F00 & acq_data[i]) >> 8;
                            // Timestamp records exist only for datamodes 4 to 7. A set flag in
                            // datamodes 0 to 3 leaves the record decoded as data.
                            if (timestampInformation == 1 && (datamode == 4 || datamode == 5 || datamode == 6 || datamode == 7))
                            {
                                // timestamp in packet
                                n = ((acq_data[i] & 0xFF) << 4) + ((0xFF00 & acq_data[i + 1]) >> 8);
                                if (n < timestamp_start_trep.Length) // both arrays should have the same length, but in any case test this
                                {
                                    // Here the overflow bit selects the record kind. Clear means
                                    // start timestamps; set means an I/O edge pair.
                                    if (overflow == 0)
                                    {
                                        // Each timestamp is 48 bits built from three words, high
                                        // word first. Words 0x0001, 0x0002, 0x0003 give 4294967296
                                        // + 131072 + 3 = 4295098371.
                                        timestamp_start_acq[n] = (ulong) acq_data[i + 2]*4294967296 +
                                                                 (uint) (acq_data[i + 3]*65536) +
                                                                 (uint) (acq_data[i + 4] & 0xFFFF);
                                        timestamp_start_trep[n] = (ulong) acq_data[i + 5]*4294967296 +
                                                                  (uint) (acq_data[i + 6]*65536) +
                                                                  (uint) (acq_data[i + 7] & 0xFFFF);
                                    }
                                    else
                                    {
                                        // The low byte of the second word names the edge slot:
                                        // bits 4 to 7 give the input index and bits 0 to 3 the
                                        // axis. Either value at 3 or above ends the decode with an
                                        // exception.
                                        int a = (0xF0 & acq_data[i + 1]) >> 4;
                                        int b = (0x0F & acq_data[i + 1]);
                                        if (b >= 3 || a >= 3)
                                        {
                                            throw new System.ArgumentException("Timestamp index out of range x=" +
                                                                               b + ", y=" + a + ".");
                                        }
                                        timestamp_io_edge_high[n, a, b] = (ulong) acq_data[i + 2]*4294967296 +
                                                                          (uint) (acq_data[i + 3]*65536) +
                                                                          (uint) (acq_data[i + 4] & 0xFFFF);
                                        timestamp_io_edge_low[n, a, b] = (ulong) acq_data[i + 5]*4294967296 +
                                                                         (uint) (acq_data[i + 6]*65536) +
                                                                         (uint) (acq_data[i + 7] & 0xFFFF);
                                    }
                                }
                                i += 7;
                            }
                            else
                            {
                                // normal ACQ data
                                originaly = ((acq_data[i] & 0xFF) << 4) + ((0xF000 & acq_data[i + 1]) >> 12);
                                // The row index is 12 bits, 8 from the header's low byte and 4
                                // from the top of the second word. The column is the second word's
                                // low 12 bits, so both wrap after 4095.
                                originalx = 0xFFF & acq_data[i + 1];
                                // Rebuilds coordinates beyond 12 bits. xx counts column wraps
                                // within a row and resets on a row change; yy counts row wraps. A
                                // -1 left by the end-of-row check makes the next record restart at
                                // 0 instead of counting a wrap: with nxCount = 4096, column 4095
                                // ends the row, and the following column 0 gives n = 0, not 4096.
                                if (lasty != originaly)
                                {
                                    xx = 0;
                                }
                                else if (lastx == 0xFFF && originalx == 0 && xx >= 0)
                                {
                                    xx += 1;
                                }
                                else if (xx == -1)
                                {
                                    xx = 0;
                                }
                                if (lasty == 0xFFF && originaly == 0 && yy >= 0)
                                {
                                    yy += 1;
                                }
                                else if (yy == -1)
                                {
                                    yy = 0;
                                }
                                lastx = originalx;
                                lasty = originaly;
                                // Full coordinates are n = xx * 4096 + column and m = yy * 4096 +
                                // row. For example, xx = 1 and column 5 give n = 4101.
                                n = xx*4096 + originalx;
                                m = yy*4096 + originaly;
                                // Datamodes 2 and 6 carry two columns per record, and 3 and 7
                                // carry four, so the last record index in a row is nxCount/2 - 1
                                // or nxCount/4 - 1. For nxCount = 100 and datamode 3 it is 24.
                                // Other datamodes keep the previous record's limit.
                                if (datamode == 0 || datamode == 1 || datamode == 4 || datamode == 5)
                                {
                                    xlimit = nxCount - 1;
                                }
                                else if (datamode == 2 || datamode == 6)
                                {
                                    xlimit = nxCount/2 - 1;
                                }
                                else if (datamode == 3 || datamode == 7)
                                {
                                    xlimit = nxCount/4 - 1;
                                }
                                // Reaching the limit marks the row finished, and on the last row
                                // the frame as well, so the next record starts again at xx = 0 and
                                // yy = 0.
                                if (n >= xlimit)
                                {
                                    xx = -1;
                                    if (m >= nyCount - 1)
                                    {
                                        yy = -1;
                                    }
                                }
                                last_newy = m;
                                // Each arrival at column 0 begins a new pass over that row, so
                                // averages_per_window counts passes per row.
                                if (n == 0 && m < nyCount)
                                {
                                    averages_per_window[m] += 1;
                                }
                                // Rows without a decimation rate are divided by -1.0, which only
                                // flips the sign.
                                decimator_scaling = -1.0;
                                if (m < tempArrayExt.Length)
                                {
                                    decimator_scaling = LOOK_UP_DECIMATION[tempArrayExt[m]];
                                }
                                // Datamodes 0 and 4 hold two 48-bit signed values: A in words 2 to
                                // 4 and B in words 5 to 7, with the top word read as a signed
                                // short.
                                if ((datamode == 0 || datamode == 4))
                                {
                                    shiftedValueA = ((short)acq_data[i + 2] * 4.294967296E9 + acq_data[i + 3] * 65536.0 +
                                                              (acq_data[i + 4] & 0xFFFF))/decimator_scaling;
                                    shiftedValueB = ((short)acq_data[i + 5] * 4.294967296E9 + acq_data[i + 6] * 65536.0 +
                                                              (acq_data[i + 7] & 0xFFFF))/decimator_scaling;
                                }
                                else
                                {
                                    // Other datamodes pack four 24-bit signed values into the same
                                    // six words. A is word 2 plus the high byte of word 3. C's top
                                    // 16 bits are word 3's low byte and word 4's high byte, with
                                    // word 4's low byte below them; B and D come likewise from
                                    // words 5 to 7. Each value sits in the top 24 bits of the
                                    // 48-bit range, and 8388608 (2^23, half the 2^24 step of the
                                    // absent low bits) is added.
                                    shiftedValueA = ((short)acq_data[i + 2] * 4.294967296E9 + (acq_data[i + 3] & 0xFF00) * 65536.0 + 8388608.0)/decimator_scaling;
                                    shiftedValueC = ((short)(((acq_data[i + 3] & 0x00FF) << 8) + ((acq_data[i + 4] & 0xFF00) >> 8)) * 4.294967296E9 +
                                                       ((acq_data[i + 4] & 0x00FF) << 8) * 65536.0 + 8388608.0)/decimator_scaling;
                                    shiftedValueB = ((short)acq_data[i + 5] * 4.294967296E9 + (acq_data[i + 6] & 0xFF00) * 65536.0 + 8388608.0)/decimator_scaling;
                                    shiftedValueD = ((short)(((acq_data[i + 6] & 0x00FF) << 8) + ((acq_data[i + 7] & 0xFF00) >> 8)) * 4.294967296E9 +
                                                       ((acq_data[i + 7] & 0x00FF) << 8)*65536.0 + 8388608.0)/decimator_scaling;
                                }
                                if ((datamode == 0 || datamode == 4))
                                {
                                    // Cells outside the matrix are dropped, but sample_count still
                                    // counts the record in datamodes 0, 1, 4 and 5.
                                    if (m < nyCount && n < nxCount)
                                    {
                                        matrix_real[m, n] += shiftedValueA;
                                        matrix_imag[m, n] += shiftedValueB;
                                        matrix_check[m, n] += 1;
                                        matrix_check_overflow[m, n] += overflow;
                                        matrix_check_u16[m, n] += 1;
                                        matrix_check_overflow_u8[m, n] += (byte) overflow;
                                    }
                                    sample_count += 1;
                                }
                                else if ((datamode == 1 || datamode == 5))
                                {
                                    if (m < nyCount && n < nxCount)
                                    {
                                        matrix_real[m, n] += shiftedValueA;
                                        matrix_imag[m, n] += shiftedValueB;
                                        matrix_real_2[m, n] += shiftedValueC;
                                        matrix_imag_2[m, n] += shiftedValueD;
                                        matrix_check[m, n] += 1;
                                        matrix_check_overflow[m, n] += overflow;
                                        matrix_check_u16[m, n] += 1;
                                        matrix_check_overflow_u8[m, n] += (byte) overflow;
                                    }
                                    sample_count += 1;
                                }
                                else if ((datamode == 2 || datamode == 6))
                                {
                                    // Two consecutive columns per record: A and B go to column 2n,
                                    // C and D to column 2n+1. The record is dropped unless both
                                    // columns fit.
                                    if (m < nyCount && n*2 + 1 < nxCount)
                                    {
                                        // first step
                                        matrix_real[m, n*2] += shiftedValueA;
                                        matrix_imag[m, n*2] += shiftedValueB;
                                        // second step
                                        matrix_real[m, n*2 + 1] += shiftedValueC;
                                        matrix_imag[m, n*2 + 1] += shiftedValueD;

                                        matrix_check[m, n*2] += 1;
                                        matrix_check[m, n*2 + 1] += 1;
                                        matrix_check_overflow[m, n*2] += overflow;
                                        matrix_check_overflow[m, n*2 + 1] += overflow;

                                        matrix_check_u16[m, n*2] += 1;
                                        matrix_check_u16[m, n*2 + 1] += 1;
                                        matrix_check_overflow_u8[m, n*2] += (byte) overflow;
                                        matrix_check_overflow_u8[m, n*2 + 1] += (byte) overflow;

                                        sample_count += 2;
                                    }
                                }
                                else if ((datamode == 3 || datamode == 7))
                                {
                                    // Four real-only columns per record, in the order A, C, B, D.
                                    // matrix_imag is not written in these datamodes.
                                    if (m < nyCount && n*4 + 3 < nxCount)
                                    {
                                        // First step
                                        matrix_real[m, n*4] += shiftedValueA;
                                        // second step
                                        matrix_real[m, n*4 + 1] += shiftedValueC;
                                        // third step
                                        matrix_real[m, n*4 + 2] += shiftedValueB;
                                        // fourth step
                                        matrix_real[m, n*4 + 3] += shiftedValueD;

                                        matrix_check[m, n*4] += 1;
                                        matrix_check[m, n*4 + 1] += 1;
                                        matrix_check[m, n*4 + 2] += 1;
                                        matrix_check[m, n*4 + 3] += 1;
                                        matrix_check_overflow[m, n*4] += overflow;
                                        matrix_check_overflow[m, n*4 + 1] += overflow;
                                        matrix_check_overflow[m, n*4 + 2] += overflow;
                                        matrix_check_overflow[m, n*4 + 3] += overflow;

                                        matrix_check_u16[m, n*4] += 1;
                                        matrix_check_u16[m, n*4 + 1] += 1;
                                        matrix_check_u16[m, n*4 + 2] += 1;
                                        matrix_check_u16[m, n*4 + 3] += 1;
                                        matrix_check_overflow_u8[m, n*4] += (byte) overflow;
                                        matrix_check_overflow_u8[m, n*4 + 1] += (byte) overflow;
                                        matrix_check_overflow_u8[m, n*4 + 2] += (byte) overflow;
                                        matrix_check_overflow_u8[m, n*4 + 3] += (byte) overflow;

                                        sample_count += 4;
                                    }
                                }
                                i += 7;
                            }
                        }
                    }
                    else if (recMode == ReceiveMode.FPGA_Firmware_20190123)
                    {
                        // This layout has no header flags. Word 0 is the full 16-bit row and word
                        // 1 the full 16-bit column, so wraps happen after 65535; each record holds
                        // two 48-bit values, A and B. The step is again 8 words.
                        for (int i = 0; i < acq_data.Length - 7; i += 7, i++)
                        {
                            // normal ACQ data
                            originaly = acq_data[i];
                            originalx = acq_data[i + 1];
                            if (lasty != originaly)
                            {
                                xx = 0;
                            }
                            else if (lastx == 65535 && originalx == 0 && xx >= 0)
                            {
                                xx += 1;
                            }
                            else if (xx == -1)
                            {
                                xx = 0;
                            }
                            if (lasty == 65535 && originaly == 0 && yy >= 0)
                            {
                                yy += 1;
                            }
                            else if (yy == -1)
                            {
                                yy = 0;
                            }
                            lastx = originalx;
                            lasty = originaly;
                            n = originalx + xx*65536;
                            m = 65536*yy + originaly;
                            // Here the row always ends at column nxCount - 1, whatever the data.
                            if (n >= nxCount - 1)
                            {
                                xx = -1;
                                if (m >= nyCount - 1)
                                {
                                    yy = -1;
                                }
                            }
                            last_newy = m;
                            if (n == 0 && m < nyCount)
                            {
                                averages_per_window[m] += 1;
                            }
                            decimator_scaling = -1.0;
                            if (m < tempArrayExt.Length)
                            {
                                // Uses the table built with this layout's fixed N and M.
                                decimator_scaling = LOOK_UP_DECIMATION_20190123[tempArrayExt[m]];
                            }
                            shiftedValueA = ((short)acq_data[i + 2]*4.294967296E9 + acq_data[i + 3]*65536.0 +
                                                      (acq_data[i + 4]))/decimator_scaling;
                            shiftedValueB = ((short)acq_data[i + 5]*4.294967296E9 + acq_data[i + 6]*65536.0 +
                                                      (acq_data[i + 7]))/decimator_scaling;

                            // This layout has no overflow flag, so the overflow matrices are left
                            // untouched.
                            if (m < nyCount && n < nxCount)
                            {
                                matrix_real[m, n] += shiftedValueA;
                                matrix_imag[m, n] += shiftedValueB;
                                matrix_check[m, n] += 1;
                                matrix_check_u16[m, n] += 1;
                            }
                            // Counts every record, including those outside the matrix.
                            sample_count++;
                        }
                    }
                    // Completion needs three things: a packet end in this chunk, the chunk's last
                    // data record on the final row (m stays 0 if the chunk held none), and the
                    // final row's pass count exactly equal to Averages. With Averages = 4, the
                    // fourth pass over the last row completes the acquisition.
                    if (packetEndReceived)
                    {
                        if (m >= nyCount - 1 && averages_per_window[nyCount - 1] == _averages)
                        {
                            receivedDoneComplete = true;
                        }
                    }
                }
            }
            else if (recMode != ReceiveMode.RawData && acq_data.Length == 0)
            {
                // An empty chunk can only complete the acquisition. It relies on last_newy, the
                // last row seen in earlier chunks, and with zero rows any packet end completes it.
                if (packetEndReceived)
                {
                    if (nyCount > 0)
                    {
                        if (last_newy >= nyCount - 1 && averages_per_window[nyCount - 1] == _averages)
                        {
                            receivedDoneComplete = true;
                        }
                    }
                    else
                    {
                        receivedDoneComplete = true;
                    }
                }
            }
            else
            {
                // Raw mode: every word is a signed 16-bit sample. A sample at either end of the
                // range, 32767 or -32768, is marked as overflow.
                short data = 0;
                if (acq_data.Length != 0)
                {
                    for (int i = 0; i < acq_data.Length; i++)
                    {
                        // signed integer
                        data = (short) acq_data[i];
                        raw_data_list.Add(data);
                        if (data == 32767 || data == -32768)
                        {
                            raw_overflow_list.Add(1);
                        }
                        else
                        {
                            raw_overflow_list.Add(0);
                        }
                    }
                }
                // At a packet end, everything collected since the previous one moves out. data_raw
                // gets the samples, matrix_check_overflow becomes a single row of their overflow
                // flags, and both lists are emptied for the next block.
                if (packetEndReceived)
                {
                    sample_count = (uint) raw_data_list.Count;
                    data_raw = raw_data_list.ToArray();
                    raw_data_list.Clear();
                    matrix_check_overflow = new int[1, raw_overflow_list.Count];
                    byte[] tempArrayOverflow = raw_overflow_list.ToArray();
                    raw_overflow_list.Clear();
                    for (int i = 0; i < tempArrayOverflow.Length; i++)
                    {
                        matrix_check_overflow[0, i] = tempArrayOverflow[i];
                    }
                    receivedDoneComplete = true;
                }
            }
        }

        /// <summary>
        /// Fires at most once until a caller sets Unlock_OnDataReceivedAverage back to true.
        /// </summary>
        protected virtual void OnDataReceivedAverage(EventArgs e)
        {
            if (DataReceivedAverage != null && Unlock_OnDataReceivedAverage)
            {
                if (Unlock_OnDataReceivedAverage)
                {
                    Unlock_OnDataReceivedAverage = false;
                }
                DataReceivedAverage(this,e);
            }
        }

        /// <summary>
        /// Uses the same one-shot latch as the average event. Process calls this on exit when the
        /// last chunk carried a packet end.
        /// </summary>
        protected virtual void OnDataReceivedPacketEnd(EventArgs e)
        {
            if (DataReceivedPacketEnd != null && Unlock_OnDataReceivedPacketEnd)
            {
                Unlock_OnDataReceivedPacketEnd = false;
                DataReceivedPacketEnd(this, e);
            }
        }

        /// <summary>
        /// Raised from the worker thread, so handlers run there rather than on the thread that
        /// started reception.
        /// </summary>
        protected virtual void OnDataReceived(EventArgs e)
        {
            if (DataReceived != null)
            {
                DataReceived(this, e);
            }
        }

        public void extractArrayToFile_DebugIndex(string filename)
        {
            // Zeroes the matrices first because the dump re-accumulates matrix_check and
            // matrix_check_overflow from the captured words. It then writes the debugIndex words
            // captured so far.
            clearDoubleMatrixMatlab();
            extractArrayToFile(filename, data_debug, debugIndex);
        }
        public void extractArrayToFile_DebugIndex(string filename, ushort[] data)
        {
            // Dumps the given words, but only up to the count captured into data_debug.
            extractArrayToFile(filename, data, debugIndex);
        }
        public void extractArrayToFile(string filename, ushort[] data)
        {
            extractArrayToFile(filename, data, data.Length);
        }
        /// <summary>
        /// Writes one text line per eight-word record: the eight words as four-digit hex, with len
        /// for any word past the array end, followed by the decoded coordinates and flags.
        /// </summary>
        public void extractArrayToFile(string filename, ushort[] data, int datalength)
        {
            using StreamWriter file = new StreamWriter(filename);
            string valueHex = "";
            int newy = 0;
            int newx = 0;
            // Reuses and resets the decoder's own tracking fields xx, yy, lastx, lasty and
            // last_newy. After a dump, the decoder's position tracking therefore starts from zero.
            yy = 0;
            xx = 0;

            int overflow = 0;
            int datamode = 0;

            int n = 0;
            int m = 0;
            lasty = 0;
            lastx = 0;
            last_newy = 0;
            int xlimit = 0;
            // Steps through eight-word records and stops at datalength or at the array end,
            // whichever comes first.
            for (int i = 0; i < datalength && i < data.Length; i+=8)
            {
                valueHex = "";
                for (int k = 0; k < 8; k++)
                {
                    if (i + k < data.Length)
                    {
                        valueHex += Convert.ToString(data[i + k], 16).PadLeft(4, '0');
                    }
                    else
                    {
                        valueHex += " len";
                    }
                }

                overflow = (0x1000 & data[i]) >> 12;
                datamode = (0x0F00 & data[i]) >> 8;

                // This reads data[i + 1] without checking its bounds, so the data must hold whole
                // 8-word records.
                newy = ((data[i] & 0xFF) << 4) + ((0xF000 & data[i + 1]) >> 12);
                newx = 0xFFF & data[i + 1];
                // Uses the same wrap tracking and row limits as the 20221129 decoder, but
                // timestamp records are not told apart and are decoded as data.
                if (lasty != newy)
                {
                    xx = 0;
                }
                else if (lastx == 0xFFF && newx == 0 && xx >= 0)
                {
                    xx += 1;
                }
                else if (xx == -1)
                {
                    xx = 0;
                }
                if (lasty == 0xFFF && newy == 0 && yy >= 0)
                {
                    yy += 1;
                }
                else if (yy == -1)
                {
                    yy = 0;
                }
                n = xx*4096 + newx;
                m = yy*4096 + newy;
                if (datamode == 0 || datamode == 1 || datamode == 4 || datamode == 5)
                {
                    xlimit = nxCount - 1;
                }
                else if (datamode == 2 || datamode == 6)
                {
                    xlimit = nxCount/2 - 1;
                }
                else if (datamode == 3 || datamode == 7)
                {
                    xlimit = nxCount/4 - 1;
                }
                if (n >= xlimit)
                {
                    xx = -1;
                    if (m >= nyCount - 1)
                    {
                        yy = -1;
                    }
                }
                int matrix_check_written = 0;
                // Only datamodes 0, 2 and 6 add to the check matrices here. matrix_check_written
                // shows 1 when a record landed inside the matrix.
                if (datamode == 0)
                {
                    if (m < nyCount && n < nxCount)
                    {
                        matrix_check[m, n] += 1;
                        matrix_check_overflow[m, n] += overflow;
                        matrix_check_written++;
                    }
                }
                else if (datamode == 2 || datamode == 6)
                {
                    if (m < nyCount && n*2 + 1 < nxCount)
                    {
                        matrix_check[m, n*2] += 1;
                        matrix_check[m, n*2 + 1] += 1;
                        matrix_check_overflow[m, n*2] += overflow;
                        matrix_check_overflow[m, n*2 + 1] += overflow;
                        matrix_check_written++;
                    }
                }
                // The printed lastx and lasty still hold the previous record's coordinates,
                // because they are updated only after the line is written.
                file.WriteLine(
                    valueHex +
                    " newx=" + n.ToString().PadLeft(6) +
                    " newy=" + m.ToString().PadLeft(6) +
                    " lasty=" + lasty.ToString().PadLeft(6) +
                    " y=" + newy.ToString().PadLeft(6) +
                    " lastx=" + lastx.ToString().PadLeft(6) +
                    " x=" + newx.ToString().PadLeft(6) +
                    " yy=" + yy.ToString().PadLeft(6) +
                    " xx=" + xx.ToString().PadLeft(6) +
                    " overflow=" + overflow.ToString() +
                    " datamode=" + datamode.ToString() +
                    " matrix_check_written=" + matrix_check_written.ToString());
                lastx = newx;
                lasty = newy;
                last_newy = m;
            }
            file.Close();
        }
    }
}
