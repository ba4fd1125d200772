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
            Assert.Equal(4, talker.clockDivisor);
            talker.clockDivisor = 6;
            Assert.Equal(6, talker.mySequency.clockDivisor);
            Assert.True(talker.myRX.DataReceivedEnabled);

            Plug("PROMR-2");
            talker.ReInit("PROMR-2");
            Assert.Equal("PROMR-2", talker.myMon.DeviceSerial());
            talker.Dispose();
            Assert.Null(talker.myDevice.myMRDevice);

            MTalker slow = new MTalker("PROMR-2", 8);
            slow.DestructorPowersOff = false;
            Assert.Equal(8, slow.clockDivisor);
            slow.Dispose();
        }
    }
}
