/*
 * Checks that PDDevices lists only the first device by default. After PID_m(0x0600), the serial
 * numbers come from the digits after the seven-letter prefix, so ABCDEFG01234XY gives 1234.
 */
using Xunit;

namespace Tests
{
    public class PDDevicesTests : UsbTest
    {
        [Fact]
        public void ListAttachedDevices()
        {
            Plug("ABCDEFG01234XY", vid: 0x16d0);
            Plug("ABCDEFG00077", pid: 0x0600, vid: 0x16d0);
            Plug("ABCDEFG05555XY");
            Assert.Equal(new[] { "ABCDEFG01234XY" }, PDDevices.PDDevices.AllDevices);
            try
            {
                PDDevices.PDDevices.PID_m(0x0600);
                Assert.Equal(new[] { 1234, 77 }, PDDevices.PDDevices.AllDeviceSerialNumbers);
            }
            finally
            {
                // Resetting in finally keeps the widened static filter from reaching other tests.
                PDDevices.PDDevices.PID_m(0xFFFF);
            }
        }
    }
}
