/*
 * Puts words on the endpoint 6 of a StandInDevice and checks how Receiver decodes them into
 * matrices, timestamps and counters. Open plugs a console, opens it, and builds a Transmitter and
 * a Receiver on the same myMRDevice handle, then sizes the matrices and DecimationRate. Receive
 * queues the words, sends a command through the Transmitter and reads the words back with a
 * blocking call. The blocking tests keep DataReceivedEnabled off, while the event tests start
 * Thread_receiveSamples and wait for DataReceived. The DataRequest test feeds the process worker
 * directly through its queues and the shared reset event.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Communication;
using LibUsbDotNet;
using Xunit;

namespace Tests
{
    public class ReceiverTests : UsbTest
    {
        /// <summary>One 8-word record of format 20221129 with two 48-bit values.</summary>
        public static ushort[] Record(int mode, int row, int column, long a, long b, int overflow = 0)
        {
            // Word 0 holds overflow from bit 12 up, mode in bits 8 to 11 and the row's upper eight
            // bits. Word 1 holds the row's low four bits in bits 12 to 15 and the column below
            // them. For example, row 0x12 and column 5 give 0x0001 and 0x2005. Then a and b follow
            // as three big-endian words each.
            return new ushort[]
            {
                (ushort)((overflow << 12) | (mode << 8) | ((row >> 4) & 0xFF)), (ushort)(((row & 0xF) << 12) | column),
                (ushort)(a >> 32), (ushort)(a >> 16), (ushort)a, (ushort)(b >> 32), (ushort)(b >> 16), (ushort)b
            };
        }

        /// <summary>
        /// Open sets these fields and Receive uses them, so each test must call Open first.
        /// </summary>
        private StandInDevice _console;
        private Transmitter _tx;

        private Receiver Open(int rows, int columns)
        {
            _console = Plug("PROMR-RX");
            PROMRDevice device = new PROMRDevice("PROMR-RX");
            // The Transmitter and the Receiver take the same handle by ref, so both talk to the
            // one opened console.
            _tx = new Transmitter(ref device.myMRDevice);
            Receiver rx = new Receiver(ref device.myMRDevice);
            // This stays off for the blocking reads; the event tests turn it on before starting
            // the thread.
            rx.DataReceivedEnabled = false;
            rx.createDoubleMatrixMatlab(rows, columns);
            // One entry per row. Tests that recreate the matrix size it again.
            rx.DecimationRate = new double[rows];
            return rx;
        }

        /// <summary>The console sends the words after a command; the receiver reads them blocking.</summary>
        private int Receive(Receiver rx, params ushort[][] records)
        {
            // Each record is eight words, so the number of samples requested is the word count
            // divided by eight.
            ushort[] words = records.SelectMany(r => r).ToArray();
            _console.GiveEp6(Bytes(words));
            // The words are queued before the command is sent, so they are waiting when the
            // blocking read begins.
            _tx.sendCommand(0);
            return rx.receiveSamples(words.Length / 8, 1000);
        }

        [Fact]
        public void BlockingReadDecodesOneColumnModes()
        {
            Receiver rx = Open(1, 2);
            // The first record (mode 0, overflow 1, a = -5, b = 6) fills the real, imaginary and
            // overflow cells at [0,0].
            Assert.Equal(2, Receive(rx, Record(0, 0, 0, -5, 6, overflow: 1), Record(1, 0, 1, 0x0001_0203_0405, 0)));
            Assert.Equal(-5, rx.matrix_real[0, 0]);
            Assert.Equal(6, rx.matrix_imag[0, 0]);
            Assert.Equal(1, rx.matrix_check_overflow[0, 0]);
            // Mode 1: 24-bit halves, each centred by 2^23.
            Assert.Equal(0x0001_0200_0000 + 8388608.0, rx.matrix_real[0, 1]);
            // a = 0x000102_030405 splits into 0x000102 for matrix_real and 0x030405 for
            // matrix_real_2. Each half is shifted left 24 bits before the offset is added.
            Assert.Equal(0x0304_0500_0000 + 8388608.0, rx.matrix_real_2[0, 1]);
            // matrix_check holds 1 for each cell a record has written.
            Assert.Equal(new[,] { { 1, 1 } }, rx.matrix_check);
            Assert.Equal(2u, rx.sample_count);
            // With no records, zero samples are requested and 0 is returned.
            Assert.Equal(0, Receive(rx));
            // A single byte is less than one word, so the read decodes no sample.
            _console.GiveEp6(new byte[] { 1 });
            _tx.sendCommand(0);
            Assert.Equal(0, rx.receiveSamples(1, 1000));
        }

        [Fact]
        public void PackedModesFillTwoAndFourColumns()
        {
            Receiver rx = Open(2, 4);
            // Each 48-bit value holds two 24-bit values, each moved to the top and centred by 2^23.
            Receive(rx, Record(2, 0, 0, 0x000001_000002, 0x000003_000004), Record(2, 0, 1, 0, 0),
                        Record(3, 1, 0, 0x000001_000002, 0x000003_000004));
            double half = 8388608.0;
            // Mode 2 fills columns 2*column and 2*column+1: the halves of a go to matrix_real and
            // those of b to matrix_imag. The zero record at column 1 leaves columns 2 and 3
            // holding only the offset.
            Assert.Equal(new[] { (1 << 24) + half, (2 << 24) + half, half, half },
                         Enumerable.Range(0, 4).Select(c => rx.matrix_real[0, c]));
            Assert.Equal((4 << 24) + half, rx.matrix_imag[0, 1]);
            // Mode 3 puts all four halves into matrix_real columns 0 to 3 of its row.
            Assert.Equal(new[] { (1 << 24) + half, (2 << 24) + half, (3 << 24) + half, (4 << 24) + half },
                         Enumerable.Range(0, 4).Select(c => rx.matrix_real[1, c]));
            // sample_count counts decoded values: two per mode-2 record and four for the mode-3
            // record, so 2 + 2 + 4 = 8.
            Assert.Equal(8u, rx.sample_count);
            Assert.Equal(new[] { 1, 1 }, rx.averages_per_window);
        }

        [Fact]
        public void TimestampAndIOEdgeRecords()
        {
            Receiver rx = Open(2, 1);
            // The acquisition-start stamp is words 2 to 4 read as one 48-bit value, so
            // 0x0000_0001_0002 gives 65538. The repetition stamp is words 5 to 7, which gives 3.
            ushort[] timestamp = { 0x8400, 0x0100, 0, 1, 2, 0, 0, 3 };
            ushort[] edge = { 0x9400, 0x0112, 0, 0, 4, 0, 0, 5 };
            Receive(rx, timestamp, edge, Record(4, 1, 0, 7, 8));
            Assert.Equal(65538ul, rx.timestamp_start_acq[1]);
            Assert.Equal(3ul, rx.timestamp_start_trep[1]);
            Assert.Equal(4ul, rx.timestamp_io_edge_high[1, 1, 2]);
            Assert.Equal(5ul, rx.timestamp_io_edge_low[1, 1, 2]);
            Assert.Equal(7, rx.matrix_real[1, 0]);

            rx.prepareTimeStampIOEdgeArray();
            // The flattened array puts [1,1,2] at 2*(3*2) + 1*2 + 1 = 15, so the first index
            // varies fastest.
            Assert.Equal(4ul, rx.timestamp_io_edge_high_array[2 * 3 * 2 + 1 * 2 + 1]);

            ushort[] badEdge = { 0x9400, 0x0130, 0, 0, 0, 0, 0, 0 };
            // A record whose indexes fall outside the timestamp arrays throws ArgumentException
            // naming the decoded x and y.
            ArgumentException ex = Assert.Throws<ArgumentException>(() => Receive(rx, badEdge));
            Assert.Equal("Timestamp index out of range x=0, y=3.", ex.Message);
        }

        [Fact]
        public void ColumnsPast4095AndFormat20190123()
        {
            Receiver rx = Open(1, 4098);
            // After column 4095, the records that follow with columns 0 and 1 are placed at 4096
            // and 4097, so column 0 itself stays 0. The result depends on the order of the
            // records.
            Receive(rx, Record(0, 0, 4095, 1, 0), Record(0, 0, 0, 2, 0), Record(0, 0, 1, 3, 0));
            Assert.Equal(new double[] { 1, 2, 3 }, new[] { rx.matrix_real[0, 4095], rx.matrix_real[0, 4096], rx.matrix_real[0, 4097] });
            Assert.Equal(0, rx.matrix_real[0, 0]);

            // Format 20190123 takes the row and column from words 0 and 1 and reads a as a signed
            // value, so 0xFFFF_FFFF_FFFE gives -2.
            rx.recMode = ReceiveMode.FPGA_Firmware_20190123;
            // Recreating the matrix needs DecimationRate resized to the new row count.
            rx.createDoubleMatrixMatlab(2, 2);
            rx.DecimationRate = new double[2];
            Receive(rx, new ushort[] { 1, 1, 0xFFFF, 0xFFFF, 0xFFFE, 0, 0, 9 });
            Assert.Equal(-2, rx.matrix_real[1, 1]);
            Assert.Equal(9, rx.matrix_imag[1, 1]);
        }

        [Fact]
        public void EventModeCompletesAfterPacketEndAndAllAverages()
        {
            Receiver rx = Open(1, 1);
            rx.DataReceivedEnabled = true;
            rx.Averages = 2;
            rx.PacketEnds = 99;
            ManualResetEventSlim received = new ManualResetEventSlim();
            rx.DataReceived += (s, e) => received.Set();
            rx.Thread_receiveSamples();

            _console.GiveEp6(Bytes(Record(0, 0, 0, 10, 0)));
            _tx.sendCommand(0);
            // After the first record, the worker has run one loop, but DataReceived must not fire
            // while only one of the two averages has arrived.
            Assert.True(SpinWait.SpinUntil(() => rx.count_processLoopsData == 1, 5000));
            Assert.False(received.Wait(100));
            Assert.False(rx.receivedDone);

            _console.GiveEp6(Bytes(Record(0, 0, 0, 20, 0)));
            _tx.sendCommand(0);
            Assert.True(received.Wait(5000));
            Assert.True(rx.receivedDone && rx.receivedDoneComplete);
            // The two passes are summed into the cell (10 + 20 = 30), and averages_per_window
            // counts 2.
            Assert.Equal(30, rx.matrix_real[0, 0]);
            Assert.Equal(2, rx.averages_per_window[0]);
            rx.Dispose();
        }

        [Fact]
        public void RawModeCollectsSamplesAndOverflowRow()
        {
            Receiver rx = Open(1, 1);
            rx.recMode = ReceiveMode.RawData;
            rx.DataReceivedEnabled = true;
            ManualResetEventSlim received = new ManualResetEventSlim();
            rx.DataReceived += (s, e) => received.Set();
            rx.Thread_receiveSamples();

            // A full endpoint buffer of zeros is followed by three 16-bit words and one trailing
            // byte.
            _console.GiveEp6(new byte[USB_EP6_Size].Concat(Bytes(0x7FFF, 0x8000, 0xFFFF)).Append((byte)1).ToArray());
            _tx.sendCommand(0);
            Assert.True(received.Wait(5000));
            // Raw mode keeps each word as a signed short, so 0x7FFF, 0x8000 and 0xFFFF become
            // 32767, -32768 and -1. That gives half the buffer size plus three samples.
            Assert.Equal(USB_EP6_Size / 2 + 3, rx.data_raw.Length);
            Assert.Equal(new short[] { 32767, -32768, -1 }, rx.data_raw.Skip(USB_EP6_Size / 2));
            // The two full-scale values are flagged in the overflow row; -1 is not.
            Assert.Equal(new[] { 1, 1, 0 }, Enumerable.Range(USB_EP6_Size / 2, 3).Select(i => rx.matrix_check_overflow[0, i]));
            Assert.Equal(2, rx.count_onReceived);
            rx.Dispose();
        }

        [Fact]
        public void DataRequestWaitsForTheWorkersStep()
        {
            Receiver rx = Open(1, 1);
            rx.PacketEnds = 99;
            rx.Thread_receiveSamples();
            // Nothing is queued for the worker yet, so the first request returns straight away.
            Assert.True(rx.DataRequest());
            // One packet is queued by hand, with an entry in each of the three queues. Its 8 << 20
            // words give the worker a long decode.
            rx.queueACQData.Enqueue(new ushort[8 << 20]);
            rx.queuePacketCount.Enqueue(0);
            rx.queuePacketEndReceived.Enqueue(false);
            rx.DataReceivedDone();
            // The worker decodes the packet while the next request waits for it.
            Assert.True(rx.DataRequest());
            Assert.Equal(1, rx.count_processLoopsData);
            rx.DataReceivedDone();
            rx.abortProcessThread = true;
            // Setting abortProcessThread and then signalling the shared static event lets the
            // worker leave its loop, and Join confirms it ends within 5 s.
            Receiver._manualReset_ProcessLoop.Set();
            Assert.True(rx.processThread.Join(5000));
            // With the worker ended, a request returns at once.
            Assert.True(rx.DataRequest());
            rx.DataReceivedDone();
        }

        /// <summary>
        /// The read buffer size of endpoint 6, used to build full-buffer raw input.
        /// </summary>
        private const int USB_EP6_Size = LibUSB.USB_EP6.DefReadBufferSize;

        [Fact]
        public void TestMatrixAndDump()
        {
            Receiver rx = Open(2, 2);
            // createDoubleMatrix_TEST fills matrix_real row by row with 0, 1, 2, 3 and sets test
            // values in the timestamp arrays, such as 1120 at [1,1,1].
            rx.createDoubleMatrix_TEST(2, 2);
            Assert.Equal(new double[,] { { 0, 1 }, { 2, 3 } }, rx.matrix_real);
            Assert.Equal(1120ul, rx.timestamp_io_edge_low[1, 1, 1]);

            string file = Path.GetTempFileName();
            // Record(0,1,1,2,3) is written as the hex words 0000 1001 0000 0000 0002 0000 0000
            // 0003 with no separators, followed by the decoded x and y and the flags.
            rx.extractArrayToFile(file, Record(0, 1, 1, 2, 3));
            string line = File.ReadAllLines(file).Single();
            File.Delete(file);
            Assert.StartsWith("00001001000000000002000000000003 newx=     1 newy=     1", line);
            Assert.EndsWith("overflow=0 datamode=0 matrix_check_written=1", line);
        }
    }
}
