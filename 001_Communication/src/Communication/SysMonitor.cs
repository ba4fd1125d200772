/*
 * Polls a USB device for a block of status readings and turns the raw 16-bit reply words into
 * values held in a DEVStatus record. Commands go out as 32-bit words split into 16-bit halves
 * through the EP4 wrapper, and replies come back through the EP8 wrapper into status_data.
 * updateStatusInt is the central path: it sends the fixed status_querry list, receives one reply
 * and decodes it by fixed word positions, so the query order and the decoder's indices must change
 * together. DeviceStatus, IsConfigured, updateStatus and getDeviceStatusAsDoubleArray each run a
 * fresh query before returning. ReInit creates the endpoints and Dispose releases them, after
 * which every query takes the no-endpoint branch.
 */
using System;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.WinUsb;
using System.Collections.Concurrent;

namespace Communication
{
    /// <summary>
    /// Owns one EP4 and one EP8 wrapper at a time; ReInit and Dispose each dispose the current pair
    /// before dropping it, and the decoded readings persist in mMeasurements between queries.
    /// </summary>
    public class SysMonitor : IDisposable
    {
        #region private members
        /// <summary>
        /// Last decoded status; only a successful parse in updateStatusInt fills all of it, while
        /// its failure branches reset a subset and leave the rest at their previous values.
        /// </summary>
        private DEVStatus mMeasurements;
        public bool available;
        public int receivedSamples;

        /// <summary>
        /// The constructor replaces this with a 1024-word buffer; receiveStatus passes it by ref to
        /// the EP8 receive call, and the decoder then branches on its length.
        /// </summary>
        public ushort[] status_data = new ushort[1];
        
        public int recSamples = 1024;
        /// <summary>
        /// Word count used both for status_data and for the EP8 wrapper's ReceiveBufferSize in
        /// ReInit.
        /// </summary>
        public const int _recSamples = 1024;
        
        /// <summary>
        /// Returned by Version(); it is fixed in this class and is separate from the device's own
        /// version, which arrives in mMeasurements.VERSION.
        /// </summary>
        private const string _Version = "20101202";
        private LibUSB.USB_EP4 usb_ep4;
        private LibUSB.USB_EP8 usb_ep8;

        public int oelMessage;

        /// <summary>
        /// Serial captured in ReInit and used by IsAvailable to look the device up again.
        /// </summary>
        private string _devSerial = "";
        private const double SystemTimeResolution = 8e-9; // 8 ns systemtime clock

        private int _delay_in_ms = 30; 

        /// <summary>
        /// Sent as one batch by updateStatusInt; the decoder reads each reply at a fixed index into
        /// status_data, so inserting, removing or reordering an entry shifts every later index. The
        /// list holds 36 words, sent as 72 16-bit words, and ends with PACKETEND_EP8.
        /// </summary>
        private uint[] status_querry =  new uint[] {Status.GET_TR_MAX, 
                                                        Status.GET_TR_CURRENT, 
                                                        Status.GET_RUNTIME_CURRENT,
                                                        Status.SYSMON_TEMPERATURE, 
                                                        Status.SYSMON_TEMPERATURE_MIN,
                                                        Status.SYSMON_TEMPERATURE_MAX,
                                                        Status.SYSMON_VCCINT, 
                                                        Status.SYSMON_VCCINT_MIN,
                                                        Status.SYSMON_VCCINT_MAX,
                                                        Status.SYSMON_VCCAUX,
                                                        Status.SYSMON_VCCAUX_MIN,
                                                        Status.SYSMON_VCCAUX_MAX,
                                                        Status.SYSMON_VPVN, 
                                                        Status.SYSMON_VAUXP0, 
                                                        Status.SYSMON_VAUXP1,
                                                        Status.SYSMON_VAUXP2, 
                                                        Status.SYSMON_VAUXP3, 
                                                        Status.SYSMON_VAUXP4,
                                                        Status.SYSMON_VAUXP5, 
                                                        Status.SYSMON_VAUXP6, 
                                                        Status.SYSMON_VAUXP7,
                                                        Status.SYSMON_VAUXP8,
                                                        Status.GET_VERSION,
                                                        Status.REG_GRADIENT,
                                                        Status.GET_LOOP_COUNTER, 
                                                        Status.CM_LOCKCOUNTER,
                                                        Status.GET_COMPLETE_TR,
                                                        Status.GET_CLOCK1,
                                                        Status.GET_CLOCK2,
                                                        Status.GET_CLOCK3,
                                                        Status.GET_FAN_RPMS,
                                                        Status.GET_FPGA_RUNTIME,
                                                        Status.GET_COMMANDCOUNT,
                                                        Status.GET_LASTADRESS,
                                                        Status.GET_TIME_TRIGGER, 
                                                        Status.PACKETEND_EP8};
        #endregion

        #region Constructor

        /// <summary>
        /// Command words for the device; sendCommand sends each 32-bit value as two 16-bit words,
        /// high half first. Most GET_ words and all SYSMON_ words make up status_querry, while the
        /// reset, switch, fan and gradient words are sent by the public command methods and
        /// abortTransfer.
        /// </summary>
        public class Status
        {
            public const uint TOGGLE_RESET_RUNTIME = 0xB0028000;
            public const uint TOGGLE_RESET_PPGCOUNTER = 0xFFB08000;
            public const uint TOGGLE_PACKETEND_EP6 = 0xB0048000;
            public const uint TOGGLE_MAINRESET = 0xF1008000;
            public const uint SWITCH_RESET_1 = 0xF1038001;
            public const uint SWITCH_RESET_0 = 0xF1038000;
            public const uint GET_TR_MAX = 0xFF320000;
            public const uint GET_TR_CURRENT = 0xFF300000;
            public const uint GET_TIME_TRIGGER = 0xFF310000;
            public const uint GET_RUNTIME_CURRENT = 0xB0000000;
            public const uint GET_FPGA_RUNTIME = 0xB0010000;
            public const uint GET_LOOP_COUNTER = 0x10000000;
            public const uint PACKETEND_EP8 = 0xAAAA8000;
            public const uint DAC_EDGE_FALLING = 0xABCD8001;
            public const uint DAC_EDGE_RISING = 0xABCD8000;
            public const uint SYSMON_TEMPERATURE = 0xB00A8000;
            public const uint SYSMON_VCCINT = 0xB00A8001;
            public const uint SYSMON_VCCAUX = 0xB00A8002;
            public const uint SYSMON_VPVN = 0xB00A8003;
            public const uint SYSMON_VAUXP0 = 0xB00A8010;
            public const uint SYSMON_VAUXP1 = 0xB00A8011;
            public const uint SYSMON_VAUXP2 = 0xB00A8012;
            public const uint SYSMON_VAUXP3 = 0xB00A8013;
            public const uint SYSMON_VAUXP4 = 0xB00A8014;
            public const uint SYSMON_VAUXP5 = 0xB00A8015;
            public const uint SYSMON_VAUXP6 = 0xB00A8016;
            public const uint SYSMON_VAUXP7 = 0xB00A8017;
            public const uint SYSMON_VAUXP8 = 0xB00A8018;
            public const uint SYSMON_TEMPERATURE_MAX = 0xB00A8020;
            public const uint SYSMON_VCCINT_MAX = 0xB00A8021;
            public const uint SYSMON_VCCAUX_MAX = 0xB00A8022;
            public const uint SYSMON_TEMPERATURE_MIN = 0xB00A8024;
            public const uint SYSMON_VCCINT_MIN = 0xB00A8025;
            public const uint SYSMON_VCCAUX_MIN = 0xB00A8026;
            public const uint REG_GRADIENT = 0xFF450000;
            public const uint GET_VERSION = 0x01000000;
            public const uint GET_CLOCK1 = 0x01010000;
            public const uint GET_CLOCK2 = 0x01020000;
            public const uint GET_CLOCK3 = 0x01030000;
            public const uint GET_COMPLETE_TR = 0x01040000;
            public const uint GET_FAN_RPMS = 0x01050000;
            /// <summary>
            /// The low 11 bits of this word carry the duty value that setFanDutyCycle ORs in.
            /// </summary>
            public const uint SET_FAN_CYCLE = 0x01060000;
            public const uint GET_HFDAC_SPI = 0x01070000;
            public const uint CM_LOCKCOUNTER = 0xD0000000;
            public const uint RESET_GRADIENT_ERRORCOUNT = 0xF1020001;
            public const uint GET_COMMANDCOUNT = 0xF1070000;
            public const uint GET_LASTADRESS = 0xF1080000;
        }

        /// <summary>
        /// Counts every updateStatusInt call, including those made with no endpoints; Count()
        /// instead counts only calls that had both endpoints.
        /// </summary>
        public ulong updateStatusCount
        {
            get { return _updateStatusCount; }
            set { _updateStatusCount = value; }
        }


        /// <summary>
        /// Creates a new SysMonitor readout class
        /// </summary>

        public SysMonitor(ref UsbDevice device)
        {

            // Resets mMeasurements first, so readings taken before any successful query hold
            // parseable defaults such as VERSION and LAST_ADRESS of "0".
            clearDEVStatus();

            ReInit(ref device);

            available = true;
            // Grows status_data from its one-word initial array to the 1024-word receive size.
            status_data = new ushort[_recSamples];
        }


        /// <summary>
        /// Rebinds both endpoint wrappers to dev, disposing any existing ones first, so calling it
        /// again does not leave an old wrapper undisposed.
        /// </summary>
        public void ReInit(ref UsbDevice dev)
        {
            if (usb_ep4 != null)
            {
                usb_ep4.Dispose();
                usb_ep4 = null;
            }

            usb_ep4 = new LibUSB.USB_EP4(ref dev);
            // Both wrappers get a TimeOut of 100, in the wrappers' own unit.
            usb_ep4.TimeOut = 100;

            if (usb_ep8 != null)
            {
                usb_ep8.Dispose();
                usb_ep8 = null;
            }

            usb_ep8 = new LibUSB.USB_EP8(ref dev);
            usb_ep8.TimeOut = 100;
            // The EP8 receive size matches _recSamples, the same 1024 words that status_data is
            // sized to.
            usb_ep8.ReceiveBufferSize = _recSamples;
            _devSerial = "";
            _devSerial = dev.Info.SerialString;
        }

        #endregion

        #region Public Methods
        public String Version()
        {
            return _Version;
        }


        /// <summary>
        /// Number of queries that had both endpoints and entered the try block, whether or not the
        /// reply parsed.
        /// </summary>
        public int Count()
        {
            return _count;
        }

        /// <summary>
        /// Sets each wrapper to null after disposing it, so a second Dispose does nothing and later
        /// status queries take the ERRORS = 3 branch instead of using a disposed wrapper.
        /// </summary>
        public void Dispose()
        {
            if (usb_ep4 != null)
            {
                usb_ep4.Dispose();
                usb_ep4 = null;
            }

            if (usb_ep8 != null)
            {
                usb_ep8.Dispose();
                usb_ep8 = null;
            }
        }

        public String DeviceSerial()
        {
            return _devSerial;
        }

        public int updateDelay_ms
        {
            get { return _delay_in_ms; }
            set { _delay_in_ms = value; }
        }
        /// <summary>
        /// Runs a full query before returning, so each call costs one send and one receive.
        /// </summary>
        public DEVStatus DeviceStatus()
        {
            updateStatusInt();
            return mMeasurements;
        }

        /// <summary>
        /// Also runs a full query; true only when that query received without error and got more
        /// than 105 words.
        /// </summary>
        public bool IsConfigured()
        {
            updateStatusInt();
            return isConfigured;
        }

        public bool IsAvailable()
        {
            // Uses the serial captured by the latest ReInit.
            return PROMRDevice.DeviceAvailable(_devSerial);
        }

        public void AbortTransfers()
        {
            abortTransfer();
        }

        /// <summary>
        /// Busy-waits by spinning on DateTime.Now until ms milliseconds have passed, holding the
        /// calling thread rather than sleeping; count++ only gives the loop a body.
        /// </summary>
        static void wait(int ms)
        {
            DateTime start = DateTime.Now;
            int count = 0;
            while((DateTime.Now-start).TotalMilliseconds < ms) { count++; };
        }

        /// <summary>
        /// Sends two command pairs with a pause of about 1 ms between them, so both
        /// TOGGLE_PACKETEND_EP6 words fall between SWITCH_RESET_1 and SWITCH_RESET_0. Exceptions
        /// from sendCommand are not caught here and reach the caller of AbortTransfers.
        /// </summary>
        private void abortTransfer()
        {
            sendCommand(new uint[] { Status.SWITCH_RESET_1, Status.TOGGLE_PACKETEND_EP6 });
            wait(1);
            sendCommand(new uint[] { Status.TOGGLE_PACKETEND_EP6, Status.SWITCH_RESET_0 });
        }

        /// <summary>
        /// Receives into status_data by ref; the returned ErrorCode decides whether updateStatusInt
        /// decodes the reply or resets readings.
        /// </summary>
        private ErrorCode receiveStatus()
        {
            return usb_ep8.receiveSamples_4k(ref status_data);
        }
        
        /// <summary>
        /// Returns the length of whatever array data refers to after the ref call, not a count
        /// reported by the endpoint.
        /// </summary>
        public int receiveData(ref ushort[] data)
        {
            this.usb_ep8.receiveSamples_4k(ref data);
            return data.Length;
        }

        public string ECode_EP8
        {
            get { return this.usb_ep8.ECode; }
        }

        public string ECode_EP4
        {
            get { return this.usb_ep4.ECode; }
        }

        public void Status_sendCommand(uint[] data)
        {
            sendCommand(data);
        }

        /// <summary>
        /// Receives without sending, so pair it with Status_sendCommand; the result is whatever
        /// array the EP8 call leaves in data, starting from an empty one.
        /// </summary>
        public ushort[] Status_receiveStatus()
        {
            ushort[] data = new ushort[0];
            receiveData(ref data);
            return data;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Splits each 32-bit command into two 16-bit words, high half first, then sends them in
        /// one EP4 call and returns that call's result. For example, 0x12345678 becomes 0x1234 then
        /// 0x5678. Exceptions are not caught here; the public single-command methods catch them.
        /// </summary>
        private int sendCommand(uint[] data)
        {
            // convert uint[] into ushort[]
            ushort[] dataConv = new ushort[data.Length*2];
            for (int i = 0; i < data.Length; i++)
            {
                dataConv[i * 2 + 1] = (ushort)(data[i] & 0xffff);
                dataConv[i * 2] = (ushort)((data[i] & 0xffff0000) >>16);
            }
            return usb_ep4.sendCommand(dataConv);
        }

        /// <summary>
        /// Returns the temperature copied by the last updateStatus call without querying; the other
        /// query methods in this class do not refresh it.
        /// </summary>
        public double TEMPERATURE()
        {
            return _TEMPERATURE;
        }

        /// <summary>
        /// Queries, then copies the new temperature into _TEMPERATURE; after a receive error or
        /// exception this copies the 0 written by the failure branches.
        /// </summary>
        public void updateStatus()
        {
            updateStatusInt();
            _TEMPERATURE = mMeasurements.SYSMON_TEMPERATURE;
        }




        /// <summary>
        /// Sends GET_HFDAC_SPI followed by the EP8 packet-end word, then returns the low byte of
        /// the last reply word. A reply of one word or none returns uint.MaxValue, which no low
        /// byte can equal, so callers can tell it apart.
        /// </summary>
        public uint get_HFDAC_SPI_READ()
        {
            uint[] data = new uint[2] { Status.GET_HFDAC_SPI, Status.PACKETEND_EP8 };
            ushort[] send = new ushort[0];
            sendCommand(data);
            receiveData(ref send);
            if (send.Length > 1)
            {
                return (uint)(send[send.Length - 1] & 0xff);
            }
            return uint.MaxValue;
        }





        public double _TEMPERATURE;
        private ulong _updateStatusCount = 0;
        private int _count;
        private bool isConfigured = false;

        /// <summary>
        /// Counts error-free receives whose reply had 105 words or fewer; those replies are left
        /// undecoded.
        /// </summary>
        public int WrongSize = 0;

        /// <summary>
        /// Milliseconds for the send step and, separately, for the receive step of the last query;
        /// the receive time is the total since timeStamp_Querry minus the send time.
        /// </summary>
        public double elapsedQuerryTime_send;
        public double elapsedQuerryTime_receive;

        public int count_ExceptionsCatched;
        public int count_BytesSent;
        public int count_BytesReceived;

        public string InnerEX = "";
        public int dataRec = 5;
        public string StatusMessage = "";
        public DateTime timeStamp_Querry = DateTime.MinValue;

        /// <summary>
        /// Runs one query: sends status_querry on EP4, receives the reply on EP8 and decodes it
        /// into mMeasurements. ERRORS ends at 0 after a full decode, stays 1 when the reply was too
        /// short, is 1 after a receive error, 2 after an exception and 3 when either endpoint is
        /// missing. isConfigured is cleared at the start and set only after a full decode.
        /// </summary>
        private void updateStatusInt()
        {
            isConfigured = false;
            _updateStatusCount++;

            if ((usb_ep4 != null) && (usb_ep8 != null))
            {
                try
                {
                    _count++;
                    
                    timeStamp_Querry = DateTime.Now;

                    count_BytesSent = sendCommand(status_querry);

                    elapsedQuerryTime_send = (DateTime.Now - timeStamp_Querry).TotalMilliseconds;

                    // Preset to 1 so that a short reply, which decodes nothing, leaves the record
                    // marked as failed.
                    mMeasurements.ERRORS = 1;
                    // The parser checks status_data.Length for more than 105, exactly 109 or
                    // exactly 111 words, so the array left after this ref call decides which
                    // fields get filled.
                    ErrorCode errorCodeReceive = receiveStatus();

                    elapsedQuerryTime_receive = (DateTime.Now - timeStamp_Querry).TotalMilliseconds - elapsedQuerryTime_send;

                    count_BytesReceived = usb_ep8.rec8_index;
               
                    StatusMessage = "Send=" + usb_ep4.ECode + ", Receive=" + errorCodeReceive.ToString();
                   
                    if (errorCodeReceive == ErrorCode.None)
                    {
                        // Index 105 is the highest fixed position read below, so this guards every
                        // fixed read; readings sit at fixed positions, with TR_MAX at 2 to 4,
                        // TR_CURRENT at 7 to 9 and most later readings three words apart, such as
                        // temperature at 15, 18 and 21.
                        if (status_data.Length > 105)
                        {
                            // Three 16-bit words form a 48-bit tick count, scaled at 8 ns per
                            // tick. For example, 125,000,000 ticks gives 1.0 s. The GET_TR_MAX
                            // reply comes first, then the GET_TR_CURRENT reply.
                            mMeasurements.TR_CURRENT = (status_data[7] * Math.Pow(2, 32) + (status_data[8] * Math.Pow(2, 16) + status_data[9]))*SystemTimeResolution;
                            mMeasurements.TR_MAX = (status_data[2] * Math.Pow(2, 32) + (status_data[3] * Math.Pow(2, 16) + status_data[4]))*SystemTimeResolution;
                            // A 32-bit count scaled by 0.001; for example, words 1 and 0 give
                            // 65536 × 0.001 = 65.536. A later branch rescales it when the system
                            // clock divisor is not 4.
                            mMeasurements.RUNTIME_CURRENT = (status_data[11] * 65536 + status_data[12]) * 0.001;
                            // Raw 620 gives 620 × 503.975 / 1024 − 273.15 ≈ 31.99; the min and max
                            // use the same formula on their own words.
                            mMeasurements.SYSMON_TEMPERATURE = status_data[15] * 503.975 / 1024 - 273.15;
                            mMeasurements.SYSMON_TEMPERATURE_MIN = status_data[18] * 503.975 / 1024 - 273.15;
                            mMeasurements.SYSMON_TEMPERATURE_MAX = status_data[21] * 503.975 / 1024 - 273.15;
                            // Raw word / 1024 × 3, so 341 gives about 0.999 and 1023 about 2.997;
                            // the VCCAUX readings use the same scale.
                            mMeasurements.SYSMON_VCCINT = (status_data[24] * 1.0 / 1024 * 3);
                            mMeasurements.SYSMON_VCCINT_MIN = (status_data[27] * 1.0 / 1024 * 3);
                            mMeasurements.SYSMON_VCCINT_MAX = (status_data[30] * 1.0 / 1024 * 3);
                            mMeasurements.SYSMON_VCCAUX = (status_data[33] * 1.0 / 1024 * 3);
                            mMeasurements.SYSMON_VCCAUX_MIN = (status_data[36] * 1.0 / 1024 * 3);
                            mMeasurements.SYSMON_VCCAUX_MAX = (status_data[39] * 1.0 / 1024 * 3);
                            // VPVN and the auxiliary inputs are stored as raw words with no
                            // scaling.
                            mMeasurements.SYSMON_VPVN = status_data[42];
                            mMeasurements.SYSMON_VAUXP0 = status_data[45];
                            mMeasurements.SYSMON_VAUXP1 = status_data[48];
                            mMeasurements.SYSMON_VAUXP2 = status_data[51];
                            mMeasurements.SYSMON_VAUXP3 = status_data[54];
                            mMeasurements.SYSMON_VAUXP4 = status_data[57];
                            mMeasurements.SYSMON_VAUXP5 = status_data[60];
                            mMeasurements.SYSMON_VAUXP6 = status_data[63];
                            mMeasurements.SYSMON_VAUXP7 = status_data[66];
                            mMeasurements.SYSMON_VAUXP8 = status_data[69];
                            // Joins two words into a 32-bit number and stores it as a decimal
                            // string padded to eight digits; words 0 and 1234 give "00001234". The
                            // version checks further down search this string.
                            mMeasurements.VERSION = (status_data[71] * 65536 + status_data[72]).ToString().PadLeft(8, '0');
                            // Bits decoded below: bit 0 on, bit 1 clear means muted, bit 2 clear
                            // means sleep, bit 3 clear means softmute enabled, bit 4 soft-muted,
                            // bit 5 PPG active, bit 6 DCM locked, bits 8 and 16 the two fault
                            // values (0 or 1 each), bits 10 to 15 digital inputs and bits 24 to 31
                            // the softmute count. For example, 0x0D sets on and muted true, and
                            // sleep and softmute-enabled false.
                            int regGrad = status_data[74] * 65536 + status_data[75];
                            mMeasurements.isGradAmpOn = (regGrad & 0x01) == 0x01;
                            mMeasurements.isGradAmpMuted = !((regGrad & 0x02) == 0x02);
                            mMeasurements.isGradAmpSleep = !((regGrad & 0x04) == 0x04);
                            mMeasurements.isGradAmpSoftmuteEnabled = !((regGrad & 0x08) == 0x08);
                            mMeasurements.isGradAmpSoftMuted = ((regGrad & 0x10) >> 4) == 0x01;
                            // Shifting by 4 leaves bit 5 at value 2 and bit 6 at value 4, which is
                            // why these two compare with 0x02 and 0x04 rather than 0x01.
                            mMeasurements.isPPGActive = ((regGrad & 0x20) >> 4) == 0x02;
                            mMeasurements.isGradDCMLocked = ((regGrad & 0x40) >> 4) == 0x04;
                            mMeasurements.COUNT_GRADIENT1_FAULTS = (uint)((regGrad & 0x0100) >> 8);
                            mMeasurements.COUNT_GRADIENT2_FAULTS = (uint)((regGrad & 0x010000) >> 16);
                            mMeasurements.COUNT_SOFTMUTE = ((uint)(regGrad & 0xff000000)) >> 24;
                            mMeasurements.DIGITAL_INPUTS = ((regGrad & 0xfc00) >> 10);

                            // Second word pair: bit 0 overflow, bits 1 to 12 acquisition count,
                            // bits 13 to 30 loop count. For example, 0x4003 gives OVERFLOW 1,
                            // ACQ_COUNT 1 and LOOP_COUNT 2.
                            regGrad = status_data[77] * 65536 + status_data[78];
                            mMeasurements.OVERFLOW = regGrad & 0x01;
                            mMeasurements.ACQ_COUNT = (regGrad >> 1) & 0xfff;

                            mMeasurements.LOOP_COUNT = (regGrad >> 13) & 0x3ffff;
                            // status_data[80] is shared: its low 4 bits are the top of this 20-bit
                            // lock count and also the DAC divisor, bits 4 to 7 the ADC divisor and
                            // bits 8 to 15 the system divisor.
                            mMeasurements.LOCKCOUNT = (status_data[80] & 0x0f) * 65536 + status_data[81];
                            // The uint cast turns a product that wrapped negative in int
                            // arithmetic back into the unsigned 32-bit tick count before scaling
                            // by 8 ns.
                            mMeasurements.COMPLETE_TR = ((uint)(status_data[83] * 65536 + status_data[84])) * SystemTimeResolution;
                            // Clock words are scaled by 10, so a raw 12,500,000 gives 125,000,000.
                            mMeasurements.CLOCK_SYS = (status_data[86] * 65536 + status_data[87])*10.0;
                            mMeasurements.CLOCK_DIVISOR_SYS = (status_data[80] & 0xFF00)>>8;
                            mMeasurements.CLOCK_ADC = (status_data[89] * 65536 + status_data[90]) * 10.0;
                            mMeasurements.CLOCK_DIVISOR_ADC = (status_data[80] & 0xF0) >> 4;
                            mMeasurements.CLOCK_DAC = (status_data[92] * 65536 + status_data[93]) * 10.0;
                            mMeasurements.CLOCK_DIVISOR_DAC = status_data[80] & 0x0F;
                            // Raw × 4 × 60 / 2, that is raw × 120, so 25 gives 3000.
                            mMeasurements.FAN_RPMS = (status_data[95] * 65536 + status_data[96]) * 4.0 * 60 * (1.0 / 2.0);
                            mMeasurements.RUNTIME_FPGA = (status_data[98] * 65536 + status_data[99]) * 0.001;
                            mMeasurements.COMMAND_COUNT = status_data[101] * 65536 + status_data[102];
                            // Kept as decimal strings; getDeviceStatusAsDoubleArray parses them
                            // back.
                            mMeasurements.LAST_ADRESS = status_data[104].ToString();
                            mMeasurements.LAST_DATA_15 = status_data[105].ToString();

                            // With 109 words the trigger time is a 32-bit tick count at 107 and
                            // 108; with 111 words it is a 48-bit count at 108 to 110. Any other
                            // length leaves TIME_TRIGGER at its previous value.
                            if (status_data.Length == 109)
                            {
                                mMeasurements.TIME_TRIGGER = ((uint)(status_data[107] * 65536 + status_data[108])) * SystemTimeResolution;
                            }
                            else if (status_data.Length == 111)
                            {
                                mMeasurements.TIME_TRIGGER = (status_data[108] * Math.Pow(2, 32) + (status_data[109] * Math.Pow(2, 16) + status_data[110])) * SystemTimeResolution;
                            }
                            
                            // Versions containing either substring report divisors as 0 and keep
                            // the 8 ns scaling. For other versions a system divisor d other than 4
                            // rescales both runtimes by d / 4 and the three tick counts to 2d ns
                            // per tick; d = 5 gives 10 ns per tick and runtimes × 1.25, while d =
                            // 4 matches the 8 ns default and skips this branch. A divisor of 0
                            // makes all five values 0.
                            if ((mMeasurements.VERSION.Contains("0221017"))||(mMeasurements.VERSION.Contains("0190123")))
                            {
                                mMeasurements.CLOCK_DIVISOR_SYS = 0;
                                mMeasurements.CLOCK_DIVISOR_ADC = 0;
                                mMeasurements.CLOCK_DIVISOR_DAC = 0;
                            }
                            else if (mMeasurements.CLOCK_DIVISOR_SYS != 4)
                            {
                                mMeasurements.RUNTIME_CURRENT = ((status_data[11] * 65536 + status_data[12]) * 0.001) * ((double)(mMeasurements.CLOCK_DIVISOR_SYS) / 4);
                                mMeasurements.RUNTIME_FPGA = ((status_data[98] * 65536 + status_data[99]) * 0.001) * ((double)(mMeasurements.CLOCK_DIVISOR_SYS) / 4);
                                mMeasurements.COMPLETE_TR = ((uint)(status_data[83] * 65536 + status_data[84])) * (1.0 / (1e9 / (2 * (mMeasurements.CLOCK_DIVISOR_SYS))));
                                mMeasurements.TR_CURRENT = (status_data[7] * Math.Pow(2, 32) + (status_data[8] * Math.Pow(2, 16) + status_data[9])) * (1.0 / (1e9 / (2 * (mMeasurements.CLOCK_DIVISOR_SYS))));
                                mMeasurements.TR_MAX = (status_data[2] * Math.Pow(2, 32) + (status_data[3] * Math.Pow(2, 16) + status_data[4])) * (1.0 / (1e9 / (2 * (mMeasurements.CLOCK_DIVISOR_SYS))));
                            }
                            // Reached only after a full decode, so ERRORS 0 together with
                            // isConfigured true means the record is current.
                            mMeasurements.ERRORS = 0;
                            isConfigured = true;

                        }
                        else
                        {
                            WrongSize++;
                        }
                    }
                    else
                    {
                        // Receive failed: clears only the voltage, temperature and clock fields,
                        // sets VERSION to "0" and RUNTIME_FPGA to double.MaxValue; all other
                        // fields keep the previous query's values.
                        mMeasurements.SYSMON_VCCINT = 0;
                        mMeasurements.SYSMON_VCCINT_MIN = 0;
                        mMeasurements.SYSMON_VCCINT_MAX = 0;
                        mMeasurements.SYSMON_TEMPERATURE = 0;
                        mMeasurements.SYSMON_TEMPERATURE_MIN = 0;
                        mMeasurements.SYSMON_TEMPERATURE_MAX = 0;
                        mMeasurements.VERSION = "0";
                        mMeasurements.CLOCK_SYS = 0;
                        mMeasurements.CLOCK_ADC = 0;
                        mMeasurements.CLOCK_DAC = 0;
                        mMeasurements.RUNTIME_FPGA = double.MaxValue;
                        mMeasurements.ERRORS = 1;
                        isConfigured = false;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the send, the receive or the decoding end here; the message
                    // and source go to InnerEX and the same subset of fields is reset, but VERSION
                    // keeps its last value.
                    count_ExceptionsCatched++;
               
                    InnerEX = ex.Message + "\n" + ex.Source;

                    mMeasurements.SYSMON_VCCINT = 0;
                    mMeasurements.SYSMON_VCCINT_MIN = 0;
                    mMeasurements.SYSMON_VCCINT_MAX = 0;
                    mMeasurements.SYSMON_TEMPERATURE = 0;
                    mMeasurements.SYSMON_TEMPERATURE_MIN = 0;
                    mMeasurements.SYSMON_TEMPERATURE_MAX = 0;
                    mMeasurements.CLOCK_SYS = 0;
                    mMeasurements.CLOCK_ADC = 0;
                    mMeasurements.CLOCK_DAC = 0;
                    mMeasurements.RUNTIME_FPGA = double.MaxValue;
                    mMeasurements.ERRORS = 2;
                    isConfigured = false;
                }
            }
            else
            {
                // Either endpoint is missing, as after Dispose: nothing is sent and ERRORS becomes
                // 3.
                mMeasurements.SYSMON_VCCINT = 0;
                mMeasurements.SYSMON_VCCINT_MIN = 0;
                mMeasurements.SYSMON_VCCINT_MAX = 0;
                mMeasurements.SYSMON_TEMPERATURE = 0;
                mMeasurements.SYSMON_TEMPERATURE_MIN = 0;
                mMeasurements.SYSMON_TEMPERATURE_MAX = 0;
                mMeasurements.CLOCK_SYS = 0;
                mMeasurements.CLOCK_ADC = 0;
                mMeasurements.CLOCK_DAC = 0;
                mMeasurements.RUNTIME_FPGA = double.MaxValue;
                isConfigured = false;
                mMeasurements.ERRORS = 3;
            }

        }

        /// <summary>
        /// Failures increment ERRORS instead of throwing; every branch of the next status query
        /// overwrites ERRORS, so the increment shows only until then.
        /// </summary>
        public void resetRuntime()
        {
            try
            {
                sendCommand(new uint[] { Status.TOGGLE_RESET_RUNTIME });
            }
            catch
            {
                mMeasurements.ERRORS++;
            }
        }


        /// <summary>
        /// Scales the percentage by 19.2 and keeps the low 11 bits in the command word; 50 gives
        /// 960 (0x3C0) and 100 gives 1920 (0x780). The cast drops fractions, so 50.1 gives 961.
        /// </summary>
        public void setFanDutyCycle(double percentage)
        {
            try
            {
                uint percentage10bit = (uint)(19.2 * percentage);
                sendCommand(new uint[] { Status.SET_FAN_CYCLE | (0x000007FF & percentage10bit) });
            }
            catch { mMeasurements.ERRORS++; }
        }
        /// <summary>
        /// Sends one fixed command; as with resetRuntime, a failure only increments ERRORS.
        /// </summary>
        public void resetLoopCounter()
        {
            try
            {
                sendCommand(new uint[] { Status.TOGGLE_RESET_PPGCOUNTER });
            }
            catch { mMeasurements.ERRORS++; }
        }
        /// <summary>
        /// Sends one fixed command; a failure only increments ERRORS.
        /// </summary>
        public void resetGradientFaultCounter()
        {
            try
            {
                sendCommand(new uint[] { Status.RESET_GRADIENT_ERRORCOUNT });
            }
            catch { mMeasurements.ERRORS++; }
        }

        /// <summary>
        /// Wraps the word in an array so the private overload does the 16-bit split, and turns any
        /// exception into an ERRORS increment.
        /// </summary>
        public void sendCommand(uint command)
        {
            try
            {
                sendCommand(new uint[] { command });
            }
            catch { mMeasurements.ERRORS++; }
        }

        /// <summary>
        /// Runs a fresh query and flattens the record into 53 doubles in a fixed order that differs
        /// from status_querry; callers index by position, so adding or moving an entry shifts the
        /// later ones. Booleans become 1.0 or 0.0, and VERSION, LAST_ADRESS and LAST_DATA_15 are
        /// parsed from their decimal strings.
        /// </summary>
        public double[] getDeviceStatusAsDoubleArray()
        {
            updateStatusInt();
            double[] statusArray = {    mMeasurements.TR_MAX,
                                        mMeasurements.TR_CURRENT,
                                        mMeasurements.TIME_TRIGGER,
                                        mMeasurements.RUNTIME_CURRENT,
                                        mMeasurements.RUNTIME_FPGA,
                                        mMeasurements.COUNT_GRADIENT1_FAULTS,
                                        mMeasurements.COUNT_GRADIENT2_FAULTS,
                                        mMeasurements.COUNT_SOFTMUTE,
                                        mMeasurements.SYSMON_TEMPERATURE,
                                        mMeasurements.SYSMON_VCCINT,
                                        mMeasurements.SYSMON_VCCAUX,
                                        mMeasurements.SYSMON_VPVN,
                                        mMeasurements.SYSMON_VAUXP0,
                                        mMeasurements.SYSMON_VAUXP1,
                                        mMeasurements.SYSMON_VAUXP2,
                                        mMeasurements.SYSMON_VAUXP3,
                                        mMeasurements.SYSMON_VAUXP4,
                                        mMeasurements.SYSMON_VAUXP5,
                                        mMeasurements.SYSMON_VAUXP6,
                                        mMeasurements.SYSMON_VAUXP7,
                                        mMeasurements.SYSMON_VAUXP8,
                                        mMeasurements.SYSMON_TEMPERATURE_MAX,
                                        mMeasurements.SYSMON_VCCINT_MAX,
                                        mMeasurements.SYSMON_VCCAUX_MAX,
                                        mMeasurements.SYSMON_TEMPERATURE_MIN,
                                        mMeasurements.SYSMON_VCCINT_MIN,
                                        mMeasurements.SYSMON_VCCAUX_MIN,
                                        mMeasurements.COMPLETE_TR,
                                        mMeasurements.CLOCK_ADC,
                                        mMeasurements.CLOCK_DAC,
                                        mMeasurements.CLOCK_SYS,
                                        mMeasurements.FAN_RPMS,
                                        Convert.ToDouble(mMeasurements.LOOP_COUNT),
                                        Convert.ToDouble(mMeasurements.ACQ_COUNT),
                                        Convert.ToDouble(mMeasurements.OVERFLOW),
                                        Convert.ToDouble(mMeasurements.LOCKCOUNT),
                                        Convert.ToDouble(mMeasurements.DIGITAL_INPUTS),
                                        Convert.ToDouble(mMeasurements.CLOCK_DIVISOR_SYS),
                                        Convert.ToDouble(mMeasurements.CLOCK_DIVISOR_ADC),
                                        Convert.ToDouble(mMeasurements.CLOCK_DIVISOR_DAC),
                                        Convert.ToDouble(mMeasurements.COMMAND_COUNT),
                                        Convert.ToDouble(mMeasurements.ERRORS),
                                        Convert.ToDouble(mMeasurements.isGradAmpMuted),
                                        Convert.ToDouble(mMeasurements.isGradAmpSleep),
                                        Convert.ToDouble(mMeasurements.isGradAmpOn),
                                        Convert.ToDouble(mMeasurements.isGradAmpSoftmuteEnabled),
                                        Convert.ToDouble(mMeasurements.isGradAmpSoftMuted),
                                        Convert.ToDouble(mMeasurements.isPPGActive),
                                        Convert.ToDouble(mMeasurements.isGradDCMLocked),
                                        Convert.ToDouble(mMeasurements.isMuted),
                                        double.Parse(mMeasurements.VERSION),
                                        double.Parse(mMeasurements.LAST_ADRESS),
                                        double.Parse(mMeasurements.LAST_DATA_15)};

            return statusArray;
        }

        /// <summary>
        /// Sets every reading to a start value: numbers 0, strings "0", and the flags to muted,
        /// asleep, amp off, softmute enabled, soft-muted, PPG inactive and DCM locked.
        /// </summary>
        private void clearDEVStatus()
        {
            mMeasurements.TR_MAX = 0;
            mMeasurements.TR_CURRENT = 0;
            mMeasurements.TIME_TRIGGER = 0;
            mMeasurements.LOOP_COUNT = 0;
            mMeasurements.ACQ_COUNT = 0;
            mMeasurements.OVERFLOW = 0;
            mMeasurements.LOCKCOUNT = 0;
            mMeasurements.RUNTIME_CURRENT = 0;
            mMeasurements.RUNTIME_FPGA = 0;
            mMeasurements.COUNT_GRADIENT1_FAULTS = 0;
            mMeasurements.COUNT_GRADIENT2_FAULTS = 0;
            mMeasurements.COUNT_SOFTMUTE = 0;
            mMeasurements.DIGITAL_INPUTS = 0;
            mMeasurements.COMMAND_COUNT = 0;
            mMeasurements.LAST_ADRESS = "0";
            mMeasurements.LAST_DATA_15 = "0";
            mMeasurements.SYSMON_TEMPERATURE = 0;
            mMeasurements.SYSMON_VCCINT = 0;
            mMeasurements.SYSMON_VCCAUX = 0;
            mMeasurements.SYSMON_VPVN = 0;
            mMeasurements.SYSMON_VAUXP0 = 0;
            mMeasurements.SYSMON_VAUXP1 = 0;
            mMeasurements.SYSMON_VAUXP2 = 0;
            mMeasurements.SYSMON_VAUXP3 = 0;
            mMeasurements.SYSMON_VAUXP4 = 0;
            mMeasurements.SYSMON_VAUXP5 = 0;
            mMeasurements.SYSMON_VAUXP6 = 0;
            mMeasurements.SYSMON_VAUXP7 = 0;
            mMeasurements.SYSMON_VAUXP8 = 0;
            mMeasurements.SYSMON_TEMPERATURE_MAX = 0;
            mMeasurements.SYSMON_VCCINT_MAX = 0;
            mMeasurements.SYSMON_VCCAUX_MAX = 0;
            mMeasurements.SYSMON_TEMPERATURE_MIN = 0;
            mMeasurements.SYSMON_VCCINT_MIN = 0;
            mMeasurements.SYSMON_VCCAUX_MIN = 0;
            mMeasurements.COMPLETE_TR = 0;
            mMeasurements.isMuted = true;
            mMeasurements.VERSION = "0";
            mMeasurements.ERRORS = 0;
            mMeasurements.isGradAmpMuted = true;
            mMeasurements.isGradAmpSleep = true;
            mMeasurements.isGradAmpOn = false;
            mMeasurements.isGradAmpSoftmuteEnabled = true;
            mMeasurements.isGradAmpSoftMuted = true;
            mMeasurements.isPPGActive = false;
            mMeasurements.isGradDCMLocked = true;
        }

        #endregion

    }
}
