/*
 * Wraps one serial port that speaks a line-based protocol in which each line ends with a carriage
 * return. One of the two Init methods must run first: each checks the name against the system's
 * port list, creates and opens ComPort, then clears any stale input. The two differ only in speed,
 * framing and timeouts. WriteAndRead and WriteBytesAndRead send a request, wait briefly for the
 * first reply byte, then read one line. Dispose drains input, closes the port and resets ComPort
 * to null, so Init can run again.
 */
using System.IO.Ports;
using System.Threading;
using System.Globalization;
using System;

namespace PDLift{
    public class PDLift{
        public SerialPort ComPort;

        public PDLift() {
            // Culture-sensitive number formatting and parsing on the constructing thread follow
            // en-US rules, such as a dot decimal separator, whatever the system locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");
        }

        ~PDLift() {
            Dispose();
        }

        /// <summary>
        /// Compares names case-insensitively, so "com3" matches "COM3"; an empty port list gives
        /// false.
        /// </summary>
        private bool checkPortAvailable(string PortName) {
            string[] SerialPortNames = SerialPort.GetPortNames();
            bool isAvailable = false;
            for(int i = 0; i<SerialPortNames.Length; i++) {
                if(SerialPortNames[i].ToLower().Equals(PortName.ToLower())) {
                    isAvailable = true;
                    break;
                }
            }
            return isAvailable;
        }

        public void Init(string PortName) {
            if(checkPortAvailable(PortName)) {
                // When a port already exists, Init does nothing, even for a different PortName;
                // call Dispose first to switch ports.
                if(ComPort == null) {
                    ComPort = new SerialPort(PortName, 115200);
                    ComPort.ReadTimeout = 200;
                    ComPort.WriteTimeout = 200;
                    // ReadLine stops at this carriage return and leaves it out of the returned
                    // text.
                    ComPort.NewLine = "\r";
                    if(!ComPort.IsOpen) {
                        try {
                            ComPort.Open();
                            Flush();
                        }
                        catch(UnauthorizedAccessException ex) {
                            throw new UnauthorizedAccessException(ex.Message);
                        }
                        finally {
                            // A port that failed to open is dropped, so a later Init tries again.
                            if(!ComPort.IsOpen) Dispose();
                        }
                    }
                }
            }
            else {
                throw new ArgumentException("PortName '" + PortName + "' not available.");
            }
        }

        public void Init_Weller(string PortName) {
            if(checkPortAvailable(PortName)) {
                if(ComPort == null) {
                    // 9600 baud, no parity, 8 data bits; stop bits keep the SerialPort default.
                    ComPort = new SerialPort(PortName, 9600, Parity.None, 8);
                    ComPort.ReadTimeout = 500;
                    ComPort.WriteTimeout = 500;
                    ComPort.NewLine = "\r";
                    if(!ComPort.IsOpen) {
                        try {
                            ComPort.Open();
                            Flush();
                        }
                        catch(UnauthorizedAccessException ex) {
                            throw new UnauthorizedAccessException(ex.Message);
                        }
                        finally {
                            // A port that failed to open is dropped, so a later Init tries again.
                            if(!ComPort.IsOpen) Dispose();
                        }
                    }
                }
            }
            else {
                throw new ArgumentException("PortName '" + PortName + "' not available.");
            }
        }

        public void Dispose() {
            if(ComPort != null) {
                Flush();
                if(ComPort.IsOpen) {
                    ComPort.Close();
                }
                ComPort.Dispose();
                ComPort = null;
            }
        }

        /// <summary>
        /// Returns the drained text, or "" when no port is open. It reads at most ten lines with a
        /// 10 ms timeout, then takes whatever is left. If a read times out mid-line, the caller's
        /// timeout is restored and the exception message is appended to the returned text instead
        /// of being thrown.
        /// </summary>
        public string Flush() {
            string Buffer = "";
            if(ComPort != null && ComPort.IsOpen) {
                int old_timeout = ComPort.ReadTimeout;
                ComPort.ReadTimeout = 10;
                try {
                    int line_count = 0;
                    while(ComPort.BytesToRead > 0 && line_count<10) {
                        Buffer += ComPort.ReadLine();
                        line_count++;
                    }
                    Buffer += ComPort.ReadExisting();
                    ComPort.ReadTimeout = old_timeout;
                }
                catch(Exception e) {
                    ComPort.ReadTimeout = old_timeout;
                    Buffer += e.Message;
                    return Buffer;
                }
            }
            return Buffer;
        }

        public string WriteAndRead(string command) {
            string ReadString = "";
            int max_wait_count = 0;

            if(ComPort != null && ComPort.IsOpen) {
                // The command is written as given; no NewLine is appended, so the caller supplies
                // any terminator.
                ComPort.Write(command);
                // Polls every 10 ms, at most 20 times, so about 200 ms, for a first byte. ReadLine
                // then waits up to ReadTimeout for the full line and throws TimeoutException if it
                // does not arrive.
                while(ComPort.BytesToRead == 0 && max_wait_count < 20) {
                    System.Threading.Thread.Sleep(10);
                    max_wait_count++;
                }
                ReadString = ComPort.ReadLine();
            }
            return ReadString;
        }

        public string WriteBytesAndRead(byte[] data) {
            string ReadString = "";
            int max_wait_count = 0;
            if(ComPort != null && ComPort.IsOpen) {
                // The bytes go out raw, but the reply is still read as one text line.
                ComPort.Write(data, 0, data.Length);
                while(ComPort.BytesToRead == 0 && max_wait_count < 20) {
                    System.Threading.Thread.Sleep(10);
                    max_wait_count++;
                }
                ReadString = ComPort.ReadLine();
            }
            return ReadString;
        }
    }
}
