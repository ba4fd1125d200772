/*
 * Drives one USB device, opened by serial number, through a transmitter, a receiver and a monitor.
 * All three are built on the same device handle, which they get by reference from the PROMRDevice
 * instance, while a sequence object builds the command array. A run begins with
 * StartReceiverAndSend, which zeroes the per-run counters, signals the receiver's shared reset
 * events, clears and re-arms reception, and then hands the commands to the transmitter.
 * Abort_RxFlush stops and flushes both sides, then sends abort words followed by two package-end
 * commands. getMessage turns the counters and timestamps from both sides into a text report.
 */
using System;
using Communication;
using LibUsbDotNet;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;
using System.Threading;
using MRIUnit;

namespace Communication
{
    public class MTalker
    {
        public static string Version = "2019-01-07";

        /// <summary>
        /// Copied into UsbDevice.ForceLibUsbWinBack in Init, before the device is looked up and
        /// opened.
        /// </summary>
        private bool doForceLibusb1 = false;

        #region public members
        public string Info = "Professional Libs";
        private string myDeviceSerial = "";
        public PROMRDevice myDevice;
        /// <summary>
        /// When true, the finalizer sends a power-off to the board if it can still find it on the
        /// bus.
        /// </summary>
        public bool DestructorPowersOff = true;
        /// <summary>
        /// Only a cache: the clockDivisor getter refreshes it from mySequency, so the sequence
        /// object's value always wins.
        /// </summary>
        private int _clockDivisor = 4; // clock divider setting
        #endregion

        #region private members

        private const int _vid = 0x16c0; // vendor ID

        #endregion


        #region - new - TALKER PRO 
        public Transmitter myTX;
        public Receiver myRX;
        public SysMonitor myMon;
        public MRISequency mySequency;

        /// <summary>
        /// Holds the previous run's start time, shifted in by StartReceiverAndSend; it stays
        /// DateTime.MinValue until a second run, so the interval shown in getMessage is huge after
        /// the first run.
        /// </summary>
        public System.DateTime lastStartReceiverAndSendTime = System.DateTime.MinValue;
        public System.DateTime StartReceiverAndSendTime = System.DateTime.MinValue;
        public System.DateTime abortTime = System.DateTime.MinValue;

        public string myMessage = "";
        /// <summary>
        /// Filled either from the sequence object or by passCommandsToSend; getMessage reads its
        /// Length, so one of these must run before it.
        /// </summary>
        private ushort[] myCommands;
        #region Talker
        #region Environment

        /// <summary>
        /// Ctor for MTalker Class, requires valid Device serial number
        /// </summary>
        /// <param name="devSerial">Device serial</param>
        public MTalker(String devSerial ) // intialization of the talker class
        {
            // Uses the same default divisor of 4 as the field initializer.
            Init(devSerial, 4);

        }


        public MTalker(String devSerial, int clockDiv) // intialization of the talker class
        {
            Init(devSerial, clockDiv);
        }



        /// <summary>
        /// The PROMRDevice constructor enumerates devices and throws if no device has this serial,
        /// so the transmitter, receiver and monitor are only built for a device that was opened.
        /// </summary>
        private void Init(String devSerial, int clockDiv)
        {
            UsbDevice.ForceLibUsbWinBack = doForceLibusb1;
            myDevice = new PROMRDevice(devSerial); //contructs the object of class PROMRDevice defined in Device.cs
 
            // Kept so the finalizer can still power the board off by serial when myDevice is null.
            myDeviceSerial = devSerial;      //stores the input variable serialnumber for possible re-initialization



            // All three objects take the device's handle field by reference, so they share one
            // open USB handle.
            myTX = new Transmitter(ref myDevice.myMRDevice);
            myRX = new Receiver(ref myDevice.myMRDevice);
            myMon = new SysMonitor(ref myDevice.myMRDevice);
            mySequency = new MRISequency(clockDiv);
            _clockDivisor = clockDiv;

            this.Info = "";


        }
        /// <summary>
        /// Writes go to both the sequence object and the cache; reads return the sequence object's
        /// current divisor.
        /// </summary>
        public int clockDivisor
        {
            get
            {
                _clockDivisor = mySequency.clockDivisor;
                return _clockDivisor;
            }
            set
            {
                mySequency.clockDivisor = value;
                _clockDivisor = value;
            }
        }


        /// <summary>
        /// Reinits the device and its receiver, transmitter and monitor, e.g. after the USB connection was reset
        /// </summary>
        /// <param name="devSerial"></param>
        public void ReInit(String devSerial)
        {

            myDeviceSerial = devSerial;
            // PROMRDevice.ReInit closes the old handle and opens a new one, so the receiver,
            // transmitter and monitor below must be re-pointed at the new handle field.
            myDevice.ReInit(myDeviceSerial);

            myRX.ReInit(ref myDevice.myMRDevice);
            myTX.ReInit(ref myDevice.myMRDevice);
            myMon.ReInit(ref myDevice.myMRDevice);

        }

        /// <summary>
        /// Destructor for MTalker Class
        /// </summary>
        ~MTalker()
        {
            // If the device object exists and its serial is still enumerated, it is powered off
            // through its own handle. Otherwise the static Power opens the device by serial, sends
            // the command and closes it again.
            if (DestructorPowersOff)
            {
                if (myDevice != null)
                {
                    if (myDevice.IsAvailable)
                    {
                        myDevice.Power(false);
                    }
                }
                else
                {
                    if (PROMRDevice.DeviceAvailable(myDeviceSerial))
                    {
                        PROMRDevice.Power(myDeviceSerial, false);
                    }
                }
            }

        }
        #endregion

        /// <summary>
        /// Releases the receiver, transmitter and monitor before the device that owns their shared
        /// handle.
        /// </summary>
        public void Dispose()
        {
            if (myRX != null)
                myRX.Dispose();
            if (myTX != null)
                myTX.Dispose();
            if (myMon != null)
                myMon.Dispose();
            if (myDevice != null)
                myDevice.Dispose();
        }

        #region Controls
        /// <summary>
        /// Starts Recevier and Sends command
        /// </summary>

        public void StartReceiverAndSend()
        {
            // Always takes a fresh array from the sequence object, replacing anything set through
            // passCommandsToSend.
            myCommands = mySequency.getCommandArray();
            StartReceiverAndSendPassedCommands();

        }
        /// <summary>
        /// Copies element by element, so later changes to the caller's array do not reach what is
        /// sent.
        /// </summary>
        public void passCommandsToSend(ref ushort[] commands)
        {
            myCommands = new ushort[commands.Length];
            for (int i = 0; i < commands.Length; i++)
            {
                myCommands[i] = commands[i];
            }
        }

        /// <summary>
        /// Sends whatever myCommands currently holds, taken either from the sequence object or from
        /// passCommandsToSend.
        /// </summary>
        public void StartReceiverAndSendPassedCommands()
        {
            StartReceiverAndSend(ref myCommands);
        }

        public void StartReceiverAndSend(ref ushort[] commands)
        {
            // Shifts the previous start time before stamping the new one; getMessage reports the
            // gap between them.
            lastStartReceiverAndSendTime = StartReceiverAndSendTime;
            StartReceiverAndSendTime = System.DateTime.Now;

            // Counters are zeroed here so that getMessage reports figures for this run only.
            myRX.last_count_queueACQData = 0;
            myRX.last_count_queuePacketEndReceived = 0;
            myRX.last_count_queuePacketCount = 0;

            myRX.count_processLoops = 0;
            myRX.count_processLoopsData = 0;

            myTX.lastNumberOfCommandsSent = 0;
            myTX.breakCount = 0;
            myRX.count_onReceived = 0;

            try
            {

                // stops the threads 
                myRX.abortProcessThread = true;
                // Both reset events are static on Receiver, so setting them affects every Receiver
                // instance, not only myRX.
                Receiver._manualReset_ProcessLoop.Set();
                Receiver._manualReset_GetData.Set();


                myRX.Clear();
                // Cleared before reception restarts; Abort_RxFlush turns it on only while it
                // flushes, then off again.
                myRX.FlushEnable = false;
                
                myRX.Thread_receiveSamples();
                
                myTX.Thread_sendCommand(ref commands);
            }
            catch (Exception ex)
            {
                // Only the message and source text of the original exception are kept, not the
                // exception itself.
                throw new ArgumentException(ex.Message + "\n" + ex.Source + "\npublic void StartReceiverAndSend(ref ushort[] commands) - talker");
            }

        }


        /// <summary>
        /// Always flushes the receiver as well.
        /// </summary>
        public void Abort(ushort[] abortCommands)
        {
            Abort_RxFlush(abortCommands, true);
        }

        /// <summary>
        /// Records abortTime, so getMessage can show how long after the start the abort came.
        /// </summary>
        public void Abort_RxFlush(ushort[] abortCommands, bool rxFlush)
        {
            abortTime = System.DateTime.Now;
            try
            {

                myRX.abortProcessThread = true;
                Receiver._manualReset_ProcessLoop.Set();
                Receiver._manualReset_GetData.Set();

                myRX.Clear();

                myTX.Abort();
                // Short pauses separate the transmitter's abort and flush steps.
                wait(ms: 1);
                myTX.Flush(); //empties queue of items to send in the middle of a job
                wait(1);
                if (rxFlush)
                    myRX.Flush();
                if (rxFlush)
                    myRX.Flush();
                myRX.FlushEnable = true;

                // Transfers are aborted through the monitor after both queues have been flushed.
                myMon.AbortTransfers();


                // Arrays of four words or fewer, which is one 64-bit command or less, are replaced
                // by the single command SetGradAmpMuteOn.
                if (abortCommands.Length > 4)
                    myTX.sendCommand(ref abortCommands);
                else
                    myTX.sendCommand(Command.SetGradAmpMuteOn);


                // Two package-end commands follow whichever abort command was sent.
                myTX.sendCommand(Command.SetPackageEnd);
                myTX.sendCommand(Command.SetPackageEnd);

                // Reception flushing is switched off before the final flushes, leaving FlushEnable
                // false, as StartReceiverAndSend expects.
                myRX.FlushEnable = false;
                if (rxFlush)
                    myRX.Flush();
                if (rxFlush)
                    myRX.Flush();
                if (rxFlush)
                    myRX.Flush();
                if (rxFlush)
                    myRX.Flush();
            }
            catch (Exception ex)
            {
                // As in StartReceiverAndSend, the original exception is reduced to its message.
                throw new ArgumentException("public void Abort(ushort[] abortCommands) - talker\n" + ex.Message);
            }
        }

        #endregion
       

        /// <summary>
        /// Rebuilds myMessage from scratch on each call. Times that have never been set print as
        /// DateTime.MinValue, so the differences between them can be very large.
        /// </summary>
        public string getMessage()
        {
            DateTime lNow = System.DateTime.Now;

            myMessage = "----------------------------------------\n";

            myMessage += lNow.ToLongTimeString() + "," + lNow.Millisecond + "\n";

            myMessage += "myRX.count_processLoops=" + myRX.count_processLoops + "\n";
            myMessage += "myRX.count_processLoopsData=" + myRX.count_processLoopsData + "\n";
            myMessage += "myRX.count_onReceived=" + myRX.count_onReceived + "\n";
            myMessage += "myRX.count_PacketEnd=" + myRX.count_PacketEnd + "\n";
            myMessage += "myRX.PacketEnds=" + myRX.PacketEnds + "\n";

            myMessage += "myRX.sample_count=" + myRX.sample_count + "\n";
            myMessage += "myRX.receivedDone=" + myRX.receivedDone + "\n";

            myMessage += "\n";
            myMessage += "myRX.queueSizeError=" + myRX.queueSizeError + "\n";

            myMessage += "myRX.last_count_dequeueError=" + myRX.last_count_dequeueError + "\n";
            myMessage += "myRX.count_dequeueError=" + myRX.count_dequeueError + "\n";


            myMessage += "myRX.last_count_queueACQData=" + myRX.last_count_queueACQData + "\n";
            myMessage += "myRX.last_count_queuePacketEndReceived=" + myRX.last_count_queuePacketEndReceived + "\n";
            myMessage += "myRX.last_count_queuePacketCount=" + myRX.last_count_queuePacketCount + "\n";

            myMessage += "myRX.queueACQData.Count=" + myRX.queueACQData.Count + "\n";
            myMessage += "myRX.queuePacketEndReceived.Count=" + myRX.queuePacketEndReceived.Count + "\n";
            myMessage += "myRX.queuePacketCount.Count=" + myRX.queuePacketCount.Count + "\n";
            myMessage += "\n";
            myMessage += "StartReceiverAndSendTime.ToLongTimeString()=" + StartReceiverAndSendTime.ToLongTimeString() + "," + StartReceiverAndSendTime.Millisecond + "\n";
            myMessage += "lastStartReceiverAndSendTime.ToLongTimeString()=" + lastStartReceiverAndSendTime.ToLongTimeString() + "," + lastStartReceiverAndSendTime.Millisecond + "\n";

            myMessage += "(StartReceiverAndSendTime - lastStartReceiverAndSendTime).TotalMilliseconds= " + (StartReceiverAndSendTime - lastStartReceiverAndSendTime).TotalMilliseconds.ToString() + "\n";
            myMessage += "(myRX.lastRX - StartReceiverAndSendTime).TotalMilliseconds= " + (myRX.lastRX - StartReceiverAndSendTime).TotalMilliseconds.ToString() + "\n";
            myMessage += "(myTX.lastTXStart - StartReceiverAndSendTime).TotalMilliseconds= " + (myTX.lastTXStart - StartReceiverAndSendTime).TotalMilliseconds.ToString() + "\n";
            myMessage += "(myTX.lastTXEnd - StartReceiverAndSendTime).TotalMilliseconds= " + (myTX.lastTXEnd - StartReceiverAndSendTime).TotalMilliseconds.ToString() + "\n";
            myMessage += "myRX.lastRX.ToLongTimeString()=" + myRX.lastRX.ToLongTimeString() + "," + myRX.lastRX.Millisecond + "\n";

            myMessage += "myTX.lastTXStart.ToLongTimeString()=" + myTX.lastTXStart.ToLongTimeString() + "," + myTX.lastTXStart.Millisecond + "\n";
            myMessage += "myTX.lastTXEnd.ToLongTimeString()=" + myTX.lastTXEnd.ToLongTimeString() + "," + myTX.lastTXEnd.Millisecond + "\n";
            myMessage += "(myTX.lastTXEnd-myTX.lastTXStart).TotalMilliseconds.ToString()=" + (myTX.lastTXEnd - myTX.lastTXStart).TotalMilliseconds.ToString() + "\n";



            myMessage += "abortTime.ToLongTimeString()=" + abortTime.ToLongTimeString() + "," + abortTime.Millisecond + "\n";

            myMessage += "(abortTime - StartReceiverAndSendTime).TotalMilliseconds= " + (abortTime - StartReceiverAndSendTime).TotalMilliseconds.ToString() + "\n";

            myMessage += "(myRX.processThreadStartTime - StartReceiverAndSendTime).TotalMilliseconds= " + (myRX.processThreadStartTime - StartReceiverAndSendTime).TotalMilliseconds.ToString() + "\n";




            myMessage += "\n";

            myMessage += "myTX.breakCount=" + myTX.breakCount + "\n";
            myMessage += "myTX.lastNumberOfCommandsSent=" + myTX.lastNumberOfCommandsSent + "\n";
            myMessage += "myTX.ErrorCode=" + myTX.ErrorCode + "\n";

            myMessage += "myTX.DataSent=" + myTX.DataSent + "\n";
            myMessage += "myTX.DataToSent=" + myTX.DataToSent + "\n";

            myMessage += "myCommands.Length= " + myCommands.Length.ToString() + "\n";

            myMessage += "\n";

            myMessage += "myRX.usb.DataReceivedEnabled=" + myRX.usb.DataReceivedEnabled + "\n";

            myMessage += "\n";

            return myMessage;
        }


        private void fetchCommands()
        {
            myCommands = mySequency.getCommandArray();
        }

        /// <summary>
        /// Requires the current myCommands to be non-null and non-empty, but then sends a freshly
        /// fetched array from the sequence object.
        /// </summary>
        private void sendCommands()
        {
            if (myCommands != null && myCommands.Length != 0)
            {
                myCommands = mySequency.getCommandArray();
                myTX.Thread_sendCommand(ref myCommands);
            }
            else
            {
                throw new ArgumentException("public void sendCommands() - (myCommands == null) - talker");
            }
        }
        /// <summary>
        /// Polls in 1 ms sleeps until at least ms milliseconds of wall-clock time have passed; ms
        /// of zero or less returns at once. For example, wait(1) returns after at least one
        /// Sleep(1), which can take longer than 1 ms depending on the OS timer.
        /// </summary>
        private void wait(int ms)
        {
            System.DateTime catchTime = System.DateTime.Now;
            while ((System.DateTime.Now - catchTime).TotalMilliseconds < ms)
            {
                System.Threading.Thread.Sleep(1);
            }
        }
        #endregion

        #endregion
    }
}
