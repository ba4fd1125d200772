using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LibUsbDotNet;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;
using ControlUnit;

namespace Communication {
    /// <summary>
    /// Coordinate all communication with the devices
    /// </summary>
    /// 
    public class PROMRDevice : IDisposable {


        #region private members

        /// <summary>
        /// Only units with this vendor id reach the serial and product id filters below, because
        /// MyUsbFinder is built from it.
        /// </summary>
        private const int vid                   = 0x16c0;
        private const int pid_l                 = 0x0551;// for professional we use 0x0551
        private static bool doForceLibusb1      = false; //ForceLibUsbWinBack
        /// <summary>
        /// The 0xffff default keeps a second product id out of the device lists until PID_m sets
        /// one.
        /// </summary>
        private static int pid_m                = 0xffff;

        private string _devSerial               = "";

        /// <summary>
        /// Instances not yet finalized; UsbDevice.Exit waits for the last one.
        /// </summary>
        private static int liveDevices          = 0;

        /// <summary>
        /// This one finder is shared by every static and instance lookup, so all enumeration
        /// matches on the vendor id alone.
        /// </summary>
        private static UsbDeviceFinder MyUsbFinder = new UsbDeviceFinder(vid);

        #endregion    
        #region public members

        public int USBFirmwareVersion;
        
        private const int FirmwareVersion       = 20110119; 

        public LibUsbDotNet.UsbDevice myMRDevice;

        public string confMessage           = "";

        /// <summary>
        /// These three pauses are in milliseconds and feed Configure's power off, power on, ProgB
        /// sequence, in that order.
        /// </summary>
        public int PauseAfterPowerOff       = 10;   // Pause between power off (0xc5) and power on (0xc4)
        public int PauseAfterPowerOn        = 100;  // Pause between power on (0xc4) and progb (0xb7)
        public int PauseAfterProgB          = 10;   // Pause between progb (0xb7) and sending the configuration

        #endregion

        #region Environment

        /// <summary>
        /// Ctor for PROMRDevice Class, opens the device with the given serial
        /// </summary>
        /// <param name="devSerial">serial nr. of the USB device</param>
        public PROMRDevice(string devSerial)   
        {

            Interlocked.Increment(ref liveDevices);
            // ForceLibUsbWinBack is a static library setting, so it is set again before every
            // enumeration and open in this class.
            UsbDevice.ForceLibUsbWinBack= doForceLibusb1;
            _devSerial = devSerial;
            ReInit(devSerial);
        }

        /// <summary>
        /// Destructor for PROMRDevice Class
        /// </summary>
        ~PROMRDevice() 
        {
            // UsbDevice.Exit is global to the library, so only the last instance to be finalized
            // ends library use.
            if (Interlocked.Decrement(ref liveDevices) == 0)
                UsbDevice.Exit();
        }
        #endregion

        #region Constants

        /// <summary>
        /// Sets the ProductID of the second device type
        /// </summary>
        ///
            public static void PID_m(int value)
            {
                // The new id is read on the next AllDevices or DeviceCount call and is also
                // matched by isProffessional against pid_l only.
                pid_m = value;
            }

            #endregion

            #region Disposing
            /// <summary>
            /// Dispose MR Device
            /// </summary>
            public void Dispose() 
            {
                if (this.myMRDevice != null) 
                {
                    if (this.myMRDevice.IsOpen) 
                    {
                        // The interface is released before Close, which reverses the claim made in
                        // ReInit.
                        IUsbDevice iUsbDevice = this.myMRDevice as IUsbDevice;
                        if (iUsbDevice != null) 
                        {
                            iUsbDevice.ReleaseInterface(0);
                        }
                        this.myMRDevice.Close();
                    }
                    this.myMRDevice = null;
                }
                }

            #endregion

            #region Device Interface

            /// <summary>
            /// Returns the serial number for this device
            /// </summary>
            public string DeviceSerial
            {
                get
                {
                    // This throws when no device is open, for example after Dispose has set
                    // myMRDevice to null.
                    return myMRDevice.Info.SerialString;
                }
            }

            /// <summary>Gets the serial number for all device
            /// </summary>
            public static string[] AllDevices // returns serial numbers of available PROMR for professional PC use
            {
                get
                {
                    UsbDevice.ForceLibUsbWinBack= doForceLibusb1;

                    // Enumerate all UsbDevices
                    UsbRegDeviceList lstFoundDevices = UsbDevice.AllLibUsbDevices.FindAll(MyUsbFinder);

                        // The array is sized for every vendor match and then trimmed to
                        // registerCount, so only matching serials come back.
                        String[] sn = new String[lstFoundDevices.Count];  // Array to store list of serials of found devices of the proper PIDs
                        UInt32 registerCount = 0;                         // registered devices  
                        for (Int32 iDevice = 0; iDevice < lstFoundDevices.Count; iDevice++) 
                        {
                            if (lstFoundDevices[iDevice].Pid == pid_l || lstFoundDevices[iDevice].Pid == pid_m)
                            {
                                sn[registerCount] = lstFoundDevices[iDevice].Device.Info.SerialString; //fill in the array with the serials of the devices with the proper PIDs
                                registerCount++;
                            }
                        }
                        string[] serials = new string[registerCount];
                        for (int i = 0; i < registerCount; i++)
                        {
                            serials[i] = sn[i];
                        }
                    return serials;
                }
            }

            /// <summary>
            /// Gets the count of USB Devices
            /// </summary>
            public static int DeviceCount
            {
                get
                {
                    UsbDevice.ForceLibUsbWinBack = doForceLibusb1;
                    // Enumerate all UsbDevices
                    UsbRegDeviceList lstFoundDevices = UsbDevice.AllLibUsbDevices.FindAll(MyUsbFinder);
                        int registerCount = 0;

                        for (int iDevice = 0; iDevice < lstFoundDevices.Count; iDevice++)
                        {
                            if (lstFoundDevices[iDevice].Pid == pid_l || lstFoundDevices[iDevice].Pid == pid_m)
                            {
                                registerCount++;
                            }
                        }
                        return registerCount;
                }
            }
            /// <summary>
            /// Check if device with serial deviceSerial is still attached to the USB of the PC.
            /// </summary>
            /// <param name="deviceSerial">Device serial to check</param>
            /// <returns>True or false</returns>
            public static bool DeviceAvailable(string deviceSerial)
            {
                UsbDevice.ForceLibUsbWinBack = doForceLibusb1;

                // Enumerate all UsbDevices
                UsbRegDeviceList lstFoundDevices = UsbDevice.AllLibUsbDevices.FindAll(MyUsbFinder);

                // An empty list returns false at once; serials are compared with Equals, so the
                // match is exact and case sensitive.
                if (lstFoundDevices.Count <= 0)
                    return false;

                if (lstFoundDevices != null) // test for existance currently not needed as lstFoundDevices.Count can't be 0 at this point anymore
                {
                    for (int i = 0; i < lstFoundDevices.Count; i++)
                    {
                        if (lstFoundDevices[i].Device.Info.SerialString.Equals(deviceSerial))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            /// <summary>
            /// Check if currently initializised device is still attached to the USB of the PC.
            /// </summary>
            /// <returns>True or false</returns>
            public bool IsAvailable
            {
                get
                {
                    // Enumerate all UsbDevices
                    UsbRegDeviceList lstFoundDevices = UsbDevice.AllLibUsbDevices.FindAll(MyUsbFinder);

                    if (lstFoundDevices != null)
                    {
                        for (int i = 0; i < lstFoundDevices.Count; i++)
                        {
                            // _devSerial is the serial passed to this instance's ctor or ReInit.
                            if (lstFoundDevices[i].Device.Info.SerialString.Equals(_devSerial))
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                }
            }

            /// <summary>
            /// Init device with serial devSerial
            /// </summary>
            /// <param name="devSerial">Device serial to init</param>
            public void ReInit(string devSerial)
            {
                UsbDevice.ForceLibUsbWinBack = doForceLibusb1;
                if (myMRDevice != null)
                {
                    // The previous handle is closed first so the same unit can be opened again
                    // with a new handle.
                    myMRDevice.Close();
                    myMRDevice = null;
                }
                _devSerial = devSerial;

                UsbRegDeviceList lstFoundDevices = UsbDevice.AllLibUsbDevices.FindAll(MyUsbFinder);
                bool found = false;

                if (lstFoundDevices != null)
                {
                    for (int i = 0; i < lstFoundDevices.Count; i++)
                    {
                        if (lstFoundDevices[i].Device.Info.SerialString.Equals(_devSerial))
                        {
                            lstFoundDevices[i].Open(out myMRDevice);
                            found = true;
                            // Setting i to Count ends the loop, so the first unit with a matching
                            // serial is the one opened.
                            i = lstFoundDevices.Count;
                        }
                    }
                }
                if (found)
                {
                    IUsbDevice wholeFoundUsbDevice = myMRDevice as IUsbDevice;
                    if (wholeFoundUsbDevice != null)
                    {
                        // Configuration 1 and interface 0 are set only when the handle exposes
                        // IUsbDevice; otherwise the open handle is used as is.
                        wholeFoundUsbDevice.SetConfiguration(1); 
                        wholeFoundUsbDevice.ClaimInterface(0);   
                    }
                }
                else
                {
                    // The exception comes only after the search, so myMRDevice stays null when the
                    // serial is missing.
                    throw new Exception(_devSerial + " not available. ");
                }
                try
                {
                    // The last eight serial characters are read as a number, so a serial ending in
                    // 20200211 gives USBFirmwareVersion 20200211. Serials shorter than eight
                    // characters or not numeric give 0.
                    USBFirmwareVersion = Convert.ToInt32(devSerial.Substring(devSerial.Length - 8));
                }
                catch
                {
                    USBFirmwareVersion = 0;
                }
            }

            public bool FPGAGetDone()
            {
                bool bReturn = false;

                byte[] commandBuffer = SendVendorCommand(FX2Commands.DEV_GET_DONE);

                int iret = 0;

                if (this.myMRDevice != null && commandBuffer.Length >= 2)
                {

                    // The first two reply bytes form a big-endian value, e.g. 0x00,0x31 gives 49,
                    // and 49 - 48 > 0 returns true.
                    iret = commandBuffer[0] * 256 + commandBuffer[1];
                }
                // Only values above 48 count as done; short replies, or no open device, leave iret
                // at 0 and return false.
                if (iret - 48 > 0)
                    bReturn = true;

                return bReturn;
            }

            public string FPGAPowerOff()
            {
            byte[] commandBuffer = SendVendorCommand(FX2Commands.DEV_POWER_OFF);

            string retString = "";
            if (commandBuffer.Length >= 3)
            {
                // Each reply byte becomes one character. A reply shorter than three bytes gives an
                // empty string.
                retString = Convert.ToChar(commandBuffer[0]).ToString() + Convert.ToChar(commandBuffer[1]).ToString() + Convert.ToChar(commandBuffer[2]).ToString();
            }
            return retString;
        }
            public string FPGAPowerOn()
            {
            byte[] commandBuffer = SendVendorCommand(FX2Commands.DEV_POWER_ON);

            string retString = "";
            if (commandBuffer.Length >= 2)
            {
                retString = Convert.ToChar(commandBuffer[0]).ToString() + Convert.ToChar(commandBuffer[1]).ToString();
            }
            return retString;
        }
            public string FPGAReset()
            {
            byte[] commandBuffer = SendVendorCommand(FX2Commands.RESET_FPGA);

            string retString = "";
            if (commandBuffer.Length >= 4)
            {
                for (int i = 0; i < 4; i++)
                {
                    retString += Convert.ToChar(commandBuffer[i]).ToString();
                }
            }
            return retString;
        }
            public string FPGAFifoMode()
            {
            byte[] commandBuffer = SendVendorCommand(FX2Commands.DEV_FIFO_MODE_16BIT);

            string retString = "";
            if (commandBuffer.Length >= 2)
            {
                for (int i = 0; i < 2; i++)
                {
                    retString += Convert.ToChar(commandBuffer[i]).ToString();
                }
            }
            return retString;
        }

        #endregion


        /// <summary>
        /// Gets the product id for this device
        /// </summary>
        ///
        public Int16 get_PID()
        {
            // 0 means that no device is open.
            if (myMRDevice != null)
                return this.myMRDevice.Info.Descriptor.ProductID;
            else
                return 0;
        }




        #region Internal USB methods

        /// <summary>
        /// Sends a generic vendor command.
        /// </summary>
        /// <param name="command">Command</param>
        /// <param name="value">Value</param>
        /// <returns>Success</returns>
        public bool SendVendorCommand(byte command, ushort value)
        {
            bool bReturn = false;

            if (this.myMRDevice != null)
            {
                // This 64 is used as both the buffer length and the transfer timeout value.
                int timeout = 64;                       // buffer length
                int bytesReceived = 0;                  // bytes that are received
                byte[] commandBuffer = new byte[timeout];

                string debugMessage = ""; // debug log

                UsbSetupPacket packet = new UsbSetupPacket(); // Construct a Setup packet

                packet.RequestType = 0x40;      // vendor request, host to device
                packet.Request = command;
                packet.Value = (short) value;
                packet.Index = 0;
                packet.Length = 64;

                // The return value only reports whether the control transfer succeeded, and
                // debugMessage is built but never returned.
                bReturn = this.myMRDevice.ControlTransfer(ref packet, commandBuffer, timeout, out bytesReceived);
                for (int i = 0; i < bytesReceived; i++)
                {
                    debugMessage += Convert.ToChar(commandBuffer[i]).ToString();
                }
            }
            return bReturn;
        }

        public byte[] SendVendorCommand(byte command)
        {
            return SendVendorCommand(command, 0, 0);
        }

        /// <summary>
        /// Sends a generic vendor command.
        /// </summary>
        /// <param name="fx2_command">Command</param>
        /// <param name="value">Value</param>
        /// <param name="index">Index</param>
        /// <returns>Data</returns>
        public byte[] SendVendorCommand(byte fx2_command, ushort value, ushort index)
        {
            // With no open device the reply is 64 bytes of 0xFF, so callers check reply content
            // rather than testing for null.
            byte[] data = new byte[64];

            if (this.myMRDevice != null)
            {

                int timeout = 64;
                int bytesReceived = 0;

                string debugMessage = ""; // debug log

                UsbSetupPacket packet = new UsbSetupPacket(); // Construct a Setup packet
                // This is a device-to-host request, so the reply lands in data. Only bytesReceived
                // bytes are fresh; the rest stay 0.
                packet.RequestType = 0xC0;      // vendor request, device to host
                packet.Request = fx2_command;
                // The casts to short keep the bit pattern, so ushort values above 32767 reach the
                // device unchanged.
                packet.Value = (short) value;
                packet.Index = (short) index;
                packet.Length = 64;

                this.myMRDevice.ControlTransfer(ref packet, data, timeout, out bytesReceived);
                for (int i = 0; i < bytesReceived; i++)
                {
                    debugMessage += Convert.ToChar(data[i]).ToString();
                }
                return data;
            }
            else
            {
                for (int i = 0; i < data.Length;i++ )
                {
                    data[i] = 0xFF;
                }
                return data;
            }

        }


        /// <summary>
        /// This overload opens its own handle by serial and closes it after one transfer. It does
        /// not touch any instance's handle.
        /// </summary>
        public static bool SendVendorCommand(string devSerial, byte fx2_command, ushort value)
        {
            bool bReturn = false;

            // Enumerate all UsbDevices
            UsbRegDeviceList lstFoundDevices = UsbDevice.AllLibUsbDevices.FindAll(MyUsbFinder);
            UsbDevice myMRDevice = null;

            for (int i = 0; i < lstFoundDevices.Count; i++)
            {
                if (lstFoundDevices[i].Device.Info.SerialString.Equals(devSerial))
                {
                    lstFoundDevices[i].Open(out myMRDevice);
                    i = lstFoundDevices.Count;
                }

            }

            if (myMRDevice != null)
            {
                int timeout = 64;
                int bytesReceived = 0;
                byte[] commandBuffer = new byte[timeout];

                // Construct a Setup packet
                UsbSetupPacket packet = new UsbSetupPacket();

                packet.RequestType = 0x40;      // vendor request, host to device
                packet.Request = fx2_command;
                packet.Value = (short) value;
                packet.Index = 0;
                packet.Length = 64;

                // Send a setup packet
                bReturn = myMRDevice.ControlTransfer(ref packet, commandBuffer, timeout, out bytesReceived);

                myMRDevice.Close();
            }
            return bReturn;
        }

        #endregion

        #region Programming and Power commands

        /// <summary>
        /// Property getting professional device.
        /// </summary>
        public bool isProffessional { get { return this.myMRDevice.Info.Descriptor.ProductID == pid_l; } }

        /// <summary>
        /// Configure USBMRI1/USBMRI1P Sequencer
        /// </summary>
        /// <param name="filename">File on disk</param>
        /// <returns>Success</returns>
        public bool Configure(string filename) 
        {
            // Print debug info
            this.confMessage = "";
            // File not found
            if (!File.Exists(filename))
            {
                return false;
            }
            // Open file and read data
            BinaryReader br = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read));
            byte[] buffer = br.ReadBytes((int)br.BaseStream.Length);
            br.Close();

            // Bytes read from a file are always bit-reversed before upload.
            return Configure(buffer, true);
        }
        
        /// <summary>
        /// Configure USBMRI1/USBMRI1P Sequencer
        /// </summary>
        /// <param name="byteArray">File in buffer</param>
        /// <param name="rotByte">Reverse the bit order of each byte</param>
        /// <returns>Success</returns>
        public bool Configure(byte[] byteArray, bool rotByte)
        {
            // Print debug info
            confMessage = "";
            // Init general variables
            bool bReturn = false;

                if (this.myMRDevice != null)
                {
                    // These pauses use busy waits, so the calling thread spins for each one.
                    Wait(10); 

                    // Set EP for writing
                    UsbEndpointWriter MRUsbEPwriter = this.myMRDevice.OpenEndpointWriter(WriteEndpointID.Ep02);

                    int iBytesWritten = 0;
                    int bufferlength = byteArray.Length; // arg for later EPwrite.Write

                    // A copy is reversed so that the caller's array is left as passed.
                    byte[] dataCopy = new byte[byteArray.Length];
                    byteArray.CopyTo(dataCopy, 0);
                    // Are the bytes need ordered inversely
                    if (rotByte)
                    {
                        rotBytes(ref dataCopy);
                    }

                    // Order matters: power off, power on, then ProgB with the set pauses, and only
                    // then the bitstream write.
                    this.SendVendorCommand(FX2Commands.DEV_POWER_OFF, 0); // power off

                    Wait(PauseAfterPowerOff);
                    this.SendVendorCommand(FX2Commands.DEV_POWER_ON, 0); // power on

                    Wait(PauseAfterPowerOn );
                    this.SendVendorCommand(FX2Commands.DEV_PROG, 0); // ProgB - Reset the configuration machine

                    Wait(PauseAfterProgB);

                    // Write buffer to endpoint
                    ErrorCode ec = MRUsbEPwriter.Write(dataCopy, 0, bufferlength, 2500, out iBytesWritten);

                    bReturn = (ec == ErrorCode.None);

                    confMessage += "Programming message: " + ec.ToString() + "\n";

                    Wait(10);

                    this.SendVendorCommand(FX2Commands.DEV_FIFO_MODE_16BIT, 0);

                    Wait(10);
                    // Command 0xCE is sent only when the serial-derived firmware number is at
                    // least 20200211.
                    if (USBFirmwareVersion >= 20200211) // new fw
                    {
                        this.SendVendorCommand(FX2Commands.DEV_INFO, 1);
                    }
                    Wait(300);

                    // On a failed bitstream write the writer is disposed and the init commands are
                    // skipped.
                    if (!bReturn)
                    {
                        MRUsbEPwriter.Dispose();
                        return bReturn;
                    }

                    // Initial sequencer commands, 64 bit each
                    ulong[] initCommands = new ulong[] {
                        0xFF45FFFFFFFFFFFF, 0xFF46FFFFFFFFFFFF, 0xFF49000000000000, 0xFF4AFFFFFFFFFFFF,
                        0xFF47000000000000, 0xFF4BFFFFFFFFFFFF, 0xFF4CFFFFFFFFFFFF, 0xFF4E000000000000,
                        0xFF41FFFFFFFFFFFF, 0xFF32FFFFFFFFFFFF, 0xFF02FFFFFFFFFFFF, 0xFA00000000000001,
                        0xFA01000000000A00, 0xFA0100000000050D };

                    // Split each command into four 16 bit words, highest word first
                    ushort[] commandWords = new ushort[initCommands.Length * 4];
                    byte[] commandBytes;
                    for (int i = 0; i < initCommands.Length; i++)
                    {
                        // Each 64-bit command becomes four 16-bit words, highest first;
                        // 0xFA01000000000A00 gives FA01, 0000, 0000, 0A00.
                        commandWords[i * 4 + 3] = (ushort)(initCommands[i] & 0xFFFF);
                        commandWords[i * 4 + 2] = (ushort)((initCommands[i] & 0xFFFF0000) >> 16);
                        commandWords[i * 4 + 1] = (ushort)((initCommands[i] & 0xFFFF00000000) >> 32);
                        commandWords[i * 4] = (ushort)((0xFFFF000000000000 & initCommands[i]) >> 48);
                    }

                    // Each word is sent low byte first
                    commandBytes = new byte[commandWords.Length * 2];
                    for (int i = 0; i < commandWords.Length; i++)
                    {
                        // Each word is sent low byte first, e.g. 0xFA01 goes out as 0x01, 0xFA.
                        commandBytes[i * 2] = (byte)(commandWords[i] % 256);
                        commandBytes[i * 2 + 1] = (byte)(commandWords[i] / 256);
                    }

                    bufferlength = commandBytes.Length;
                    iBytesWritten = 0;

                    // Write commands to endpoint
                    ec = MRUsbEPwriter.Write(commandBytes, 0, bufferlength, 2500, out iBytesWritten);
                    bReturn = (ec == ErrorCode.None);

                    MRUsbEPwriter.Dispose();
                    Wait(300);
                }

            return bReturn;
        }

        /// <summary>
        /// Wait in milliseconds
        /// </summary>
        private void Wait(int ms)
        {
            if (ms > 0)
            {
                DateTime start = DateTime.Now;
                DateTime span = DateTime.Now;

                // DateTime.Now resolution is coarse, so short waits can run longer than asked. The
                // loop never yields the thread.
                while ((span - start).TotalMilliseconds < ms)
                {
                    span = DateTime.Now;
                    // wait is going on
                }
            }
        }
               /// <summary>
        /// Wait in milliseconds
        /// </summary>
        private static void WaitSta(int ms)
        {
            if (ms > 0)
            {
                DateTime start = DateTime.Now;
                DateTime span = DateTime.Now;

                while ((span - start).TotalMilliseconds < ms)
                {
                    span = DateTime.Now;
                    // wait is going on
                }
            }
        }

        #region Power functions

        /// <summary>
        /// Power the USBMRI1/USBMRI1P board.
        /// </summary>
        /// <param name="on">Flag</param>
        /// <returns>Success</returns>
        public bool Power(bool on)
        {
            if (on)
            {
                Wait(10); // Wait 10ms before powering on the board
                return this.SendVendorCommand(FX2Commands.DEV_POWER_ON, 0);
            }
            else
            {
                Wait(10); // Wait 10ms before powering off the board
                return this.SendVendorCommand(FX2Commands.DEV_POWER_OFF, 0);
            }
        }

        /// <summary>
        /// Power the USBMRI1/USBMRI1P board.
        /// </summary>
        /// <param name="devSerial">Serial number of the device</param>
        /// <param name="on">Flag</param>
        /// <returns>Success</returns>
        public static bool Power(string devSerial, bool on)
        {
            if (on)
            {
                WaitSta(10); // Wait 10ms before powering on the board
                return PROMRDevice.SendVendorCommand(devSerial, FX2Commands.DEV_POWER_ON, 0);
            }
            else
            {
                WaitSta(10); // Wait 10ms before powering off the board
                return PROMRDevice.SendVendorCommand(devSerial, FX2Commands.DEV_POWER_OFF, 0);
            }
        }

        #endregion

        #region Other methods

        /// <summary>
        /// Reverses the bit order of each byte
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool rotBytes( ref byte[] data )
        {
            try
            {
                for (int i = 0; i < data.Length; i++)
                {
                    byte bitPatternOld = 0x1;
                    byte bitPatternNew = 0x0;
                    byte temp = data[i];
                    int shiftRight = 7;

                    for (int j = 7; j >= 4; j--)
                    {
                        // The first loop moves the low four bits up, shifting by 7, 5, 3 and 1.
                        // The second moves the high four bits down, shifting by 1, 3, 5 and 7. For
                        // example, 0x01 becomes 0x80 and 0x0F becomes 0xF0.
                        bitPatternNew |= (byte)((bitPatternOld & temp) << shiftRight);
                        bitPatternOld = (byte)(bitPatternOld << 1);
                        shiftRight = shiftRight - 2;
                    }

                    for (int j = 3; j >= 0; j--)
                    {
                        shiftRight = shiftRight + 2;
                        bitPatternNew |= (byte)((bitPatternOld & temp) >> shiftRight);
                        bitPatternOld = (byte)(bitPatternOld << 1);
                    }
                    data[i] = bitPatternNew;
                }

                return true;
            }
            catch
            {
                throw new Exception("Error in: rotBytes(ref byte[] data).");
            }
        }

        #endregion

        #endregion
    }
}
