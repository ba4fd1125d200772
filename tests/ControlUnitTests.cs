/*
 * Tests for ControlUnit's pulse program builder. Each test feeds a Pulsprogramm with parts (HF
 * pulses, acquisition windows, gradients, digital IOs, preamplifier values, timing) and compares
 * the 64-bit commands it emits, or checks the ArgumentException and its message. Every expected
 * command has a register address in its top 16 bits, as PartStructures reads with w >> 48, and a
 * value below it. Times count in 8 ns ticks of a 125 MHz clock, so 1 ms is 125000 (0x1E848). Other
 * tests cover how repeated register writes are dropped, how programs and arrays are combined and
 * grown, the text dumps, and the helpers of the part structures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ControlUnit;
using Xunit;

namespace Tests
{
    public class ControlUnitTests
    {
        /// <summary>
        /// The start command, which the dumps decode as SetStartPulseProgramOn;
        /// RegisterReductionAndRepetitionCounts shows it is kept even when it repeats.
        /// </summary>
        private const ulong Start = 0xFF50_FFFF_FFFF_FFFF;

        [Fact]
        public void BuildAPulseProgram()
        {
            // One repetition: a start command, a 1 ms repetition time, a 1 ms command load time
            // and one channel 0 pulse from 1 us to 2 us, checked command by command after Compose.
            Pulsprogramm p = new Pulsprogramm();
            p.addCommand(Start);
            p.createRepetitionTimeData(1e-3);
            p.createCommandLoadTime(1e-3);
            HFPulses pulse = new HFPulses(1);
            pulse.StartTime[0] = 1e-6;
            pulse.StopTime[0] = 2e-6;
            pulse.Frequency[0] = 10e6;
            pulse.Phase[0] = 90;
            pulse.Power[0] = 50;
            pulse.AddChannel[0] = 1;
            pulse.BlankACQAfter[0] = 10e-6;
            p.createHFPulses(ref pulse);
            p.Compose();

            // The frequency word 10e6 * 2^32 / 125e6 = 343597383.68 is rounded up to 343597384
            // (0x147AE148) here, and the repetition time loses 10 ticks (80 ns) from 125000.
            Assert.Equal(new ulong[]
            {
                Start,
                0xFF30_0000_0001_E83E,      // (1 ms - 80 ns) / 8 ns = 124990
                0xFF31_0000_0001_E848,      // 125000
                0x3000_0000_0000_007D,      // 1 us = 125 ticks
                0x3200_0000_0000_00FA,
                0x3400_0000_147A_E148,      // 10 MHz * 2^32 / 125 MHz
                0x3600_0000_4000_0000,      // 90 degrees = 2^30
                0x3800_0000_4E21_8000,      // 50 % = 32768, channel 1 << 16, blank 1250 << 20
                0xF109_0000_0000_000F,      // 120 ns blank after
            }, p.getCommandArrayU64());
            // commandArray holds each 64-bit command as four 16-bit words, most significant first,
            // so 0xFF30_0000_0001_E83E becomes 0xFF30, 0, 1, 0xE83E.
            Assert.Equal(new ushort[] { 0xFF50, 0xFFFF, 0xFFFF, 0xFFFF, 0xFF30, 0, 1, 0xE83E }, p.commandArray.Take(8));
            // The per-repetition counts add up to the nine commands: 1 + 8.
            Assert.Equal(new[] { 1, 8 }, p.commandsPerTrepU64);
            Assert.Equal("20171017", p.getVersion());
        }

        [Fact]
        public void PulseChannelOneWithEndOffsetAndSwitchMode()
        {
            // Channel 1 moves the pulse registers from the 0x30 block to the 0x50 block; autoEnd
            // adds a second entry (sub-address 1) at 0x7_FFFF_FFFF ticks, the largest 35-bit time,
            // with power 0.
            Pulsprogramm p = new Pulsprogramm();
            HFPulses pulse = new HFPulses(1);
            pulse.Channel = 1;
            pulse.autoEnd = true;
            pulse.StartTime[0] = 2e-6;
            pulse.StopTime[0] = 3e-6;
            pulse.Power[0] = 100;
            pulse.Phase[0] = -90;
            pulse.PulseOffset = 1e-6;
            pulse.setPulseOffset = true;
            pulse.setSwitchMode = true;
            pulse.setNetworkMode = true;
            pulse.setNetworkForward = true;
            p.createHFPulses(ref pulse);
            ulong[] c = p.getCommandArrayU64();
            Assert.Equal(0x02F2_0000_0000_0003ul, c[0]);
            // Start 2 us is 250 ticks and stop 3 us is 375 (0x177); the end entry's start and stop
            // share the largest time.
            Assert.Equal(new ulong[] { 0x5000_0000_0000_00FA, 0x5001_0007_FFFF_FFFF, 0x5200_0000_0000_0177, 0x5201_0007_FFFF_FFFF }, c.Skip(1).Take(4));
            Assert.Contains(0x5600_0000_C000_0000ul, c);                    // -90 degrees wraps to 270
            Assert.Contains(0x5800_0000_0000_FFFFul, c);                    // 100 %
            Assert.Contains(0x5801_0000_0000_0000ul, c);                    // the end entry has no power
            // The pulse offset of 1 us, 125 ticks, lands in the 0xF206 command; 0xF209 holds 15
            // ticks (120 ns), as in BuildAPulseProgram.
            Assert.Equal(new ulong[] { 0xF206_0000_0000_007D, 0xF209_0000_0000_000F }, c.Skip(c.Length - 2));
        }

        [Fact]
        public void PulseRangeErrors()
        {
            // The same pulse is reused and reset to valid values between steps, so each message
            // comes from the one field just changed.
            Pulsprogramm p = new Pulsprogramm();
            HFPulses pulse = new HFPulses(1);
            pulse.StartTime[0] = 2e-6;
            // Equal start and stop times are rejected, so the stop must be strictly later.
            pulse.StopTime[0] = 2e-6;
            Assert.Contains("StopTime must be greater than StartTime", Assert.Throws<ArgumentException>(() => p.createHFPulses(ref pulse)).Message);
            pulse.StopTime[0] = 3e-6;
            // 524.288 us is exactly 65536 ticks of 8 ns, and this value is already rejected.
            pulse.PulseOffset = 524.288e-6;
            Assert.Equal("Value(s) for PulseOffset should not exceed 0.000524288s (pulses).", Assert.Throws<ArgumentException>(() => p.createHFPulses(ref pulse)).Message);
            // An offset of 3 us is larger than the pulse's 2 us start, which is rejected.
            pulse.PulseOffset = 3e-6;
            Assert.StartsWith("pulses.StartTime[0] < PulseOffset.", Assert.Throws<ArgumentException>(() => p.createHFPulses(ref pulse)).Message);
            pulse.PulseOffset = 0;
            pulse.Power[0] = 100.1;
            Assert.Equal("Value(s) must be in range 0.0 ... 100.0. (100.1%)", Assert.Throws<ArgumentException>(() => p.createHFPulses(ref pulse)).Message);
            pulse.Power[0] = 1;
            pulse.Channel = 2;
            Assert.Equal("Invalid pulses.Channel=2.", Assert.Throws<ArgumentException>(() => p.createHFPulses(ref pulse)).Message);
            // A constructor argument of 256 and a clockDivisor of 1 are rejected too.
            Assert.Throws<ArgumentException>(() => new Pulsprogramm(256));
            Assert.Throws<ArgumentException>(() => p.clockDivisor = 1);
        }

        [Fact]
        public void AcquisitionWithDecimationPreamplifierAndAutoPowerSync()
        {
            // Only window 0 gets times, a frequency and a decimation rate, so window 1 keeps the
            // defaults seen in the expected words.
            Pulsprogramm p = new Pulsprogramm();
            HFAcquisition acq = new HFAcquisition(2);
            acq.StartTime[0] = 1e-3;
            acq.StopTime[0] = 2e-3;
            acq.Frequency[0] = 10e6;
            acq.DecimationRate[0] = 100;
            acq.DataMode[0] = 1;
            acq.DataMode[1] = 2;
            p.createHFAcquisitions(ref acq);
            ulong[] c = p.getCommandArrayU64();
            // Window 1's default start of 269.98 s is 33747500000 ticks, and its stop 0x7DB950EB0
            // is 1250000 ticks (10 ms) later, at 269.99 s. The preamplifier value 0x9999 is 39321
            // = 1.5 / 2.5 * 65535.
            Assert.Equal(new ulong[]
            {
                0xFF01_0000_0000_0000,      // not raw
                0x1800_0000_0001_2064,      // 100 + 8192 (enable) + mode 1 << 16
                0x1801_0000_0002_0000,      // decimation off: mode 2 only
                0xFF40_0000_0010_9999,      // 1.5 V on channel 0
                0x1000_0000_0001_E848, 0x1001_0007_DB81_FBE0,     // 269.98 s = 33747500000 ticks
                0x1200_0000_0003_D090, 0x1201_0007_DB95_0EB0,
            }, c.Take(8));
            // The last command carries the power sync divisor 0x207 = 519, the index
            // PowerSyncSearch finds for 10 MHz; 125 MHz / 519 is about 240848 Hz.
            Assert.Equal(0x1400_0000_147A_E148ul, c[8]);
            // 10 MHz falls nearest the middle between two multiples of 125 MHz / 519.
            Assert.Equal(0x02F1_0000_0000_0207ul, c.Last());

            // With the search off and a fixed 250 kHz, the divisor is 125 MHz / 250 kHz = 500
            // (0x1F4), and onlyRaw sets the 0xFF01 value to 0xFFFF_FFFF.
            acq.setAutoPowerSyncFrequency = false;
            acq.setPowerSyncFrequency = true;
            acq.fPowerSync = 250000;
            acq.onlyRaw = true;
            p.createHFAcquisitions(ref acq);
            c = p.getCommandArrayU64();
            Assert.Equal(0xFF01_0000_FFFF_FFFFul, c[c.Length - 2]);
            Assert.Equal(0x02F1_0000_0000_01F4ul, c.Last());

            // The checks run in order: with fPowerSync still out of range, a bad decimation rate
            // is reported instead, and a negative start time is reported before both.
            acq.fPowerSync = 200000;
            Assert.Equal("PowerSync frequency out of range. (Valid values : 240000 - 300000)", Assert.Throws<ArgumentException>(() => p.createHFAcquisitions(ref acq)).Message);
            acq.DecimationRate[0] = 3;
            Assert.Equal("Value(s) out of range 4 ... 8191.", Assert.Throws<ArgumentException>(() => p.createHFAcquisitions(ref acq)).Message);
            acq.StartTime[1] = -1;
            Assert.StartsWith("Value(s) for StartTime must be positive", Assert.Throws<ArgumentException>(() => p.createHFAcquisitions(ref acq)).Message);
        }

        [Fact]
        public void PowerSyncSearch()
        {
            // calcPowerSync_Freq leaves its result in min_index_fPowerSync and
            // min_value_fPowerSync, the value being 125 MHz divided by the index.
            Pulsprogramm p = new Pulsprogramm();
            p.calcPowerSync_Freq(10e6);
            Assert.Equal(519, p.min_index_fPowerSync);
            Assert.Equal(125e6 / 519, p.min_value_fPowerSync, 6);
            p.calcPowerSync_Freq(250000);
            Assert.Equal(400, p.min_index_fPowerSync);
        }

        [Fact]
        public void GradientsRoundUpToTheUpdateInterval()
        {
            // The 10.1 us point is 1262.5 ticks and is raised to 1375, the next multiple of 125
            // ticks (11 updates of 1 us). The slope still divides by 10.1: 1000 / 10.1 * 65536 =
            // 6488712.9, written as 6488713 (0x630289), and the last segment's slope is 0.
            Pulsprogramm p = new Pulsprogramm();
            Gradient g = new Gradient(2);
            g.GradModule = 1;
            g.Times[1] = 10.1e-6;
            g.Amplitudes[1] = 1000;
            p.createGradients(ref g);
            Assert.Equal(new ulong[]
            {
                0xA000_0000_0000_0000, 0xA001_0000_0000_03E8,
                0xA400_0000_0000_0000, 0xA401_0000_0000_055F,     // 1262 ticks raised to 1375
                0xA800_0000_0063_0289, 0xA801_0000_0000_0000,     // 1000 / 10.1 updates * 65536
            }, p.getCommandArrayU64());

            // The first gradient's six commands stay in the program, hence Skip(6). autoEnd adds a
            // third entry, whose amplitude of -1 appears as all ones and whose time is
            // 0x7_FFFF_FFFF ticks. Every slope is 0 because the amplitudes are equal.
            Gradient end = new Gradient(2);
            end.GradModule = 3;
            end.autoEnd = true;
            end.Times[1] = 10e-6;
            end.Amplitudes[0] = -1;
            end.Amplitudes[1] = -1;
            p.createGradients(ref end);
            ulong[] c = p.getCommandArrayU64().Skip(6).ToArray();
            Assert.Equal(new ulong[] { 0xE000_FFFF_FFFF_FFFF, 0xE001_FFFF_FFFF_FFFF, 0xE002_FFFF_FFFF_FFFF }, c.Take(3));
            Assert.Equal(0xE402_0007_FFFF_FFFFul, c[5]);
            Assert.Equal(new ulong[] { 0xE800_0000_0000_0000, 0xE801_0000_0000_0000, 0xE802_0000_0000_0000 }, c.Skip(6));
        }

        [Fact]
        public void GradientStepAtEqualTimes()
        {
            // Two points at the same time make a step: the first segment ramps 1000 over 10 us at
            // 100 per update (0x640000 = 100 * 65536), and the zero-length segment to 2000 gets
            // slope 0.
            Pulsprogramm p = new Pulsprogramm();
            Gradient g = new Gradient(3);
            g.Times = new[] { 0, 10e-6, 10e-6 };
            g.Amplitudes = new double[] { 0, 1000, 2000 };
            p.createGradients(ref g);
            Assert.Equal(new ulong[]
            {
                0x7000_0000_0000_0000, 0x7001_0000_0000_03E8, 0x7002_0000_0000_07D0,
                0x7400_0000_0000_0000, 0x7401_0000_0000_04E2, 0x7402_0000_0000_04E2,
                0x7800_0000_0064_0000, 0x7801_0000_0000_0000, 0x7802_0000_0000_0000,
            }, p.getCommandArrayU64());
        }

        [Fact]
        public void GradientErrors()
        {
            // Times must not decrease and amplitudes stay within -32767 to 32767, so 32768 fails.
            // GradModule 4 is rejected, while 0, 1 and 3 are accepted elsewhere, and Times of
            // length 3 fail against Amplitudes of length 2.
            Pulsprogramm p = new Pulsprogramm();
            Gradient g = new Gradient(2);
            g.Times[0] = 2e-6;
            g.Times[1] = 1e-6;
            Assert.StartsWith("grad.Times[1]=0.000001000 < grad.Times[0]", Assert.Throws<ArgumentException>(() => p.createGradients(ref g)).Message);
            g.Times[0] = 0;
            g.Amplitudes[1] = 32768;
            Assert.StartsWith("Value(s) must be in range -32767 - 32767.", Assert.Throws<ArgumentException>(() => p.createGradients(ref g)).Message);
            g.Amplitudes[1] = 0;
            g.GradModule = 4;
            Assert.Equal("Invalid value for GradModule 4.", Assert.Throws<ArgumentException>(() => p.createGradients(ref g)).Message);
            g.GradModule = 0;
            g.Times = new double[3];
            Assert.Equal("Arrays must have same length.", Assert.Throws<ArgumentException>(() => p.createGradients(ref g)).Message);
        }

        [Fact]
        public void IOsAndPreamplifier()
        {
            // The IO end entry repeats the last value 5. Preamplifier commands put 0x10 + 2 *
            // channel above the 16-bit DAC value, so channel 2 gives 0x14 and channel 3 gives
            // 0x16, and 2.5 V gives full scale 0xFFFF.
            Pulsprogramm p = new Pulsprogramm();
            DigitalIO io = new DigitalIO(1);
            io.EventTime[0] = 1e-6;
            io.IOValues[0] = 5;
            io.autoEnd = true;
            p.createIOs(ref io);
            p.createReceiverPreamplifierDataDacValue(1000, 2);
            p.createReceiverPreamplifierData(2.5, 3);
            Assert.Equal(new ulong[]
            {
                0x2200_0000_0000_007D, 0x2201_0007_F88C_A6BF,   // the end event 1 s before the limit
                0x2000_0000_0000_0005, 0x2001_0000_0000_0005,
                0xFF40_0000_0014_03E8, 0xFF40_0000_0016_FFFF,
            }, p.getCommandArrayU64());
            // The further limits: 2.5 V, channels 0 to 3, a repetition time of 79 ns failing, no
            // negative load time and nothing at TIME_MAX_35.
            Assert.Equal("Value(s) should not exceed 2.5V.", Assert.Throws<ArgumentException>(() => p.createReceiverPreamplifierData(2.6, 0)).Message);
            Assert.Equal("Channel out of bounds (0...3).", Assert.Throws<ArgumentException>(() => p.createReceiverPreamplifierData(1, 4)).Message);
            Assert.Throws<ArgumentException>(() => p.createRepetitionTimeData(79e-9));
            Assert.Throws<ArgumentException>(() => p.createCommandLoadTime(-1));
            Assert.Throws<ArgumentException>(() => p.createRepetitionTimeData(p.TIME_MAX_35));
        }

        [Fact]
        public void RegisterReductionAndRepetitionCounts()
        {
            // With reduction on, a write that repeats the last value of the same register is
            // dropped, whether it comes from addCommand or createAdressData. Changed 0xFF30 values
            // and the second Start are kept.
            Pulsprogramm p = new Pulsprogramm();
            p.addCommand(Start);
            p.addCommand(0xFF30_0000_0000_0001);
            p.addCommand(0xFF30_0000_0000_0001);    // unchanged: dropped
            p.createAdressData(0xFF30, 1);          // unchanged: dropped
            p.addCommand(Start);                    // kept address
            p.addCommand(0xFF30_0000_0000_0002);
            p.addCommand(0xFF30_0000_0000_0001);
            Assert.Equal(new ulong[] { Start, 0xFF30_0000_0000_0001, Start, 0xFF30_0000_0000_0002, 0xFF30_0000_0000_0001 }, p.getCommandArrayU64());
            // The counts add up to the five remaining commands: 1 + 2 + 2.
            p.calcCommandsPerTrep();
            Assert.Equal(new[] { 1, 2, 2 }, p.commandsPerTrepU64);

            p.clearCommandArray();
            // With FPGA_reduce_commands off, both identical writes stay and form one count of 2.
            p.FPGA_reduce_commands = false;
            p.createAdressData(0xFF30, 1);
            p.createAdressData(0xFF30, 1);
            Assert.Equal(2, p.commandCountU64);
            p.calcCommandsPerTrep();
            Assert.Equal(new[] { 2 }, p.commandsPerTrepU64);
        }

        [Fact]
        public void CombinePrograms()
        {
            // addPulsprogramm appends the other program the given number of times, here twice
            // after p's own command, and records no start index.
            Pulsprogramm a = new Pulsprogramm();
            a.addCommand(Start);
            a.addCommand(0x0001_0000_0000_0001);
            Pulsprogramm p = new Pulsprogramm();
            p.addCommand(0x0002_0000_0000_0002);
            p.addPulsprogramm(ref a, 2);
            Assert.Equal(new ulong[] { 0x0002_0000_0000_0002, Start, 0x0001_0000_0000_0001, Start, 0x0001_0000_0000_0001 }, p.getCommandArrayU64());
            Assert.Empty(p.commandArrayU64_startPPGIndex);

            // Both array adders shift the start index 0 by the current count: the old form adds
            // all three commands at index 5 and the new one the first two at index 8, giving 5 + 3
            // + 2 = 10 commands.
            ulong[] commands = { Start, 0x0001_0000_0000_0001, 0x0001_0000_0000_0001 };
            List<int> starts = new List<int> { 0 };
            p.addCommandArray_old(ref commands, ref starts);
            p.addCommandArray(ref commands, 2, ref starts);
            Assert.Equal(new[] { 5, 8 }, p.commandArrayU64_startPPGIndex);
            Assert.Equal(10, p.commandCountU64);

            Pulsprogramm r = new Pulsprogramm();
            // Reducing the array drops the repeated 0x0001 write, leaving two commands and start
            // index 0.
            r.addCommandArrayAndReduce(ref commands, 3);
            Assert.Equal(new ulong[] { Start, 0x0001_0000_0000_0001 }, r.getCommandArrayU64());
            Assert.Equal(new[] { 0 }, r.commandArrayU64_startPPGIndex);
        }

        [Fact]
        public void GrowPastTheFirstCapacity()
        {
            // first is the initial capacity. Start plus first + 1 commands needs first + 2 slots,
            // so the array doubles to 2 * first, keeps Start at 0, and places commands[first - 1]
            // (0) and commands[first] (7) at first and first + 1.
            Pulsprogramm p = new Pulsprogramm();
            int first = p.commandArrayU64.Length;
            ulong[] commands = new ulong[first + 1];
            commands[first] = 7;
            List<int> starts = new List<int>();
            p.addCommand(Start);
            p.addCommandArray(ref commands, commands.Length, ref starts);
            Assert.Equal(first + 2, p.commandCountU64);
            Assert.Equal(2 * first, p.commandArrayU64.Length);
            Assert.Equal(new ulong[] { 0, 7 }, p.getCommandArrayU64().Skip(first));
            Assert.Equal(Start, p.commandArrayU64[0]);

            // Room for one copy but not for two.
            Pulsprogramm twice = new Pulsprogramm();
            // first - 3 commands leave three free slots: one two-command copy fits but the second
            // does not, so the array grows inside addPulsprogramm, and both copies must still
            // follow the fill in order.
            ulong[] fill = new ulong[first - 3];
            twice.addCommandArray(ref fill, fill.Length, ref starts);
            Pulsprogramm two = new Pulsprogramm();
            two.addCommand(Start);
            two.addCommand(7);
            twice.addPulsprogramm(ref two, 2);
            Assert.Equal(new ulong[] { Start, 7, Start, 7 }, twice.getCommandArrayU64().Skip(first - 3));
        }

        [Fact]
        public void DumpAndDecodePrograms()
        {
            // One program dumped four ways: decimal only, decimal with hex and a register note,
            // four hex words per line, and a decode of the 16-bit array. The decode counts
            // programs and prints the repetition time, 1 ms less 80 ns.
            Pulsprogramm p = new Pulsprogramm();
            p.addCommand(Start);
            p.createRepetitionTimeData(1e-3);
            p.Compose();
            string file = Path.GetTempFileName();
            try
            {
                p.writeToFile64(file, true);
                Assert.Equal(new[] { "  18397485952785186815 ", "  18388197278553860158 " }, File.ReadAllLines(file));
                p.writeToFile64(file, false);
                Assert.Equal(new[]
                {
                    "  18397485952785186815 ff50ffffffffffff  //Command.SetStartPulseProgramOn",
                    "  18388197278553860158 ff3000000001e83e  //SystemConstants.ADRESS_SYSTEMTIME_MODULE_SYSTEMTIME - 0.000999920 s",
                }, File.ReadAllLines(file));
                p.writeToFileU16(file);
                Assert.Equal(new[] { "ff50 ffff ffff ffff", "ff30 0000 0001 e83e" }, File.ReadAllLines(file));
                Pulsprogramm.extractArrayToFile(file, p.commandArray);
                Assert.Equal(new[]
                {
                    "ff50ffffffffffff     0  SetStartPulseProgramOn",
                    "PPG-Count =    1 --------------------------------------------------------------",
                    "ff3000000001e83e     1     0 TRep: 0.000999920",
                }, File.ReadAllLines(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PartStructures()
        {
            // Constructor limits: 511 pulses or IO events, 1024 gradient points and 0 acquisition
            // windows are rejected.
            Assert.Throws<ArgumentException>(() => new HFPulses(511));
            Assert.Throws<ArgumentException>(() => new HFAcquisition(0));
            Assert.Throws<ArgumentException>(() => new DigitalIO(511));
            Assert.Throws<ArgumentException>(() => new Gradient(1024));

            // setLast makes the last of three pulses an end entry: power 0, AddChannel copied from
            // the pulse before it (2) and a start at 269.98 s.
            HFPulses pulses = new HFPulses(3);
            pulses.setAllFrequencys(5e6);
            pulses.setAllPhases(45);
            pulses.setAllPowers(20);
            pulses.AddChannel[1] = 2;
            pulses.setLast();
            Assert.Equal(new double[] { 20, 20, 0 }, pulses.Power);
            Assert.Equal(new[] { 0, 2, 2 }, pulses.AddChannel);
            Assert.Equal(269.98, pulses.StartTime[2]);
            Assert.Equal("Only one Pulse defined.", Assert.Throws<ArgumentException>(() => new HFPulses(1).setLast()).Message);
            // extractPulses copies count elements from a start index into part and sets
            // adressOffset to that start. Two elements from index 2 of 3 run past the end, so part
            // stays the same object.
            HFPulses part = new HFPulses(1);
            pulses.extractPulses(ref part, 1, 2);
            Assert.Equal(new[] { 2, 2 }, part.AddChannel);
            Assert.Equal(1, part.adressOffset);
            HFPulses untouched = part;
            pulses.extractPulses(ref part, 2, 2);
            Assert.Same(untouched, part);
            pulses.extractPulses(ref part, 2, 1);
            Assert.Equal(new[] { 2 }, part.AddChannel);
            Assert.Equal(2, part.adressOffset);
            // Rounding and truncating frequency words.
            Assert.Equal(343597384 * 125e6 / 4294967296, pulses.calcRealFrequency(10e6));
            Assert.Equal(343597383 * 125e6 / 4294967296, new HFAcquisition(1).calcRealFrequency(10e6));

            // For acquisitions, setLast gives the last window decimation 1250 and data mode 0.
            HFAcquisition acq = new HFAcquisition(3);
            acq.setAllFrequencys(1e6);
            acq.setAllPhases(10);
            acq.setAllDecimations(50);
            acq.setAllDataModes(3);
            acq.setLast();
            Assert.Equal(new double[] { 50, 50, 1250 }, acq.DecimationRate);
            Assert.Equal(new[] { 3, 3, 0 }, acq.DataMode);
            HFAcquisition windows = new HFAcquisition(1);
            acq.extractAcquisitions(ref windows, 1, 2);
            Assert.Equal(new[] { 3, 0 }, windows.DataMode);
            Assert.Equal(1, windows.adressOffset);
            // The extracted windows carry adressOffset 1, so their register sub-addresses come out
            // as 1 and 2, not 0 and 1.
            windows.SetDecimation[0] = true;
            Pulsprogramm p = new Pulsprogramm();
            p.createHFAcquisitions(ref windows);
            ushort[] registers = p.getCommandArrayU64().Select(w => (ushort)(w >> 48)).ToArray();
            Assert.Equal(new ushort[] { 0x1001, 0x1002 }, registers.Where(r => r >> 8 == 0x10));
            Assert.Equal(new ushort[] { 0x1801, 0x1802 }, registers.Where(r => r >> 8 == 0x18));
            acq.extractAcquisitions(ref windows, 2, 1);
            Assert.Equal(new[] { 0 }, windows.DataMode);
            Assert.Equal(2, windows.adressOffset);

            // setAllGradients fills the first entries from shorter arrays, leaves the rest 0 and
            // rejects arrays longer than the gradient. setLast sets the last time to 270 s and
            // repeats the amplitude before it.
            Gradient g = new Gradient(3);
            double[] times = { 0, 1e-3 };
            double[] amplitudes = { 5, 6 };
            g.setAllGradients(ref times, ref amplitudes);
            Assert.Equal(new double[] { 5, 6, 0 }, g.Amplitudes);
            g.setLast();
            Assert.Equal(new double[] { 0, 1e-3, 270 }, g.Times);
            Assert.Equal(6, g.Amplitudes[2]);
            Gradient gpart = new Gradient(1);
            g.extractGradients(ref gpart, 1, 2);
            Assert.Equal(new double[] { 1e-3, 270 }, gpart.Times);
            // Two points from index 2 of 3 run past the end, so gpart keeps the adressOffset 1
            // from the previous extract.
            g.extractGradients(ref gpart, 2, 2);
            Assert.Equal(1, gpart.adressOffset);
            g.extractGradients(ref gpart, 0, 2);
            Assert.Equal(new double[] { 5, 6 }, gpart.Amplitudes);
            double[] tooLong = new double[4];
            Assert.Throws<ArgumentException>(() => g.setAllGradients(ref tooLong, ref amplitudes));

            // The decimation rate is 125 MHz over the sample frequency: 100 kHz gives 1250, 75 kHz
            // gives 1666.67, taken as 1667, and 1250 gives back 100 kHz.
            Assert.Equal(1250, HFAcquisition.getCorrectDecimationRate(100e3));
            Assert.Equal(125e6 / 1667, HFAcquisition.getCorrectSampleFrequency(75e3));
            Assert.Equal(125e6 / 1250, HFAcquisition.calcSampleFrequency(1250));
        }
    }
}
