/*
 * Turns 64-bit commands into packets of 16-bit words and writes them to a USB endpoint wrapper,
 * either on the caller's thread or on a background thread. addCommandToArray takes a 16-bit
 * address from the top bits of each command, and createAdressData appends four words per command
 * to a growing array. Thread_sendCommand copies the caller's array and starts a highest-priority
 * thread, which takes an Interlocked flag so that only one threaded send writes at a time. Every
 * send path sets _dataToSent and _dataSent, and the endpoint must exist, so after Dispose, ReInit
 * has to run before any further call.
 */
using LibUSB;
using System;
using System.Threading;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace Communication
{
	public class Transmitter
	{
		/// <summary>
		/// Owned by this class: ReInit and Dispose dispose it, and it is null after Dispose, so the
		/// pass-through members below would then throw.
		/// </summary>
		private USB_EP2 usb;		
		private Thread sendThread;		
		private int _dataSent;
		private bool _sentDone = false;
		private int _dataToSent;
		private ushort[] _commands;
		private int _Thread_sendCommandIsActive = 0;

		/// <summary>
		/// Set from sendCommand_matlab, so it holds a byte count, or 0 when the send failed or the
		/// wait timed out.
		/// </summary>
		public int lastNumberOfCommandsSent;
		public int breakCount;
		public DateTime lastTXStart;
		public DateTime lastTXEnd;
		/// <summary>
		/// Milliseconds that Thread_send waits for the flag before giving up.
		/// </summary>
		public int Thread_sendCommandTimeOut = 1000;

		public Transmitter(ref UsbDevice dev)
		{
			ReInit(ref dev);
		}

		/// <summary>
		/// Disposes any existing endpoint before creating the new one, so at most one wrapper is
		/// held.
		/// </summary>
		public void ReInit(ref UsbDevice dev)
		{
			if(usb != null)
			{
				usb.Dispose();
				usb = null;				
			}

			usb = new USB_EP2(ref dev);
		}


		public void Dispose()
		{
			if(usb != null) {usb.Dispose(); usb = null;}
		}
		public bool Abort() { return usb.Abort(); }
		public bool Flush() { return usb.Flush(); }
		public bool Reset() { return usb.Reset(); }
		public String ErrorCode { get {return usb.ECode;}}
		public int TimeOut {get {return usb.TimeOut;} set {usb.TimeOut = value;}}
		public int DataSent {get {return _dataSent;}}
		public bool sentDone {get {return _sentDone;}}
		public int DataToSent {get {return _dataToSent;}}

		public void TurnOn()
		{
			// addCommandToArray packs each of these eleven entries into four words, and all 44
			// words go out in a single transfer.
			ulong[] c_Power_Source_Set2_ON = {
				0xFF45_FFFF_FFFF_FFFF,
				0xFF46_FFFF_FFFF_FFFF,
				0xFF49_0000_0000_0000,
				0xFF4A_FFFF_FFFF_FFFF,
				0xFF47_0000_0000_0000,
				0xFF4B_FFFF_FFFF_FFFF,
				0xFF4C_FFFF_FFFF_FFFF,
				0xFF4E_0000_0000_0000,
				0xFF41_FFFF_FFFF_FFFF,
				0xFF33_FFFF_FFFF_FFFF,
				0xFF02_FFFF_FFFF_FFFF
			};
			sendCommands(c_Power_Source_Set2_ON);
		}

		/// <summary>
		/// Builds a packet of exactly four words from an empty array.
		/// </summary>
		public void sendCommand(ulong command)
		{
			ushort[] commands = { };
			addCommandToArray(ref commands, command);
			usb.sendCommand(commands);
		}

		/// <summary>
		/// Copying lets the caller reuse its array while the send thread is still running.
		/// </summary>
		public void CopyCommands(ref ushort[] command)
		{
			_commands = new ushort[command.Length];
			command.CopyTo(_commands, 0);
		}

		/// <summary>
		/// Returns at once. The outcome shows up later in lastNumberOfCommandsSent, lastTXStart and
		/// lastTXEnd, and each call replaces the sendThread reference.
		/// </summary>
		public void Thread_sendCommand(ref ushort[] command)
		{
			CopyCommands(ref command);			
			sendThread = new Thread(Thread_send);
			sendThread.Priority = ThreadPriority.Highest;
			sendThread.Start(_commands);
		}
		/// <summary>
		/// The setter writes the flag directly, without Interlocked. Setting it to true makes every
		/// later threaded send wait and then time out without sending.
		/// </summary>
		public bool Thread_sendCommandIsActive
		{
			get {return _Thread_sendCommandIsActive != 0;}
			set {_Thread_sendCommandIsActive = value ? 1 : 0;}
		}

		private void Thread_send(object commands)
		{			
			ushort[] threadCommands = (ushort[])commands;
			DateTime startTime = DateTime.Now;			
			TimeSpan deltaTime = (DateTime.Now - startTime);

			// Polls every 10 ms while another send holds the flag, and gives up after
			// Thread_sendCommandTimeOut ms. breakCount stops rising at 1000. Taking the flag is
			// one atomic step, so only one send holds it.
			bool isFree = Interlocked.CompareExchange(ref _Thread_sendCommandIsActive, 1, 0) == 0;
			while(!isFree)
			{
				Thread.Sleep(10);

				deltaTime = (DateTime.Now - startTime);
				if(deltaTime.TotalMilliseconds >= Thread_sendCommandTimeOut)
				{
					if(breakCount >= 1000)
					{
						break;
					}
					else
					{
						breakCount++;
						break;
					}
				}
				isFree = Interlocked.CompareExchange(ref _Thread_sendCommandIsActive, 1, 0) == 0;
			}

			if(isFree)
			{				
				lastTXStart = System.DateTime.Now;
				lastNumberOfCommandsSent = sendCommand_matlab(ref threadCommands);
				lastTXEnd = System.DateTime.Now;

				// The flag is released only after the write returns, which keeps threaded sends
				// from overlapping.
				_Thread_sendCommandIsActive = 0;
			}
			else
			{
				// Reached only when the wait ended by timeout with the flag still set. Nothing is
				// sent, which lastNumberOfCommandsSent 0 and breakCount report, because an
				// exception on the send thread would end the process.
				lastNumberOfCommandsSent = 0;
			}
		}

		/// <summary>
		/// Resets the counters and error code, but leaves _sentDone as it was.
		/// </summary>
		public void Clear()
		{					
			_dataSent = 0;			
			usb.ECode = LibUsbDotNet.Main.ErrorCode.None.ToString();
			_dataToSent = 0;
		}

		public String Thread_ThreadState()
		{
			// sendThread stays null until the first Thread_sendCommand, which counts as unstarted.
			return sendThread == null ? ThreadState.Unstarted.ToString() : sendThread.ThreadState.ToString();
		}

		/// <summary>
		/// Same steps as the public sendCommand, but any exception, including the short-write one,
		/// becomes a return value of 0. If usb.sendCommand itself throws, _sentDone keeps its
		/// previous value.
		/// </summary>
		private int sendCommand_matlab(ref ushort[] command)
		{
			try
			{
				_dataToSent = command.Length * sizeof(ushort);			 
				_dataSent = usb.sendCommand(command);

				if(_dataToSent == _dataSent)
				{					
					_sentDone = true;
					return _dataSent;
				}
				else
				{					
					_sentDone = false;
					throw new Exception("Could not send data. (" + _dataSent.ToString() + '/' + _dataToSent.ToString() + ')');
				}
			}
			catch(Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Compares bytes, not words. For example, 3 words need 6 bytes, and if only 4 are written
		/// the exception message ends with "(4/6)".
		/// </summary>
		public int sendCommand(ref ushort[] command)
		{			
			_dataToSent = command.Length * sizeof(ushort);
			_dataSent = usb.sendCommand(command);

			if(_dataToSent == _dataSent)
			{				
				_sentDone = true;
				return _dataSent;
			}
			else
			{				
				_sentDone = false;
				throw new Exception("Could not send data. (" + _dataSent.ToString() + '/' + _dataToSent.ToString() + ')');
			}
		}

		/// <summary>
		/// The array grows by four words for each command before the single write.
		/// </summary>
		private void sendCommands(ulong[] command)
		{
			ushort[] commands = { };
			for(int i = 0;i < command.Length;i++)
			{
				addCommandToArray(ref commands, command[i]);
			}
			usb.sendCommand(commands);
		}

		/// <summary>
		/// Appends [address, bits 32-47, bits 16-31, bits 0-15]. For example, address 0x0012 with
		/// value 0x3456_789A_BCDE gives 0x0012, 0x3456, 0x789A, 0xBCDE. The masks drop bits 48-63
		/// of value, and each call resizes the array, which means a copy.
		/// </summary>
		private void createAdressData(System.UInt32 unit_adress, UInt64 value, ref ushort[] data)
		{
			Array.Resize(ref data, data.Length + 4);

			data[data.Length - 1] = (UInt16)(value & 0xffff);				//data_4
			data[data.Length - 2] = (UInt16)((value & 0xffff0000) >> 16);	//data_3
			data[data.Length - 3] = (UInt16)((value & 0xffff00000000) >> 32); //data_2
			data[data.Length - 4] = (UInt16)(unit_adress);					//adr
		}

		/// <summary>
		/// Assigns consecutive addresses, one per value: two values at address 0x10 give packets
		/// addressed 0x10 and 0x11.
		/// </summary>
		private void createAdressData(System.UInt32 unit_adress, ref UInt64[] values, ref ushort[] data)
		{
			Array.Resize(ref data, data.Length + 4 * values.Length);

			for(UInt32 n = 0;n < values.Length;n++)
			{
				data[data.Length - (4 * values.Length) + (n * 4) + 3] = (UInt16)(values[n] & 0xffff);					//data_4
				data[data.Length - (4 * values.Length) + (n * 4) + 2] = (UInt16)((values[n] & 0xffff0000) >> 16);		//data_3
				data[data.Length - (4 * values.Length) + (n * 4) + 1] = (UInt16)((values[n] & 0xffff00000000) >> 32);	//data_2
				data[data.Length - (4 * values.Length) + (n * 4) + 0] = (UInt16)(unit_adress + n);						//adr
			}
		}

		/// <summary>
		/// In this overload the second word holds the high 16 bits of the address rather than value
		/// bits. For example, address 0x0001_0002 gives 0x0002, 0x0001, value high, value low.
		/// </summary>
		private void createAdressData(System.UInt32 unit_adress, ref UInt32[] values, ref ushort[] data)
		{			
			Array.Resize(ref data, data.Length + 4 * values.Length);

			for(UInt32 n = 0;n < values.Length;n++)
			{
				data[data.Length - (4 * values.Length) + (n * 4) + 3] = (UInt16)(values[n] & 0xffff);		//data_4
				data[data.Length - (4 * values.Length) + (n * 4) + 2] = (UInt16)((values[n] & 0xffff0000) >> 16);  //data_3
				data[data.Length - (4 * values.Length) + (n * 4) + 1] = (UInt16)(((unit_adress + n) & 0xffff0000) >> 16); //data_2
				data[data.Length - (4 * values.Length) + (n * 4) + 0] = (UInt16)((unit_adress + n) & 0xffff);					//adr
			}
		}

		/// <summary>
		/// Whatever new_data held before is replaced by data_in1 followed by data_in2.
		/// </summary>
		public void combineUshortArrays(ref ushort[] data_in1, ref ushort[] data_in2, ref ushort[] new_data)
		{
			Array.Resize(ref new_data, (data_in1.Length + data_in2.Length));
			Array.Copy(data_in1, 0, new_data, 0, data_in1.Length);
			Array.Copy(data_in2, 0, new_data, data_in1.Length, data_in2.Length);
		}

		/// <summary>
		/// A null data_inout is handled by creating a new array, and data_in is then copied in
		/// after the existing length i.
		/// </summary>
		public void combineUshortArrays(ref ushort[] data_inout, ref ushort[] data_in)
		{
			int i = 0;

			if(data_inout != null)
			{
				i = data_inout.Length;

				Array.Resize(ref data_inout, (data_inout.Length + data_in.Length));
			}
			else
			{
				i = 0;
				data_inout = new ushort[data_in.Length];
			}


			Array.Copy(data_in, 0, data_inout, i, data_in.Length);
		}

		/// <summary>
		/// The switch has only a default case, so every address takes the same path: the top 16
		/// bits become the address and the low 48 bits the three data words.
		/// </summary>
		public void addCommandToArray(ref ushort[] data_inout, UInt64 command)
		{
			UInt32 unit_adress;

			unit_adress = (UInt32)((0xffff000000000000 & command) >> 48);

			switch (unit_adress)
			{
				default:
					createAdressData(unit_adress, 0x0000ffffffffffff & command, ref data_inout);
					break;
			}
		}

	}
}
