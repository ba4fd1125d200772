/*
 * Checks PDDevices.AllDevices and AllDeviceSerialNumbers against devices attached through Plug,
 * each with its own serial, vendor id and product id. Static members such as AllDevices,
 * DeviceCount, PID_m and DeviceAvailable share a product-id filter. One test widens that filter
 * and then resets it with 0xffff in a finally block, so the change does not carry into other
 * tests. The instance tests open a device by serial, configure the FPGA from a file or a byte
 * array, and send vendor requests. They then check the requests and endpoint writes recorded on
 * the StandInDevice, and finish with Dispose.
 */
using System;
using System.IO;
using System.Linq;
using Communication;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Xunit;

namespace Tests
{
    public class DeviceTests : UsbTest
    {
        [Fact]
        public void FindConsolesByProductId()
        {
            // Three consoles: the first with the default ids, the second with product id 0x0552
            // and the third with vendor id 0x16d0. Before the filter is widened, only the first
            // one matches.
            Plug("CONSOLE-A");
            Plug("CONSOLE-B", pid: 0x0552);
            Plug("OTHER-VENDOR", vid: 0x16d0);
            try
            {
                Assert.Equal(new[] { "CONSOLE-A" }, PROMRDevice.AllDevices);
                Assert.Equal(1, PROMRDevice.DeviceCount);
                // After PID_m(0x0552), CONSOLE-B is listed after CONSOLE-A. OTHER-VENDOR is still
                // left out.
                PROMRDevice.PID_m(0x0552);
                Assert.Equal(new[] { "CONSOLE-A", "CONSOLE-B" }, PROMRDevice.AllDevices);
                Assert.Equal(2, PROMRDevice.DeviceCount);
            }
            finally
            {
                // The reset runs in finally, so the static filter is restored even when an
                // assertion above fails.
                PROMRDevice.PID_m(0xffff);
            }
            // After the reset, DeviceAvailable still reports CONSOLE-B, so it does not follow the
            // same rule as AllDevices.
            Assert.True(PROMRDevice.DeviceAvailable("CONSOLE-B"));
            Assert.False(PROMRDevice.DeviceAvailable("OTHER-VENDOR"));
        }

        [Fact]
        public void OpenBySerial()
        {
            StandInDevice console = Plug("PROMR-20200211");
            PROMRDevice device = new PROMRDevice("PROMR-20200211");
            Assert.Equal("PROMR-20200211", device.DeviceSerial);
            Assert.Equal(0x0551, device.get_PID());
            // For a serial of the form PROMR-<digits>, USBFirmwareVersion is the digits (20200211
            // here) and isProffessional is set.
            Assert.True(device.isProffessional);
            Assert.Equal(20200211, device.USBFirmwareVersion);
            Assert.True(device.IsAvailable);

            Plug("SHORT");
            // ReInit reopens the same instance on another serial. A serial with no number in it
            // gives firmware version 0.
            device.ReInit("SHORT");
            Assert.Equal(0, device.USBFirmwareVersion);
            Assert.Equal("SHORT", device.DeviceSerial);

            console.Unplug();
            // With the console unplugged, the constructor throws a plain Exception whose message
            // is the serial followed by " not available. ".
            Exception ex = Assert.Throws<Exception>(() => new PROMRDevice("PROMR-20200211"));
            Assert.Equal("PROMR-20200211 not available. ", ex.Message);
            // The failed instance neither changes this one's serial nor, finalized, closes it.
            Assert.True(device.IsAvailable);
            // Forcing a collection and waiting for finalizers runs the failed instance's finalizer
            // before the handle of device is checked.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.True(device.myMRDevice.IsOpen);
            device.Dispose();
            // Dispose both releases myMRDevice and sets it to null.
            Assert.Null(device.myMRDevice);
        }

        /// <summary>
        /// This is the word stream expected on endpoint 2 after its first word during Configure. It
        /// is compared verbatim, so any change to the initialisation words sent by Configure must
        /// be copied here.
        /// </summary>
        private static readonly ushort[] InitWords =
        {
            0xFF45, 0xFFFF, 0xFFFF, 0xFFFF, 0xFF46, 0xFFFF, 0xFFFF, 0xFFFF, 0xFF49, 0, 0, 0, 0xFF4A, 0xFFFF, 0xFFFF, 0xFFFF,
            0xFF47, 0, 0, 0, 0xFF4B, 0xFFFF, 0xFFFF, 0xFFFF, 0xFF4C, 0xFFFF, 0xFFFF, 0xFFFF, 0xFF4E, 0, 0, 0,
            0xFF41, 0xFFFF, 0xFFFF, 0xFFFF, 0xFF32, 0xFFFF, 0xFFFF, 0xFFFF, 0xFF02, 0xFFFF, 0xFFFF, 0xFFFF,
            0xFA00, 0, 0, 0x0001, 0xFA01, 0, 0, 0x0A00, 0xFA01, 0, 0, 0x050D
        };

        /// <summary>
        /// Both serials send the same requests up to 0xCD. Only the newer firmware serial adds a
        /// final 0xCE.
        /// </summary>
        [Theory]
        [InlineData("PROMR-20200211", new byte[] { 0xC5, 0xC4, 0xB7, 0xCD, 0xCE })]
        [InlineData("PROMR-20200210", new byte[] { 0xC5, 0xC4, 0xB7, 0xCD })]
        public void ConfigureLoadsTheBitstreamFromAFile(string serial, byte[] requests)
        {
            StandInDevice console = Plug(serial);
            PROMRDevice device = new PROMRDevice(serial);
            string file = Path.GetTempFileName();
            // Configure bit-reverses each byte of the bitstream. So 0x01, 0x0F and 0xA0 arrive on
            // endpoint 2 as 0x80, 0xF0 and 0x05.
            File.WriteAllBytes(file, new byte[] { 0x01, 0x0F, 0xA0 });
            try
            {
                Assert.False(device.FPGAGetDone());
                Assert.True(device.Configure(file));
            }
            finally
            {
                // The temp file is removed in finally, so a failing Configure does not leave it
                // behind.
                File.Delete(file);
            }
            Assert.True(console.Powered);
            Assert.True(console.Configured);
            Assert.True(device.FPGAGetDone());
            Assert.Equal(requests, console.VendorRequests.Select(p => p.Request));
            Assert.Equal(new byte[] { 0x80, 0xF0, 0x05 }, console.Ep2Writes[0]);
            // The first endpoint 2 word is skipped. Every later word must equal InitWords, in
            // order.
            Assert.Equal(InitWords, console.Words(WriteEndpointID.Ep02).Skip(1));
            Assert.Equal("Programming message: None\n", device.confMessage);
            // Sending 0xB7 after configuration makes FPGAGetDone report false again.
            Assert.True(device.SendVendorCommand(0xB7, 0));
            Assert.False(device.FPGAGetDone());
        }

        [Fact]
        public void ConfigureWithoutFileOrReversal()
        {
            StandInDevice console = Plug("PROMR-1");
            PROMRDevice device = new PROMRDevice("PROMR-1");
            // A missing file makes Configure return false before any vendor request is sent.
            Assert.False(device.Configure("/nonexistent/bitstream.bit"));
            Assert.Empty(console.VendorRequests);

            // The false argument turns off bit reversal, so the bytes reach endpoint 2 unchanged.
            Assert.True(device.Configure(new byte[] { 0x01, 0x0F }, false));
            Assert.Equal(new byte[] { 0x01, 0x0F }, console.Ep2Writes[0]);
        }

        [Fact]
        public void BoardControlByVendorRequest()
        {
            StandInDevice console = Plug("PROMR-2");
            PROMRDevice device = new PROMRDevice("PROMR-2");
            // Each control call returns the reply text of the console. The power calls also switch
            // console.Powered.
            Assert.Equal("C4", device.FPGAPowerOn());
            Assert.True(console.Powered);
            Assert.Equal("C5O", device.FPGAPowerOff());
            Assert.False(console.Powered);
            Assert.Equal("CFOK", device.FPGAReset());
            Assert.Equal("CD", device.FPGAFifoMode());
            // The form with a length returns the reply bytes; here the first byte is 'E'.
            Assert.Equal((byte)'E', device.SendVendorCommand(0xE1, 0x8001, 3)[0]);

            Assert.True(device.Power(true));
            Assert.True(console.Powered);
            Assert.True(PROMRDevice.Power("PROMR-2", false));
            Assert.False(console.Powered);
            // The two-argument form sends request type 0x40, and the value travels as a signed
            // short, so 0x8001 is recorded as -32767.
            Assert.True(device.SendVendorCommand(0x12, 0x8001));
            UsbSetupPacket last = console.VendorRequests.Last();
            Assert.Equal(new object[] { (byte)0x40, (byte)0x12, unchecked((short)0x8001) },
                         new object[] { last.RequestType, last.Request, last.Value });
            // Three requests are recorded after all the calls above, so a change that records
            // another request changes this count.
            Assert.Equal(3, console.VendorRequests.Count);

            // The static form returns false when no attached console has the serial.
            Assert.False(PROMRDevice.SendVendorCommand("NO-SUCH-SERIAL", 0xC4, 0));
            device.Dispose();
            // After Dispose, this call returns without throwing, and every byte it returns is
            // 0xFF.
            Assert.All(device.SendVendorCommand(0xC4, 0, 0), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void DefaultStatus()
        {
            // getInitializedDEVStatus returns the starting status: address "NONE", version "0",
            // muted, gradient amplifier asleep with its DCM locked and switched off, PPG inactive
            // and no errors.
            DEVStatus status = DEVTools.getInitializedDEVStatus();
            Assert.Equal("NONE", status.LAST_ADRESS);
            Assert.Equal("0", status.VERSION);
            Assert.True(status.isMuted && status.isGradAmpSleep && status.isGradDCMLocked);
            Assert.False(status.isGradAmpOn || status.isPPGActive);
            Assert.Equal(0, status.ERRORS);
        }
    }
}
