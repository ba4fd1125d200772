/*
 * Exercises the two serial wrappers against devices whose port paths and MAC come from environment
 * variables, and whose replies echo each command without its trailing carriage return, except for
 * the MAC query. The lift wrapper is tested over a plain link, and the control unit wrapper both
 * by port name and by MAC lookup. The Windows registry lookup is also checked, and here it finds
 * nothing. WithDeadPort adds one more listed port for the length of an action and then removes it,
 * so the exact two-port list expected elsewhere still holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Runs under stubs/serial/with-serial-devices.sh, which plugs in both stand-in devices.</summary>
    public class SerialTests
    {
        private static readonly string Lift = Environment.GetEnvironmentVariable("SERIAL_LIFT");
        private static readonly string ControlUnit = Environment.GetEnvironmentVariable("SERIAL_CONTROL_UNIT");
        /// <summary>
        /// Used both as given and upper-cased, so the MAC lookup must match the text regardless of
        /// case.
        /// </summary>
        private static readonly string Mac = Environment.GetEnvironmentVariable("SERIAL_CONTROL_UNIT_MAC");

        [Fact]
        public void LiftSerialLink()
        {
            PDLift.PDLift lift = new PDLift.PDLift();
            lift.Init(Lift);
            Assert.Equal("move 10", lift.WriteAndRead("move 10\r"));
            Assert.Equal("up", lift.WriteBytesAndRead(Encoding.ASCII.GetBytes("up\r")));
            // Written straight to the port so its echo stays unread. The sleep lets it arrive
            // before Flush returns the pending text, and the second Flush shows nothing was left.
            lift.ComPort.Write("left over\r");
            Thread.Sleep(100);
            Assert.Equal("left over", lift.Flush());
            Assert.Equal("", lift.Flush());
            lift.Dispose();
            Assert.Null(lift.ComPort);

            lift.Init_Weller(Lift);
            // Init_Weller opens the same port at 9600 baud.
            Assert.Equal(9600, lift.ComPort.BaudRate);
            Assert.Equal("temp?", lift.WriteAndRead("temp?\r"));
            lift.Dispose();

            // A name that is not among the available ports is refused with an ArgumentException
            // naming the port.
            ArgumentException ex = Assert.Throws<ArgumentException>(() => lift.Init("/dev/ttyNONE"));
            Assert.Equal("PortName '/dev/ttyNONE' not available.", ex.Message);

            // A port that fails to open leaves the lift free for the next Init.
            WithDeadPort(() => Assert.ThrowsAny<Exception>(() => lift.Init(DeadPort)));
            lift.Init(Lift);
            Assert.Equal("down", lift.WriteAndRead("down\r"));
            lift.Dispose();
        }

        [Fact]
        public void ControlUnitSerialLink()
        {
            PDSerialPort.PDSerialPort unit = new PDSerialPort.PDSerialPort();
            // Ordinal sorting makes the check independent of listing order, but exactly these two
            // ports must be listed.
            Assert.Equal(new[] { ControlUnit, Lift }, unit.getPortNames().OrderBy(name => name, StringComparer.Ordinal));
            unit.InitByComPortName(ControlUnit);
            Assert.Equal(Mac, unit.WriteAndRead("getMac:"));
            Assert.Equal("status", unit.WriteAndRead("status"));
            // WriteAndReadPort takes the port by reference, here the wrapper's own ComPort field.
            Assert.Equal("ping", unit.WriteAndReadPort(ref unit.ComPort, "ping"));
            unit.Flush();
            unit.Dispose();
            Assert.Null(unit.ComPort);
        }

        [Fact]
        public void FindTheControlUnitByMac()
        {
            PDSerialPort.PDSerialPort unit = new PDSerialPort.PDSerialPort();
            Assert.Equal(new[] { Mac }, unit.getMacs());
            unit.InitByMacAddress(Mac.ToUpper());
            Assert.Equal(ControlUnit, unit.ComPort_Name);
            Assert.Equal(Mac.ToUpper(), unit.MacAddress);
            Assert.Equal(Mac, unit.WriteAndRead("getMac:"));
            unit.Dispose();

            // A MAC that no listed device reports raises a plain Exception, and Dispose is still
            // called after the failed lookup.
            Exception ex = Assert.Throws<Exception>(() => unit.InitByMacAddress("b8-27-eb-00-00-00"));
            Assert.Equal("No matching device available.", ex.Message);
            unit.Dispose();

            // A port listed first that is no working serial device is skipped.
            WithDeadPort(() =>
            {
                // With the extra port first, the MAC lookup meets it before reaching ControlUnit.
                Assert.Equal(DeadPort, unit.getPortNames()[0]);
                unit.InitByMacAddress(Mac);
                Assert.Equal(ControlUnit, unit.ComPort_Name);
                unit.Dispose();
            });
        }

        private const string DeadPort = "/dev/ttyDEAD0";

        /// <summary>Lists one more port, with no serial device behind it, while the action runs.</summary>
        private static void WithDeadPort(Action action)
        {
            // The sysfs entry gets the port listed, as the first assert in the action checks, and
            // the link to /dev/null gives it a node that is no serial device.
            Directory.CreateDirectory("/sys/class/tty/ttyDEAD0/device/tty");
            File.CreateSymbolicLink(DeadPort, "/dev/null");
            try
            {
                action();
            }
            finally
            {
                // Cleanup runs even when the action fails, so later tests see only the two real
                // ports.
                File.Delete(DeadPort);
                Directory.Delete("/sys/class/tty/ttyDEAD0", true);
            }
        }

        [Fact]
        public void RegistryLookupFindsNothingOffWindows()
        {
            PDSerialPort.PDSerialPort unit = new PDSerialPort.PDSerialPort();
            // Off Windows the registry lookup yields "NA", and Init fails without leaving a port
            // open.
            Assert.Equal("NA", unit.GetComportName());
            Assert.Equal("No device found.", Assert.Throws<Exception>(() => unit.Init()).Message);
            Assert.Null(unit.ComPort);
        }
    }

}
