/*
 * Drives MTalker, which ties a PROMRDevice, its monitor, sequencer and receiver to one device
 * serial, and also drives a Transmitter on its own. Sequence commands are checked as words written
 * to endpoint 2 and control words as words on endpoint 4. Receiver data is queued on endpoint 6
 * and awaited through the DataReceived event for up to five seconds. Each MTalker built here has
 * DestructorPowersOff cleared right after construction and is disposed at the end of its test.
 */
using System;
using System.Linq;
using System.Threading;
using Communication;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Xunit;

namespace Tests
{
    public class TalkerTests : UsbTest
    {
        [Fact]
        public void SessionJoinsDeviceAndParts()
        {
            Plug("PROMR-20221129");
            MTalker talker = new MTalker("PROMR-20221129");
            talker.DestructorPowersOff = false;
            Assert.Equal("PROMR-20221129", talker.myDevice.DeviceSerial);
            Assert.Equal("PROMR-20221129", talker.myMon.DeviceSerial());
            // The default divisor is 4, and setting it on the talker reaches the sequencer.
            Assert.Equal(4, talker.clockDivisor);
            talker.clockDivisor = 6;
            Assert.Equal(6, talker.mySequency.clockDivisor);
            Assert.True(talker.myRX.DataReceivedEnabled);

            Plug("PROMR-2");
            // ReInit moves the session to another serial, which the monitor then reports.
            talker.ReInit("PROMR-2");
            Assert.Equal("PROMR-2", talker.myMon.DeviceSerial());
            talker.Dispose();
            Assert.Null(talker.myDevice.myMRDevice);

            // The second constructor argument sets the clock divisor.
            MTalker slow = new MTalker("PROMR-2", 8);
            slow.DestructorPowersOff = false;
            Assert.Equal(8, slow.clockDivisor);
            slow.Dispose();
        }

        private MTalker Open(out StandInDevice console)
        {
            console = Plug("PROMR-20221129");
            MTalker talker = new MTalker("PROMR-20221129");
            talker.DestructorPowersOff = false;
            return talker;
        }

        [Fact]
        public void RunSequenceAndAcquire()
        {
            MTalker talker = Open(out StandInDevice console);
            // Indexed by loop, with one window per loop that is open from 1 ms to 2 ms.
            MRIUnit.HFAcquisition acq = new MRIUnit.HFAcquisition(2, 1);
            for (int loop = 0; loop < 2; loop++)
            {
                acq.Elements[loop] = 1;
                acq.StartTime[loop, 0] = 1e-3;
                acq.StopTime[loop, 0] = 2e-3;
            }
            talker.mySequency.passHFAcquisitions(acq);
            talker.mySequency.createSequency();
            talker.myRX.createDoubleMatrixMatlab(2, 2);
            talker.myRX.DecimationRate = new double[] { 0, 0 };
            // Each record lands in the matrices at the position given by its second and third
            // arguments. 0x123456789A checks that a value wider than 32 bits comes through as a
            // double.
            console.GiveEp6(Bytes(ReceiverTests.Record(0, 0, 0, 1, -1)
                .Concat(ReceiverTests.Record(0, 0, 1, 2, -2))
                .Concat(ReceiverTests.Record(0, 1, 0, 3, -3))
                .Concat(ReceiverTests.Record(0, 1, 1, 0x123456789A, -0x123456789A)).ToArray()));
            // Both events are hooked before the run starts so neither signal can be missed, and by
            // the time DataReceived fires the packet end must already be signalled.
            ManualResetEventSlim received = new ManualResetEventSlim();
            ManualResetEventSlim packetEnd = new ManualResetEventSlim();
            talker.myRX.DataReceived += (s, e) => received.Set();
            talker.myRX.DataReceivedPacketEnd += (s, e) => packetEnd.Set();

            talker.StartReceiverAndSend();

            Assert.True(received.Wait(5000));
            Assert.True(packetEnd.IsSet);
            // The sequence's whole command array is written to endpoint 2.
            Assert.Equal(talker.mySequency.getCommandArray(), console.Words(WriteEndpointID.Ep02));
            Assert.Equal(new double[,] { { 1, 2 }, { 3, 0x123456789A } }, talker.myRX.matrix_real);
            Assert.Equal(new double[,] { { -1, -2 }, { -3, -0x123456789A } }, talker.myRX.matrix_imag);
            // Each cell got exactly one record, so every check count and average is 1.
            Assert.Equal(new[,] { { 1, 1 }, { 1, 1 } }, talker.myRX.matrix_check);
            Assert.Equal(new[] { 1, 1 }, talker.myRX.averages_per_window);
            Assert.True(talker.myRX.receivedDone);
            Assert.Contains("myRX.receivedDone=True", talker.getMessage());
            talker.Dispose();
        }

        [Fact]
        public void SendPassedAndOwnCommands()
        {
            MTalker talker = Open(out StandInDevice console);
            // Receive mode 4 keeps the incoming words as raw shorts in data_raw.
            talker.myRX.recMode = 4;
            ushort[] commands = { 0xFF45, 1, 2, 3 };
            ManualResetEventSlim received = new ManualResetEventSlim();
            talker.myRX.DataReceived += (s, e) => received.Set();

            console.GiveEp6(Bytes(5, 6));
            // passCommandsToSend keeps its own copy: zeroing commands[0] afterwards does not
            // change the 0xFF45 that is sent.
            talker.passCommandsToSend(ref commands);
            commands[0] = 0;
            talker.StartReceiverAndSendPassedCommands();
            Assert.True(received.Wait(5000));
            Assert.Equal(new ushort[] { 0xFF45, 1, 2, 3 }, console.Words(WriteEndpointID.Ep02));
            Assert.Equal(new short[] { 5, 6 }, talker.myRX.data_raw);

            received.Reset();
            console.GiveEp6(Bytes(7));
            // Passing the array directly sends its current contents, so the zero goes out after
            // the four words of the first run.
            talker.StartReceiverAndSend(ref commands);
            Assert.True(received.Wait(5000));
            Assert.Equal(new ushort[] { 0, 1, 2, 3 }, console.Words(WriteEndpointID.Ep02).Skip(4));
            Assert.Equal(new short[] { 7 }, talker.myRX.data_raw);
            talker.Dispose();
        }

        [Theory]
        [InlineData(4, new ushort[] { 0xFF45, 0, 0, 0 })]
        [InlineData(8, new ushort[] { 0xFF44, 0, 0, 1, 0xFF44, 0, 0, 2 })]
        public void AbortStopsAWaitingRun(int length, ushort[] abortWords)
        {
            MTalker talker = Open(out StandInDevice console);
            // No endpoint 6 data is queued, so the run keeps waiting until it is aborted.
            ushort[] commands = { 0xFF50, 0xFFFF, 0xFFFF, 0xFFFF };
            talker.StartReceiverAndSend(ref commands);
            Assert.True(SpinWait.SpinUntil(() => console.Ep2Writes.Count == 1, 5000));
            Assert.True(talker.myRX.processThread.IsAlive);

            // Length 4 takes the plain Abort path; otherwise Abort_RxFlush gets the given words.
            ushort[] abort = length == 4 ? new ushort[] { 0xFF44, 0, 0, 9 } : abortWords;
            if (length == 4) talker.Abort(abort); else talker.Abort_RxFlush(abort, false);

            // The receive thread must end within five seconds, and the run stays marked not done.
            Assert.True(talker.myRX.processThread.Join(5000));
            Assert.False(talker.myRX.receivedDone);
            // After the abort words come two 0xFF42 blocks on endpoint 2, and endpoint 4 gets the
            // same eight words as SysMonitor.AbortTransfers.
            Assert.Equal(abortWords.Concat(new ushort[] { 0xFF42, 0xFFFF, 0xFFFF, 0xFFFF, 0xFF42, 0xFFFF, 0xFFFF, 0xFFFF }),
                         console.Words(WriteEndpointID.Ep02).Skip(4));
            Assert.Equal(new ushort[] { 0xF103, 0x8001, 0xB004, 0x8000, 0xB004, 0x8000, 0xF103, 0x8000 },
                         console.Words(WriteEndpointID.Ep04));
            talker.Dispose();
        }

        [Fact]
        public void TransmitterSends()
        {
            StandInDevice console = Plug("PROMR-3");
            PROMRDevice device = new PROMRDevice("PROMR-3");
            // The Transmitter takes the device handle by reference without any MTalker.
            Transmitter tx = new Transmitter(ref device.myMRDevice);

            tx.TurnOn();
            Assert.Single(console.Ep2Writes);
            ushort[] turnOn = console.Words(WriteEndpointID.Ep02);
            // TurnOn sends all 44 words in one write; only the last eight are pinned down.
            Assert.Equal(44, turnOn.Length);
            Assert.Equal(new ushort[] { 0xFF33, 0xFFFF, 0xFFFF, 0xFFFF, 0xFF02, 0xFFFF, 0xFFFF, 0xFFFF }, turnOn.Skip(36));

            // A 64-bit command splits into four words, high word first.
            tx.sendCommand(0xFA01_0000_1234_5678);
            Assert.Equal(new ushort[] { 0xFA01, 0, 0x1234, 0x5678 }, console.Words(WriteEndpointID.Ep02).Skip(44));

            ushort[] words = { 1, 2, 3 };
            // The return value counts bytes: three words give 6.
            Assert.Equal(6, tx.sendCommand(ref words));
            Assert.True(tx.sentDone);

            ushort[] more = { 4, 5 };
            // The threaded send uses the words as passed, so zeroing more[0] afterwards still
            // leaves 4, 5 at offset 51, after TurnOn's 44, the command's 4 and words' 3.
            tx.Thread_sendCommand(ref more);
            more[0] = 0;
            Assert.True(SpinWait.SpinUntil(() => console.Ep2Writes.Count == 4, 5000));
            Assert.Equal(new ushort[] { 4, 5 }, console.Words(WriteEndpointID.Ep02).Skip(51));

            // Threaded sends that wait for the flag each send their own commands once.
            ushort[] first = { 7 };
            ushort[] second = { 8 };
            // Both threads hold while the flag is set and write in no fixed order once it clears,
            // so the words are sorted, making writes five and six.
            tx.Thread_sendCommandIsActive = true;
            tx.Thread_sendCommand(ref first);
            tx.Thread_sendCommand(ref second);
            Thread.Sleep(50);
            tx.Thread_sendCommandIsActive = false;
            Assert.True(SpinWait.SpinUntil(() => console.Ep2Writes.Count == 6, 5000));
            Assert.Equal(new ushort[] { 7, 8 }, console.Words(WriteEndpointID.Ep02).Skip(53).OrderBy(w => w));

            // A send that times out waiting sends nothing and reports it.
            tx.Thread_sendCommandTimeOut = 20;
            // With the short timeout the waiting thread gives up and stops; breakCount records it
            // and lastNumberOfCommandsSent stays 0.
            tx.Thread_sendCommandIsActive = true;
            tx.Thread_sendCommand(ref first);
            Assert.True(SpinWait.SpinUntil(() => tx.Thread_ThreadState() == "Stopped", 5000));
            Assert.Equal(new[] { 0, 1 }, new[] { tx.lastNumberOfCommandsSent, tx.breakCount });
            Assert.Equal(6, console.Ep2Writes.Count);
            tx.Thread_sendCommandIsActive = false;

            ushort[] list = { };
            // Appends the four 16-bit words of the 64-bit value, high word first.
            tx.addCommandToArray(ref list, 0x0001_0002_0003_0004);
            Assert.Equal(new ushort[] { 1, 2, 3, 4 }, list);
            // The two-array form appends the second array to the first in place. The three-array
            // form writes the join into the last array, using more as zeroed above.
            tx.combineUshortArrays(ref list, ref words);
            ushort[] joined = null;
            tx.combineUshortArrays(ref words, ref more, ref joined);
            Assert.Equal(new ushort[] { 1, 2, 3, 4, 1, 2, 3 }, list);
            Assert.Equal(new ushort[] { 1, 2, 3, 0, 5 }, joined);

            // After unplugging, the send fails reporting 0 of 6 bytes and clears sentDone.
            console.Unplug();
            Exception ex = Assert.Throws<Exception>(() => tx.sendCommand(ref words));
            Assert.Equal("Could not send data. (0/6)", ex.Message);
            Assert.False(tx.sentDone);
        }
    }
}
