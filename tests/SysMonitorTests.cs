/*
 * Checks how SysMonitor queries a PROMR device over endpoint 4 and decodes the status words it
 * reads back from endpoint 8. Each test plugs a device through Open and queues a reply built by
 * Reply or Bytes. It then calls monitor methods and compares both the decoded values and the exact
 * words written. Reply fills only the words the assertions depend on, so every other slot stays
 * zero. NoReplyClearsTheReadings covers the case where no reply is queued, and MonitorCommands
 * pins down the words each command writes.
 */
using System.Linq;
using Communication;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Xunit;

namespace Tests
{
    public class SysMonitorTests : UsbTest
    {
        private StandInDevice _console;

        private SysMonitor Open()
        {
            // SysMonitor takes the PROMRDevice's myMRDevice field by reference.
            _console = Plug("PROMR-MON");
            PROMRDevice device = new PROMRDevice("PROMR-MON");
            return new SysMonitor(ref device.myMRDevice);
        }

        /// <summary>A status reply of the given length with the values worked out in the tests.</summary>
        private static ushort[] Reply(int length, ushort divisors = 0x0421, uint version = 20221129)
        {
            ushort[] s = new ushort[length];
            s[3] = 0x0EE6; s[4] = 0xB280;   // maximum: 250,000,000 ticks
            s[8] = 0x0773; s[9] = 0x5940;   // current: 125,000,000 ticks
            s[12] = 1500;
            s[15] = 600;
            s[24] = 341;
            s[42] = 7;
            // The version is split into high and low 16-bit words, and DeviceStatus gives it back
            // as the decimal text "20221129".
            s[71] = (ushort)(version >> 16); s[72] = (ushort)version;
            s[74] = 0x0501; s[75] = 0x0D23;
            // Packs 16391: bit 0 set, 3 in the bits from 1 and 2 in the bits from 13. The decode
            // test reads these back as OVERFLOW 1, ACQ_COUNT 3 and LOOP_COUNT 2.
            s[78] = (2 << 13) | (3 << 1) | 1;
            // The default 0x0421 holds the nibbles 4, 2 and 1, which come back as the system, ADC
            // and DAC clock divisors.
            s[80] = divisors; s[81] = 5;
            s[84] = 125;
            s[86] = 0xBE; s[87] = 0xBC20;   // 12,500,000
            s[96] = 25;
            s[99] = 2000;
            s[102] = 42;
            // 0xFF50 is 65360, expected back as LAST_ADRESS "65360", with 7 as LAST_DATA_15.
            s[104] = 0xFF50; s[105] = 7;
            return s;
        }

        [Fact]
        public void DeviceStatusDecodesTheReply()
        {
            SysMonitor mon = Open();
            ushort[] reply = Reply(109);
            // Word 108 exists only in replies of at least 109 words.
            reply[108] = 250;
            _console.GiveEp8(Bytes(reply));

            DEVStatus st = mon.DeviceStatus();

            // The query written before the read is 72 words long; only its first eight and last
            // four words are pinned down.
            ushort[] query = _console.Words(WriteEndpointID.Ep04);
            Assert.Equal(72, query.Length);
            Assert.Equal(new ushort[] { 0xFF32, 0, 0xFF30, 0, 0xB000, 0, 0xB00A, 0x8000 }, query.Take(8));
            Assert.Equal(new ushort[] { 0xFF31, 0, 0xAAAA, 0x8000 }, query.Skip(68));
            Assert.Equal(0, st.ERRORS);
            // With CLOCK_SYS at 125e6, the 125,000,000 ticks in words 8 and 9 read as 1.0, and the
            // 250,000,000 ticks in words 3 and 4 read as 2.0.
            Assert.Equal(1.0, st.TR_CURRENT, 9);
            Assert.Equal(2.0, st.TR_MAX, 9);
            Assert.Equal(1.5, st.RUNTIME_CURRENT, 9);
            Assert.Equal(22.1478515625, st.SYSMON_TEMPERATURE, 6);
            Assert.Equal(0.9990234375, st.SYSMON_VCCINT, 9);
            Assert.Equal(7, st.SYSMON_VPVN);
            Assert.Equal("20221129", st.VERSION);
            Assert.Equal(new[] { true, false, true, true, false, true, false },
                         new[] { st.isGradAmpOn, st.isGradAmpMuted, st.isGradAmpSleep, st.isGradAmpSoftmuteEnabled, st.isGradAmpSoftMuted, st.isPPGActive, st.isGradDCMLocked });
            Assert.Equal(new double[] { 1, 1, 5, 3 }, new double[] { st.COUNT_GRADIENT1_FAULTS, st.COUNT_GRADIENT2_FAULTS, st.COUNT_SOFTMUTE, st.DIGITAL_INPUTS });
            Assert.Equal(new[] { 1, 3, 2, 65541 }, new[] { st.OVERFLOW, st.ACQ_COUNT, st.LOOP_COUNT, st.LOCKCOUNT });
            Assert.Equal(new[] { 4, 2, 1 }, new[] { st.CLOCK_DIVISOR_SYS, st.CLOCK_DIVISOR_ADC, st.CLOCK_DIVISOR_DAC });
            Assert.Equal(1e-6, st.COMPLETE_TR, 12);
            Assert.Equal(125e6, st.CLOCK_SYS);
            Assert.Equal(3000, st.FAN_RPMS);
            Assert.Equal(2.0, st.RUNTIME_FPGA, 9);
            Assert.Equal(42, st.COMMAND_COUNT);
            Assert.Equal("65360", st.LAST_ADRESS);
            Assert.Equal("7", st.LAST_DATA_15);
            Assert.Equal(2e-6, st.TIME_TRIGGER, 12);
            // One DeviceStatus call counts as one status update.
            Assert.Equal(1, mon.Count());
        }

        [Fact]
        public void ReplyLengthVersionAndDivisorRules()
        {
            SysMonitor mon = Open();
            // A 111-word reply with word 110 set; its array form has 53 entries and carries the
            // version at index 50.
            ushort[] reply = Reply(111, divisors: 0x0800);
            reply[110] = 125;
            _console.GiveEp8(Bytes(reply));
            double[] status = mon.getDeviceStatusAsDoubleArray();
            Assert.Equal(53, status.Length);
            Assert.Equal(new[] { 4.0, 2.0, 1e-6 }, status.Take(3).Select(v => System.Math.Round(v, 12)));
            Assert.Equal(new[] { 3.0, 4.0 }, status.Skip(3).Take(2));
            Assert.Equal(20221129, status[50]);

            // Same divisor word but the 20221017 version: the divisors come out as zero while the
            // timing values still decode.
            _console.GiveEp8(Bytes(Reply(109, divisors: 0x0800, version: 20221017)));
            DEVStatus st = mon.DeviceStatus();
            Assert.Equal(new[] { 0, 0, 0 }, new[] { st.CLOCK_DIVISOR_SYS, st.CLOCK_DIVISOR_ADC, st.CLOCK_DIVISOR_DAC });
            Assert.Equal(1.0, st.TR_CURRENT, 9);

            // A 105-word reply is counted in WrongSize and leaves the monitor unconfigured, and
            // the following DeviceStatus reports ERRORS 1.
            _console.GiveEp8(Bytes(new ushort[105]));
            Assert.False(mon.IsConfigured());
            Assert.Equal(1, mon.WrongSize);
            Assert.Equal(1, mon.DeviceStatus().ERRORS);
        }

        [Fact]
        public void NoReplyClearsTheReadings()
        {
            SysMonitor mon = Open();
            // Before any reply the temperature reads 0 and no update has been counted.
            Assert.Equal(0, mon.TEMPERATURE());
            Assert.Equal(0, mon.Count());

            _console.GiveEp8(Bytes(Reply(109)));
            mon.updateStatus();
            Assert.Equal(22.1478515625, mon.TEMPERATURE(), 6);
            // IsConfigured counts as an update of its own, as the count of 3 below shows, and
            // finds no reply queued for it.
            Assert.False(mon.IsConfigured());

            DEVStatus st = mon.DeviceStatus();
            Assert.Equal(1, st.ERRORS);
            Assert.Equal(new double[] { 0, 0, 0 }, new[] { st.SYSMON_TEMPERATURE, st.SYSMON_VCCINT, st.CLOCK_SYS });
            // Without a reply the readings reset: version "0" and RUNTIME_FPGA at double.MaxValue.
            // COMMAND_COUNT keeps the 42 from the earlier reply.
            Assert.Equal("0", st.VERSION);
            Assert.Equal(double.MaxValue, st.RUNTIME_FPGA);
            Assert.Equal(42, st.COMMAND_COUNT);
            // updateStatus, IsConfigured and DeviceStatus each add one to both counters.
            Assert.Equal(3, mon.Count());
            Assert.Equal(3ul, mon.updateStatusCount);

            SysMonitor fresh = Open();
            // A monitor whose device is gone before its first read returns the default status,
            // with muted and locked flags set and the amplifier off.
            _console.Unplug();
            DEVStatus defaults = fresh.DeviceStatus();
            Assert.Equal("0", defaults.LAST_ADRESS);
            Assert.True(defaults.isMuted && defaults.isGradAmpMuted && defaults.isGradDCMLocked);
            Assert.False(defaults.isGradAmpOn);
        }

        [Fact]
        public void MonitorCommands()
        {
            SysMonitor mon = Open();
            mon.resetRuntime();
            mon.setFanDutyCycle(50);
            mon.setFanDutyCycle(200);
            mon.resetLoopCounter();
            mon.resetGradientFaultCounter();
            mon.sendCommand(0x12345678);
            mon.Status_sendCommand(new uint[] { 0xAAAA8000 });
            mon.AbortTransfers();
            // Words follow call order: two each for the runtime reset, both fan duty settings, the
            // two counter resets, the raw 32-bit command (high word first) and Status_sendCommand,
            // then eight for AbortTransfers, 22 in all.
            Assert.Equal(new ushort[] { 0xB002, 0x8000, 0x0106, 0x03C0, 0x0106, 0x0700, 0xFFB0, 0x8000, 0xF102, 0x0001,
                                        0x1234, 0x5678, 0xAAAA, 0x8000, 0xF103, 0x8001, 0xB004, 0x8000, 0xB004, 0x8000, 0xF103, 0x8000 },
                         _console.Words(WriteEndpointID.Ep04));

            // An odd trailing byte is dropped: seven bytes give the three whole words 1, 2, 3.
            _console.GiveEp8(Bytes(1, 2, 3).Append((byte)9).ToArray());
            Assert.Equal(new ushort[] { 1, 2, 3 }, mon.Status_receiveStatus());

            _console.GiveEp8(Bytes(0, 0x1234));
            // The SPI value is the low byte of the second reply word: 0x1234 gives 0x34.
            Assert.Equal(0x34u, mon.get_HFDAC_SPI_READ());
            _console.GiveEp8(Bytes(0x1234));
            // A reply of only one word, or no reply at all, yields uint.MaxValue.
            Assert.Equal(uint.MaxValue, mon.get_HFDAC_SPI_READ());
            // Each get_HFDAC_SPI_READ writes a four-word query first, so skipping the 22 command
            // words plus the first query leaves the second call's query.
            Assert.Equal(new ushort[] { 0x0107, 0, 0xAAAA, 0x8000 }, _console.Words(WriteEndpointID.Ep04).Skip(26));
            Assert.Equal(uint.MaxValue, mon.get_HFDAC_SPI_READ());
        }
    }
}
