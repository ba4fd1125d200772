/*
 * Builds a pulse program for an FPGA as a flat array of 64-bit commands, each holding a 16-bit
 * register address in bits 63..48 and a 48-bit value below it. The create* methods check physical
 * inputs (seconds, Hz, degrees, percent, volts) and turn them into ticks and register words, using
 * a tick length of 2·clockDivisor ns. They pass arrays to createAdressData, which writes
 * consecutive addresses and drops a write whose value equals the one held in the shadow
 * FPGA_Register_memory, unless that address is flagged keep. Whole programs or raw command blocks
 * can be appended, and start commands are recorded as segment boundaries. Compose derives commands
 * per repetition and a 16-bit split, while writeToFile64 and extractArrayToFile write annotated
 * dumps. The divisor must be set before commands are created, because each tick value is fixed
 * when its command is made.
 */
using System;
using System.IO;
using System.Linq;

namespace ControlUnit
{
    /// <summary>
    /// An instance holds one growing command buffer and a per-address shadow of the last value
    /// emitted. clearCommandArray resets both together. Several programs can be merged into one
    /// through addPulsprogramm or addCommandArray.
    /// </summary>
    public class Pulsprogramm
    {
        public bool debug_mode;

        #region variabledefinitions

        /// <summary>
        /// Number of valid entries at the front of commandArrayU64. The array is a larger capacity
        /// buffer, so every reader loops up to this count rather than to Length.
        /// </summary>
        private int _commandCountU64 = 0;      //number of available commands in commandArrayU64


        /// <summary>
        /// Initial capacity, applied again by every clearCommandArray. Growth starts from here: one
        /// doubling gives 8388608 entries.
        /// </summary>
        const int _maxBaseU64 = 0x400000;          //= 4194304
        
        /// <summary>
        /// size of FPGA_Register_memory and FPGA_Register_keep
        /// </summary>
        const int FPGA_Register_size = 65535;

        /// <summary>
        /// FPGA_Register_keep value for command always included in commandArrayU64
        /// </summary>
        const sbyte KEEP = 100;

        /// <summary>
        /// FPGA_Register_keep value for command never included in commandArrayU64
        /// </summary>
        const sbyte DISMISS = -100;



        /// <summary>
        /// Capacity buffer of 64-bit commands, with bits 63..48 holding the register address and
        /// bits 47..0 the value, as assembled in createAdressData. Only the first commandCountU64
        /// entries are meaningful.
        /// </summary>
        public ulong[] commandArrayU64;


        /// <summary>
        /// Indices of start-program commands in commandArrayU64. addCommand appends the index when
        /// it emits SetStartPulseProgramOn or SetStartPulseProgramTrigger, and addCommandArray
        /// appends shifted indices; createAdressData never adds to it. calcCommandsPerTrep turns
        /// the list into segment lengths.
        /// </summary>
        public System.Collections.Generic.List<int> commandArrayU64_startPPGIndex;    //n-th command ist the 0th command of a new PPG In commandArrayU64
        /// <summary>
        /// Result of calcCommandsPerTrep. After clearCommandArray it holds { 0 } until Compose or
        /// calcCommandsPerTrep runs again.
        /// </summary>
        public int[] commandsPerTrepU64; //number of commands per PPG in full ppg (commandArrayU64)

        /// <summary>
        /// commandArrayU64 command array but splitted in ushort
        /// </summary>
        public ushort[] commandArray;

        public double[] allfPowerSync;
        public double[] modfLarmorallfPowerSync;

        /// <summary>
        /// Outputs of the Larmor-based divider search. min_value_fPowerSync receives the chosen
        /// sync frequency fc in Hz. min_index_fPowerSync receives the loop offset, which
        /// calcPowerSync_Freq then replaces with the divider. min_count_fPowerSync is set only by
        /// calcPowerSync_Freq.
        /// </summary>
        public double min_index_fPowerSync; //calculated freq divider value
        public double min_value_fPowerSync; //frequency corresponding to value calculated
        public double min_count_fPowerSync; //frequency corresponding to value calculated
        /// <summary>
        /// Cache key for SetAutoPowerSync_Freq: a call with this same frequency re-emits
        /// lastAutoPowerSync_Freq_minIndex without searching again. Because it starts at 0, a first
        /// call with 0 Hz emits divider 0 without any search.
        /// </summary>
        public double lastAutoPowerSync_Freq_fLarmor = 0; //Larmor frequency input in last function call
        uint lastAutoPowerSync_Freq_minIndex = 0;


        /// <summary>
        /// Tick length is 2·divisor ns. Change it only through the clockDivisor property, so that
        /// the reTiming factors, FREQ_SYS and TIME_MAX_35 follow.
        /// </summary>
        private int _clockDivisor = 4; //clock 1GHz/(_clockDivisor*2) = 125 MHz Pulsprogrammtaktfrequenz
        /// <summary>
        /// Nanoseconds subtracted by createRepetitionTimeData before converting to ticks. The same
        /// 80 ns is the smallest repetition time it accepts.
        /// </summary>
        const double tr_correction = 80.0; // Repetitionszeit korrektur um 80ns
        
        /// <summary>
        /// Largest time in seconds for a 35-bit tick counter at 8 ns, less 1 ns. For any divisor,
        /// seconds·1e9/tick then equals (2^35-1) − 1/(2·divisor), which rounds back to 2^35-1. The
        /// clockDivisor setter recomputes it.
        /// </summary>
        public double TIME_MAX_35 = 0x7FFFFFFFF / (125e6) - 1E-9; //274.877906935; //= (2^35-1)/125000000-1E-9 //maxSystemTime in seconds tSYS -1E-9
        /// <summary>
        /// Tick rate in Hz, recomputed by the clockDivisor setter: 125 MHz at divisor 4 and 50 MHz
        /// at divisor 10.
        /// </summary>
        public double FREQ_SYS = 125.0e06; //FREQ_SYS is determined by clock divisor (1GHz/(_clockDivisor*2))
        

        /// <summary>
        /// Nanoseconds per tick, used to convert seconds for system times, DAC pulse times and ADC
        /// window times. calcRetiming sets all three to 2·divisor, for example 8 at divisor 4, so 1
        /// ms becomes 1e6/8 = 125000 ticks.
        /// </summary>
        private double reTimingSYS = 8, reTimingDAC = 8, reTimingADC = 8; //angepasste FPGA Taktung
        /// <summary>
        /// Tracked capacity that the growth helpers start from. Construction runs
        /// clearCommandArray, which replaces this 2^20 initializer with _maxBaseU64.
        /// </summary>
        private int _maxCommandSizeU64 = 0x100000; // 2^20

       
        

        /// <summary>
        /// Whole commands whose register addresses (top 16 bits) initFPGA_Register marks keep while
        /// reduction is on, so a repeat of them is never suppressed. isAvoid tests membership by
        /// exact 64-bit equality.
        /// </summary>
        private static ulong[] avoids = new ulong[] {
            Command.SetStartPulseProgramOn,
            Command.SetPackageEnd,
            Command.ResetDataCounter,
            Command.ResetSystemTime,
            Command.Reset_PPGCounter,
            Command.ResetDDS};
        

        /// <summary>
        /// Last value emitted per address, compared by createAdressData and addCommand to skip
        /// repeated writes. initFPGA_Register fills it with all ones. No value masked to 48 bits
        /// can equal that, so the first write to any address is always emitted.
        /// </summary>
        ulong[] FPGA_Register_memory = new ulong[FPGA_Register_size];
        

        /// <summary>
        /// Per-address flag: 1 means emit even when the value is unchanged, 0 means drop unchanged
        /// writes. initFPGA_Register is the only writer and stores only 0 or 1.
        /// </summary>
        byte[] FPGA_Register_keep = new byte[FPGA_Register_size];

        /// <summary>
        /// When true, unchanged register writes are dropped except at keep addresses. When false,
        /// every address is keep and every write is emitted.
        /// </summary>
        private bool _FPGA_reduce_commands = true;

        /// <summary>
        /// Context text set at the start of createHFPulses and createIOs. createIOs puts it in
        /// front of the message of any exception it rethrows.
        /// </summary>
        private string _errorMessage = "";

        #endregion

        #region constructors

        /// <summary>
        /// Uses divisor 4, which gives 8 ns ticks and a 125 MHz tick rate.
        /// </summary>
        public Pulsprogramm()
        {
            Init(4);
        }

        /// <summary>
        /// creates pulse program and sets clock divisor (8ns steps for clockDiv=4)
        /// </summary>
        /// <param name="clockDiv">2...255</param>
        public Pulsprogramm(int clockDiv)
        {
            // A divisor outside 2..255 makes calcRetiming throw ArgumentException, so construction
            // fails.
            Init(clockDiv);
        }

        /// <summary>
        /// Clears first, so the command buffer, start list and register shadow exist before the
        /// divisor is applied. The divisor only affects later tick conversions, not the buffer.
        /// </summary>
        private void Init(int clockDiv)
        {
            clearCommandArray();
            clockDivisor = clockDiv;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The setter runs calcRetiming first, so a divisor outside 2..255 throws before
        /// _clockDivisor, FREQ_SYS or TIME_MAX_35 change. Example: 10 gives FREQ_SYS = 1e9/20 = 50
        /// MHz and TIME_MAX_35 = (2^35-1)/50e6 − 1e-9 ≈ 687.19 s. Commands created earlier keep the
        /// ticks computed with the old divisor.
        /// </summary>
        public int clockDivisor //System Timebase tSYS = clockDiv * 2 / 1E9 (s)
        {
            get { return _clockDivisor; }
            set
            {
                calcRetiming(value);
                _clockDivisor = value;
                FREQ_SYS = 1E9 / ((double)_clockDivisor * 2.0);
                TIME_MAX_35 = 34359738367/*2^35-1*/ / (FREQ_SYS)-1E-9;
                //maxSystemTime in seconds tSYS -1E-9 precaution
            }
        }
        
        /// <summary>
        /// Read-only from outside. Only clearCommandArray and the add and create methods change the
        /// count.
        /// </summary>
        public int commandCountU64
        {
            get { return _commandCountU64; }
        }
        
        #endregion

        #region public methods @interface
        /// <summary>
        /// clear all program commands
        /// </summary>
        public void clearCommandArray()
        {
            // A new buffer discards all earlier commands. The start list, per-repetition counts
            // and capacity are reset together with it.
            commandArrayU64 = new ulong[_maxBaseU64]; //= ulong[4194304]
            _commandCountU64 = 0;
            _maxCommandSizeU64 = _maxBaseU64;
 
            commandArrayU64_startPPGIndex = new System.Collections.Generic.List<int>(1000);
            commandsPerTrepU64 = new int[1] { 0 };
            // Re-arms the register shadow, so after a clear every address is written again even if
            // its value repeats one from before the clear.
            initFPGA_Register();
        }

        /// <summary>
        /// Call after all commands are added. It snapshots commandsPerTrepU64 and commandArray from
        /// the current buffer, and later additions are not reflected until it is called again.
        /// </summary>
        public void Compose()
        {
            calcCommandsPerTrep();
            createCommandArrayU16();
        }

        /// <summary>
        /// calculates for each trep the number of commands required
        /// </summary>
        public void calcCommandsPerTrep()
        {
            // The first segment is startIndex[0] + 1 long, so it includes the first start command
            // itself. Each later segment is the gap between consecutive start indices, and any
            // remainder after the last start is appended. Example: starts [0, 10, 25] with 40
            // commands give [1, 10, 15], which sums to 26, so 14 is added to make [1, 10, 15, 14].
            System.Collections.Generic.List<int> cPerTrep = new System.Collections.Generic.List<int>();
            int[] result;
            if (commandArrayU64_startPPGIndex.Count>0)
            {
                if(commandArrayU64_startPPGIndex.Count==1)
                {
                    // A single start index gives one segment up to and including that command,
                    // plus the remainder added below.
                    cPerTrep.Add(commandArrayU64_startPPGIndex[0] + 1);
                }
                else
                {
                    cPerTrep.Add(commandArrayU64_startPPGIndex[0] + 1);
                    for (int id = 1; id < commandArrayU64_startPPGIndex.Count; id++)
                    {
                        cPerTrep.Add(commandArrayU64_startPPGIndex[id] - commandArrayU64_startPPGIndex[id - 1]);
                    }
                }
                //workaround: adding a last element if missing
                if (cPerTrep.Sum()<_commandCountU64)
                {
                    // The remainder covers commands after the last start index. A sum already at
                    // or above the count adds nothing and trims nothing.
                    cPerTrep.Add(_commandCountU64 - cPerTrep.Sum());
                }
                result = cPerTrep.ToArray();
            }
            else
            {
                // Without recorded start commands the whole program counts as one repetition. An
                // empty program gives { 0 }.
                result = new int[1] { _commandCountU64 };
            }
            commandsPerTrepU64 = result;
        }

        /// <summary>
        /// calculates the corresponding ushort array from ulong array
        /// </summary>
        public void createCommandArrayU16() // for instant plot and extract of commands
        {
            // Four 16-bit words per command in big-endian order: index 4i holds the address and
            // 4i+1..4i+3 hold the value from high to low. Example: 0x0001000200030004 becomes [1,
            // 2, 3, 4]. writeToFileU16 and extractArrayToFile read this layout.
            commandArray = new ushort[_commandCountU64 * 4];

            for (int i = 0; i < _commandCountU64; i++)
            {
                commandArray[i * 4 + 3] = (ushort)(commandArrayU64[i] & 0xffff);             //divide command word 64 in 4 words a 16 bit   commandArrayU64[i] = 0xaaaabbbbccccdddd;
                commandArray[i * 4 + 2] = (ushort)((commandArrayU64[i] & 0xffff0000) >> 16); //commandArray[i * 4] = 0xaaaa;
                commandArray[i * 4 + 1] = (ushort)((commandArrayU64[i] & 0xffff00000000) >> 32);
                commandArray[i * 4 + 0] = (ushort)((commandArrayU64[i] & 0xffff000000000000) >> 48);
            }
        }
        
        /// <summary>
        /// get command array (ulong[] commandArray64)
        /// </summary>
        /// <returns></returns>
        public ulong[] getCommandArrayU64()
        {
            // Returns a new array of exactly commandCountU64 entries, without the spare capacity,
            // so changes to it do not reach the internal buffer.
            ulong[] result = new ulong[_commandCountU64];

            for (int i = 0; i < _commandCountU64; i++)
            {
                result[i] = commandArrayU64[i];
            }
            return result;
        }

        /// <summary>
        /// Prüft ob ein Kommando gefunden wurde und liefert einen bool
        /// Anzuhaltende Commands werden genauer untersucht
        /// </summary>
        /// <param name="val">U16U16U32 = AdresseU16Datenwert28bitU32 0 0 0 DatenwertBigEndien 0 0 000 Adresse</param>
        /// <returns>true/false</returns>
        private bool isAvoid(ulong val)
        {
            // Linear scan over the avoids table. It returns true only for an exact 64-bit match,
            // so the same address with a different value returns false.
            for (int i = 0; i < avoids.Length; i++)
            {
                if (val == avoids[i])
                {
                    return true;
                }
            }
            return false;
        }

        public bool FPGA_reduce_commands
        {
            get
            {
                return _FPGA_reduce_commands;
            }
            set
            {
                // Changing the mode resets the register shadow, so the next write to every address
                // is emitted whatever was written before.
                _FPGA_reduce_commands = value;
                initFPGA_Register();
            }
        }
        
        #endregion

        #region methods
       
        private void initFPGA_Register()
        {
            // Keep defaults to 1 (emit everything) and drops to 0 only while reduction is on.
            byte setKeep = 1;
            if (_FPGA_reduce_commands == true)
            {
                setKeep = 0;
            }
            for (int i = 0; i < FPGA_Register_size; i++)
            {
                FPGA_Register_memory[i] = 0xffffffffffffffff;
                FPGA_Register_keep[i] = setKeep;
            }
            if (_FPGA_reduce_commands == true)
            {
                // With reduction on, the addresses of the avoids commands stay keep, so sending
                // one of these commands twice emits it twice.
                for (int i = 0; i < avoids.Length; i++)
                {
                    // The address comes from bits 63..48 of each whole command.
                    int val = (int)((avoids[i] & 0xffff000000000000) >> 48);
                    FPGA_Register_keep[val] = 1;
                }
            }
        }

        public void writeToFile64(string filename, bool raw)
        {
            // Dumps every valid command; the overload below describes the format.
            writeToFile64(filename, commandCountU64, raw);
        }
        public void writeToFile64(string filename, int len, bool raw)
        {
            // The StreamWriter(path) constructor creates or overwrites the file. With raw set,
            // each line holds one decimal word. Otherwise each line holds the decimal word, its 16
            // hex digits and an annotation.
            StreamWriter sw = new StreamWriter(filename);

            if (raw == true)
            {
                for (int i = 0; i < len; i++)
                {
                    // Decimal value right-aligned in 22 characters, followed by a space.
                    sw.WriteLine(commandArrayU64[i].ToString().PadLeft(22, ' ') + " ");
                }
            }
            else
            {
                UInt16 val = 0;
                UInt64 valU64 = 0;

                for (int i = 0; i < len; i++)
                {
                    sw.Write(commandArrayU64[i].ToString().PadLeft(22, ' ') + " ");

                    // The four 16-bit parts are written as lowercase 4-digit hex with no
                    // separators, so 0x00010000000000FF prints as 00010000000000ff.
                    sw.Write(Convert.ToString((UInt16)((commandArrayU64[i] & 0xffff000000000000) >> 48), 16).PadLeft(4, '0'));
                    sw.Write(Convert.ToString((UInt16)((commandArrayU64[i] & 0xffff00000000) >> 32), 16).PadLeft(4, '0'));
                    sw.Write(Convert.ToString((UInt16)((commandArrayU64[i] & 0xffff0000) >> 16), 16).PadLeft(4, '0'));
                    sw.Write(Convert.ToString((UInt16)((commandArrayU64[i] & 0xffff)), 16).PadLeft(4, '0'));
                    sw.Write(" ");

                    // val is the register address and valU64 the 48-bit payload. Exact
                    // whole-command matches are tested first, then single addresses, then address
                    // ranges.
                    val = (UInt16)((commandArrayU64[i] & 0xffff000000000000) >> 48);
                    valU64 = (commandArrayU64[i] & 0x0000ffffffffffff);
                    // The chain is ordered and the first matching branch wins. A whole command is
                    // therefore labelled by name even when its address would also fall into a
                    // range further down.
                    if (commandArrayU64[i] == Command.SetStartPulseProgramOn)
                    {
                        sw.WriteLine(" //Command.SetStartPulseProgramOn");
                    }
                    else if (commandArrayU64[i] == Command.SetStartPulseProgramTrigger)
                    {
                        sw.WriteLine(" //Command.SetStartPulseProgramTrigger");
                    }
                    else if (commandArrayU64[i] == Command.SetPackageEnd)
                    {
                        sw.WriteLine(" //Command.SetPackageEnd");
                    }
                    else if (commandArrayU64[i] == Command.Reset_PPGCounter)
                    {
                        sw.WriteLine(" //Command.Reset_PPGCounter");
                    }
                    else if (commandArrayU64[i] == Command.ResetDataCounter)
                    {
                        sw.WriteLine(" //Command.ResetDataCounter");
                    }
                    else if (commandArrayU64[i] == Command.ResetDDS)
                    {
                        sw.WriteLine(" //Command.ResetDDS");
                    }
                    else if (commandArrayU64[i] == Command.ResetSystemTime)
                    {
                        sw.WriteLine(" //Command.ResetSystemTime");
                    }
                    else if (commandArrayU64[i] == Command.Set_GradAmpSoftmuteDisable_0)
                    {
                        sw.WriteLine(" //Command.Set_GradAmpSoftmuteDisable_0");
                    }
                    else if (commandArrayU64[i] == Command.Set_GradAmpSoftmuteDisable_1)
                    {
                        sw.WriteLine(" //Command.Set_GradAmpSoftmuteDisable_1");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFAdc_PD_0)
                    {
                        sw.WriteLine(" //Command.Set_HFAdc_PD_0");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFAdc_PD_1)
                    {
                        sw.WriteLine(" //Command.Set_HFAdc_PD_1");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFAdc_PGA_0)
                    {
                        sw.WriteLine(" //Command.Set_HFAdc_PGA_0");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFAdc_PGA_1)
                    {
                        sw.WriteLine(" //Command.Set_HFAdc_PGA_1");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFAdc_SHDN_0)
                    {
                        sw.WriteLine(" //Command.Set_HFAdc_SHDN_0");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFAdc_SHDN_1)
                    {
                        sw.WriteLine(" //Command.Set_HFAdc_SHDN_1");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFDac_PD1_0)
                    {
                        sw.WriteLine(" //Command.Set_HFDac_PD1_0");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFDac_PD1_1)
                    {
                        sw.WriteLine(" //Command.Set_HFDac_PD1_1");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFDac_PD2_0)
                    {
                        sw.WriteLine(" //Command.Set_HFDac_PD2_0");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFDac_PD2_1)
                    {
                        sw.WriteLine(" //Command.Set_HFDac_PD2_1");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFDac_PowerDown_0)
                    {
                        sw.WriteLine(" //Command.Set_HFDac_PowerDown_0");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFDac_PowerDown_1)
                    {
                        sw.WriteLine(" //Command.Set_HFDac_PowerDown_1");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFDac8555_AmpEnable_0)
                    {
                        sw.WriteLine(" //Command.Set_HFDac8555_AmpEnable_0");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFDac8555_AmpEnable_1)
                    {
                        sw.WriteLine(" //Command.Set_HFDac8555_AmpEnable_1");
                    }
                    else if (commandArrayU64[i] == Command.Set_HFDac8555_Reset)
                    {
                        sw.WriteLine(" //Command.Set_HFDac8555_Reset");
                    }
                    else if (commandArrayU64[i] == Command.SetGradAmpMuteOff)
                    {
                        sw.WriteLine(" //Command.SetGradAmpMuteOff");
                    }
                    else if (commandArrayU64[i] == Command.SetGradAmpMuteOn)
                    {
                        sw.WriteLine(" //Command.SetGradAmpMuteOn");
                    }
                    else if (commandArrayU64[i] == Command.SetGradAmpSleepOff)
                    {
                        sw.WriteLine(" //Command.SetGradAmpSleepOff");
                    }
                    else if (commandArrayU64[i] == Command.SetGradAmpSleepOn)
                    {
                        sw.WriteLine(" //Command.SetGradAmpSleepOn");
                    }
                    else if (commandArrayU64[i] == Command.MixMode_0)
                    {
                        sw.WriteLine(" //Command.MixMode_0");
                    }
                    else if (commandArrayU64[i] == Command.MixMode_1)
                    {
                        sw.WriteLine(" //Command.MixMode_1");
                    }
                    else if (val == SystemConstants.ADRESS_SYSTEMTIME_MODULE_COMMAND_LOADTIME)
                    {
                        // Time payloads are shown in seconds as ticks·reTimingSYS/1e9, using this
                        // instance's current divisor. For example, 125000 ticks at 8 ns print as
                        // 0.001000000 s.
                        sw.WriteLine(" //SystemConstants.ADRESS_SYSTEMTIME_MODULE_COMMAND_LOADTIME - " + (valU64 * reTimingSYS / 1E9).ToString("f9") + " s");
                    }
                    else if (val == SystemConstants.ADRESS_SYSTEMTIME_MODULE_SYSTEMTIME)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_SYSTEMTIME_MODULE_SYSTEMTIME - " + (valU64 * reTimingSYS / 1E9).ToString("f9") + " s");
                    }
                    else if (val == SystemConstants.ADRESS_NETWORKANALYZER)  //754
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_NETWORKANALYZER");
                    }
                    else if (val == SystemConstants.ADRESS_FIFO_MODULE_DECIMATION_RATE)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_FIFO_MODULE_DECIMATION_RATE");
                    }
                    else if (val >= 0x1000 && val < 0x1200)
                    {
                        // Each ADC block is 0x200 addresses wide. Starting at 0x1000 they hold
                        // start times, stop times, frequency, phase, decimation, frequency 2 and
                        // phase 2.
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_ADC - starttimes " + (valU64 * reTimingSYS / 1E9).ToString("f9") + " s");
                    }
                    else if (val >= 0x1200 && val < 0x1400)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_ADC - stoptimes " + (valU64 * reTimingSYS / 1E9).ToString("f9") + " s");
                    }
                    else if (val >= 0x1400 && val < 0x1600)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_ADC - frequenz");
                    }
                    else if (val >= 0x1600 && val < 0x1800)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_ADC - phase");
                    }
                    else if (val >= 0x1800 && val < 0x1A00)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_ADC - decimation");
                    }
                    else if (val >= 0x1A00 && val < 0x1C00)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_ADC - frequenz 2");
                    }
                    else if (val >= 0x1C00 && val < 0x1E00)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_ADC - phase 2");
                    }
                    else if (val == SystemConstants.ADRESS_GP_MODULE_PREAMPDATA)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_GP_MODULE_PREAMPDATA");
                    }
                    else if (val == SystemConstants.ADRESS_FIFO_MODULE_DECIMATION_RATE)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_FIFO_MODULE_DECIMATION_RATE");
                    }
                    else if (val == SystemConstants.ADRESS_FIFO_MODULE_SELECT_RAW)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_FIFO_MODULE_SELECT_RAW");
                    }
                    else if (val == SystemConstants.ADRESS_POWER_SYNC_COUNTER)  // Adresse di powersync 753 2F1
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_POWER_SYNC_COUNTER");
                    }

                    else if (val >= 0x7000 && val < 0x7400)
                    {
                        // Gradient amplitudes are shown as the low 16 bits read as Int16, undoing
                        // the two's-complement storage from createGradients: 0xFC18 prints as
                        // -1000.
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_GRAD_0 - amplitudes " + ((Int16)((valU64) & 0xffff)).ToString("f0") + " DAC");
                    }
                    else if (val >= 0x7400 && val < 0x7800)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_GRAD_0 - times " + (valU64 * reTimingSYS / 1E9).ToString("f9") + " s");
                    }
                    else if (val >= 0x7800 && val < 0x7C00)
                    {
                        // Each gradient module has three blocks, each 0x400 addresses wide:
                        // amplitudes, times, then slopes (steigung).
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_GRAD_0 - steigung");
                    }
                    else if (val >= 0xA000 && val < 0xA400)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_GRAD_1 - amplitudes " + ((Int16)((valU64) & 0xffff)).ToString("f0") + " DAC");
                    }
                    else if (val >= 0xA400 && val < 0xA800)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_GRAD_1 - times " + (valU64 * reTimingSYS / 1E9).ToString("f9") + " s");
                    }
                    else if (val >= 0xA800 && val < 0xAC00)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_GRAD_1 - steigung");
                    }
                    else if (val >= 0xD000 && val < 0xD400)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_GRAD_2 - amplitudes " + ((Int16)((valU64) & 0xffff)).ToString("f0") + " DAC");
                    }
                    else if (val >= 0xD400 && val < 0xD800)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_GRAD_2 - times " + (valU64 * reTimingSYS / 1E9).ToString("f9") + " s");
                    }
                    else if (val >= 0xD800 && val < 0xDC00)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_GRAD_2 - steigung");
                    }
                    else if (val >= 0xE000 && val < 0xE400)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_GRAD_3 - amplitudes " + ((Int16)((valU64) & 0xffff)).ToString("f0") + " DAC");
                    }
                    else if (val >= 0xE400 && val < 0xE800)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_GRAD_3 - times " + (valU64 * reTimingSYS / 1E9).ToString("f9") + " s");
                    }
                    else if (val >= 0xE800 && val < 0xEC00)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_GRAD_3 - steigung");
                    }



                    else if (val >= 0x3000 && val < 0x3200)
                    {
                        // Each DAC block is 0x200 addresses wide. From the start-time block they
                        // run: stop times, frequency, phase, amplitude.
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_DAC - starttime " + (valU64 * reTimingSYS / 1E9).ToString("f9") + " s");
                    }
                    else if (val >= 0x3200 && val < 0x3400)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_DAC - stoptime " + (valU64 * reTimingSYS / 1E9).ToString("f9") + " s");
                    }
                    else if (val >= 0x3400 && val < 0x3600)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_DAC - frequenz");
                    }
                    else if (val >= 0x3600 && val < 0x3800)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_DAC - phase");
                    }
                    else if (val >= 0x3800 && val < 0x3A00)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_DAC - amplitude");
                    }

                    else if (val >= 0x5000 && val < 0x5200)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_DAC2 - starttime " + (valU64 * reTimingSYS / 1E9).ToString("f9") + " s");
                    }
                    else if (val >= 0x5200 && val < 0x5400)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_DAC2 - stoptime " + (valU64 * reTimingSYS / 1E9).ToString("f9") + " s");
                    }
                    else if (val >= 0x5400 && val < 0x5600)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_DAC2 - frequenz");
                    }
                    else if (val >= 0x5600 && val < 0x5800)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_DAC2 - phase");
                    }
                    else if (val >= 0x5800 && val < 0x5A00)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_DAC2 - amplitude");
                    }


                    else if (val == SystemConstants.ADRESS_PULSE_OFFSET)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_PULSE_OFFSET");
                    }
                    else if (val == SystemConstants.ADRESS_BLANK_AFTER)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_BLANK_AFTER");
                    }

                    else if (val == SystemConstants.ADRESS_PULSE_OFFSET2)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_PULSE_OFFSET2");
                    }
                    else if (val == SystemConstants.ADRESS_BLANK_AFTER2)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_BLANK_AFTER2");
                    }


                    else if (val == SystemConstants.ADRESS_CLOCKDISTRIBUTOR)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CLOCKDISTRIBUTOR");
                    }

                    else if (val >= 0x2000 && val < 0x2400)
                    {
                        sw.WriteLine(" //SystemConstants.ADRESS_CONTROL_IOS");
                    }
                    else
                    {
                        // A command that matches no branch ends its line with no annotation.
                        sw.WriteLine();
                    }
                }
            }
            // Closing flushes the buffered lines into the file.
            sw.Close();
        }

        public void writeToFileU16(string filename)
        {
            // Reads commandArray, which exists only after Compose or createCommandArrayU16 has
            // run. Each line shows one command as four 4-digit hex words separated by spaces.
            StreamWriter sw = new StreamWriter(filename);


            for (int i = 0; i < commandArray.Length; i += 4)
            {
                sw.WriteLine(Convert.ToString(commandArray[i], 16).PadLeft(4, '0') + " " +
                    Convert.ToString(commandArray[i + 1], 16).PadLeft(4, '0') + " " +
                    Convert.ToString(commandArray[i + 2], 16).PadLeft(4, '0') + " " +
                    Convert.ToString(commandArray[i + 3], 16).PadLeft(4, '0'));
            }
            sw.Close();
        }

        private static string toStr(ulong val)
        {
            string result;

            // Builds the 16-digit lowercase hex form that extractArrayToFile compares against
            // whole commands. Example: 0x00010000000000FF becomes 00010000000000ff.
            ushort temp = (ushort)((val & 0xffff000000000000) >> 48);
            result = Convert.ToString(temp, 16).PadLeft(4, '0');

            temp = (ushort)((val & 0xffff00000000) >> 32);
            result += Convert.ToString(temp, 16).PadLeft(4, '0');

            temp = (ushort)((val & 0xffff0000) >> 16);
            result += Convert.ToString(temp, 16).PadLeft(4, '0');

            temp = (ushort)((val & 0xffff));
            return (result + Convert.ToString(temp, 16).PadLeft(4, '0')).ToLower();
        }

        public static void extractArrayToFile(string filename, ushort[] commands)
        {
            // FileMode.Create overwrites an existing file. commands must hold four words per
            // command in the order made by createCommandArrayU16. A length not divisible by four
            // fails with an index error on the last, partial group.
            var fileStream = new FileStream(filename, FileMode.Create);
            StreamWriter sw = new StreamWriter(fileStream);

            // ppg_count counts start commands seen so far, ppg_zaehler numbers commands inside the
            // current program, and Commands is the index of the command across the whole array.
            int ppg_count = 0;
            int ppg_zaehler = 0;
            int Commands = 0;
            string cmdName = "";
            string CommandHex = "";

            double valD = 0;

            for (int i = 0; i < commands.Length; i += 4)
            {
                CommandHex = "";
                CommandHex = Convert.ToString(commands[i], 16).PadLeft(4, '0') +
                    Convert.ToString(commands[i + 1], 16).PadLeft(4, '0') +
                    Convert.ToString(commands[i + 2], 16).PadLeft(4, '0') +
                    Convert.ToString(commands[i + 3], 16).PadLeft(4, '0');

                // cmdName is the bare lowercase hex used for whole-command matching. CommandHex
                // adds the overall command index as a display prefix.
                cmdName = CommandHex.ToLower();
                CommandHex = CommandHex + " " + Commands.ToString().PadLeft(5, ' ') + " ";

                // Rebuilds the 48-bit payload from words 1..3 as a double. Every value below 2^48
                // is exactly representable, since a double holds 53-bit integers.
                valD = commands[i + 1] * (Math.Pow(2, 32)) + commands[i + 2] * (Math.Pow(2, 16)) + commands[i + 3];

                if (commands[i] == SystemConstants.ADRESS_SYSTEMTIME_MODULE_SYSTEMTIME)
                {
                    // Times here use a fixed 8 ns per tick (8E-9), because a static method cannot
                    // read the instance divisor. Dumps of programs built with other divisors
                    // therefore show times scaled by 8/(2·divisor).
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " TRep: " + (valD * 8E-9).ToString("f9"));
                }
                else if (commands[i] == SystemConstants.ADRESS_SYSTEMTIME_MODULE_COMMAND_LOADTIME)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " CLTime: " + (valD * 8E-9).ToString("f9"));
                }
                else if (commands[i] >= 0x1000 && commands[i] < 0x1200)
                {
                    // The bracketed index is the offset inside the 0x200 block, so address 0x1003
                    // prints as StartTime[3].
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfacquisition.StartTime[" + (commands[i] - 0x1000).ToString() + "] " + (valD * 8E-9).ToString("f9"));
                }
                else if (commands[i] >= 0x1200 && commands[i] < 0x1400)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfacquisition.StopTime[" + (commands[i] - 0x1200).ToString() + "] " + (valD * 8E-9).ToString("f9"));
                }
                else if (commands[i] >= 0x1400 && commands[i] < 0x1600)
                {
                    // getFrequency inverts the DDS tuning word against a fixed 125 MHz reference,
                    // matching the forward conversion in the frequency helpers.
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfacquisition.Frequency[" + (commands[i] - 0x1400).ToString() + "] " + getFrequency((uint)valD).ToString("f3") + " (" + CommandHex + ")");
                }
                else if (commands[i] >= 0x1600 && commands[i] < 0x1800)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfacquisition.Phase[" + (commands[i] - 0x1600).ToString() + "] " + getPhase((uint)valD).ToString("f3") + " (" + CommandHex + ")");
                }
                else if (commands[i] >= 0x1800 && commands[i] < 0x1A00)
                {
                    // Shows the raw register value and 125e6 divided by it. Words written by
                    // createHFAcquisitions include the set flag and DataMode bits above the rate,
                    // and these are part of both numbers.
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfacquisition.Decimation[" + (commands[i] - 0x1800).ToString() + "] " + valD.ToString("f0") + " (" + (125e6 / valD).ToString("f3") + " Hz) ");
                }
                else if (commands[i] >= 0x1A00 && commands[i] < 0x1C00)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfacquisition.Frequency2[" + (commands[i] - 0x1A00).ToString() + "] " + getFrequency((uint)valD).ToString("f3") + " (" + CommandHex + ")");
                }
                else if (commands[i] >= 0x1C00 && commands[i] < 0x1E00)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfacquisition.Phase2[" + (commands[i] - 0x1C00).ToString() + "] " + getPhase((uint)valD).ToString("f3") + " (" + CommandHex + ")");
                }
                else if (commands[i] == SystemConstants.ADRESS_GP_MODULE_PREAMPDATA)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfacquisition.preAmp " + getReceiver((uint)valD));
                }
                else if (commands[i] == SystemConstants.ADRESS_FIFO_MODULE_DECIMATION_RATE)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfacquisition.DecimationRate=" + valD.ToString("f0") + " (" + (125e6 / valD).ToString("f0") + ")");
                }
                else if (commands[i] == SystemConstants.ADRESS_FIFO_MODULE_SELECT_RAW)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfacquisition.selectRaw=" + valD.ToString("f0"));
                }
                else if (commands[i] == SystemConstants.ADRESS_POWER_SYNC_COUNTER)  // Adresse di powersync 753 2F1
                {
                    // Shows 125e6 divided by the stored divider, so a divider of 500 prints
                    // 250000.
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfacquisition.PowerSync=" + (125e6 / valD).ToString("f0"));
                }
                else if (commands[i] >= 0x7000 && commands[i] < 0x7400)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " gradients0.Amplitude[" + (commands[i] - 0x7000).ToString() + "] " + valD.ToString("f0"));
                }
                else if (commands[i] >= 0x7400 && commands[i] < 0x7800)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " gradients0.Times[" + (commands[i] - 0x7400).ToString() + "] " + (valD * 8E-9).ToString("f9"));
                }
                else if (commands[i] >= 0x7800 && commands[i] < 0x7C00)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " gradients0.Inclination[" + (commands[i] - 0x7800).ToString() + "] " + valD.ToString("f0"));
                }
                else if (commands[i] >= 0xA000 && commands[i] < 0xA400)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " gradients1.Amplitude[" + (commands[i] - 0xA000).ToString() + "] " + valD.ToString("f0"));
                }
                else if (commands[i] >= 0xA400 && commands[i] < 0xA800)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " gradients1.Times[" + (commands[i] - 0xA400).ToString() + "] " + (valD * 8E-9).ToString("f9"));
                }
                else if (commands[i] >= 0xA800 && commands[i] < 0xAC00)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " gradients1.Inclination[" + (commands[i] - 0xA800).ToString() + "] " + valD.ToString("f0"));
                }
                else if (commands[i] >= 0xD000 && commands[i] < 0xD400)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " gradients2.Amplitude[" + (commands[i] - 0xD000).ToString() + "] " + valD.ToString("f0"));
                }
                else if (commands[i] >= 0xD400 && commands[i] < 0xD800)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " gradients2.Times[" + (commands[i] - 0xD400).ToString() + "] " + (valD * 8E-9).ToString("f9"));
                }
                else if (commands[i] >= 0xD800 && commands[i] < 0xDC00)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " gradients2.Inclination[" + (commands[i] - 0xD800).ToString() + "] " + valD.ToString("f0"));
                }
                else if (commands[i] >= 0xE000 && commands[i] < 0xE400)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " gradients3.Amplitude[" + (commands[i] - 0xE000).ToString() + "] " + valD.ToString("f0"));
                }
                else if (commands[i] >= 0xE400 && commands[i] < 0xE800)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " gradients3.Times[" + (commands[i] - 0xE400).ToString() + "] " + (valD * 8E-9).ToString("f9"));
                }
                else if (commands[i] >= 0xE800 && commands[i] < 0xEC00)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " gradients3.Inclination[" + (commands[i] - 0xE800).ToString() + "] " + valD.ToString("f0"));
                }



                else if (commands[i] >= 0x3000 && commands[i] < 0x3200)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses1.StartTime[" + (commands[i] - 0x3000).ToString() + "] " + (valD * 8E-9).ToString("f9"));
                }
                else if (commands[i] >= 0x3200 && commands[i] < 0x3400)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses1.StopTime[" + (commands[i] - 0x3200).ToString() + "] " + (valD * 8E-9).ToString("f9"));
                }
                else if (commands[i] >= 0x3400 && commands[i] < 0x3600)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses1.Frequency[" + (commands[i] - 0x3400).ToString() + "] " + getFrequency((uint)valD).ToString("f3") + " (" + cmdName + ")");
                }
                else if (commands[i] >= 0x3600 && commands[i] < 0x3800)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses1.Phase[" + (commands[i] - 0x3600).ToString() + "] " + getPhase((uint)valD).ToString("f3") + " (" + cmdName + ")");
                }
                else if (commands[i] >= 0x3800 && commands[i] < 0x3A00)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses1.Amplitude[" + (commands[i] - 0x3800).ToString() + "] " + getAmplitudes((uint)valD).ToString("f2"));
                }
                else if (commands[i] == SystemConstants.ADRESS_PULSE_OFFSET)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses1.PulseOffset " + (valD * 8E-9).ToString());
                }
                else if (commands[i] == SystemConstants.ADRESS_BLANK_AFTER)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses1.BlankAfter " + (valD * 8E-9).ToString());
                }

                else if (commands[i] >= 0x5000 && commands[i] < 0x5200)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses2.StartTime[" + (commands[i] - 0x5000).ToString() + "] " + (valD * 8E-9).ToString("f9"));
                }
                else if (commands[i] >= 0x5200 && commands[i] < 0x5400)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses2.StopTime[" + (commands[i] - 0x5200).ToString() + "] " + (valD * 8E-9).ToString("f9"));
                }
                else if (commands[i] >= 0x5400 && commands[i] < 0x5600)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses2.Frequency[" + (commands[i] - 0x5400).ToString() + "] " + getFrequency((uint)valD).ToString("f3") + " (" + CommandHex + ")");
                }
                else if (commands[i] >= 0x5600 && commands[i] < 0x5800)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses2.Phase[" + (commands[i] - 0x5600).ToString() + "] " + getPhase((uint)valD).ToString("f3") + " (" + CommandHex + ")");
                }
                else if (commands[i] >= 0x5800 && commands[i] < 0x5A00)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses2.Amplitude[" + (commands[i] - 0x5800).ToString() + "] " + getAmplitudes((uint)valD).ToString("f2"));
                }
                else if (commands[i] == SystemConstants.ADRESS_PULSE_OFFSET2)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses2.PulseOffset " + (valD * 8E-9).ToString());
                }
                else if (commands[i] == SystemConstants.ADRESS_BLANK_AFTER2)
                {
                    sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " hfpulses2.BlankAfter " + (valD * 8E-9).ToString());
                }


                else if (commands[i] == SystemConstants.ADRESS_NETWORKANALYZER)  //754
                {
                    // Bit 0 of the payload is network mode and bit 1 is forward, as composed in
                    // createHFPulses. Payloads other than 0..3 write no line at all for this
                    // command.
                    if ((uint)valD == 0)
                    {
                        sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " NETWORKANALYZER setNetworkMode=0 setNetworkForward=0 ");
                    }
                    else if ((uint)valD == 1)
                    {
                        sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " NETWORKANALYZER setNetworkMode=1 setNetworkForward=0 ");
                    }
                    else if ((uint)valD == 2)
                    {
                        sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " NETWORKANALYZER setNetworkMode=0 setNetworkForward=1 ");
                    }
                    else if ((uint)valD == 3)
                    {
                        sw.WriteLine(CommandHex + " " + ppg_zaehler.ToString().PadLeft(4, ' ') + " NETWORKANALYZER setNetworkMode=1 setNetworkForward=1 ");
                    }
                }





                else if (cmdName.Equals(toStr(Command.SetPackageEnd)))
                {
                    // Whole-command names are reached only when none of the address tests above
                    // matched. They are compared as hex strings built by toStr.
                    sw.WriteLine(CommandHex + " SetPackageEnd");
                }
                else if (cmdName.Equals(toStr(Command.SetStartPulseProgramOn)))
                {
                    sw.WriteLine(CommandHex + " SetStartPulseProgramOn");
                    // A start command opens a new program: ppg_count rises and ppg_zaehler is set
                    // to -1, so that the step at the end of the loop numbers the next command 0.
                    ppg_count++;
                    ppg_zaehler = -1;

                    sw.WriteLine("PPG-Count = " + ppg_count.ToString().PadLeft(4, ' ') + " --------------------------------------------------------------");

                }
                else if (cmdName.Equals(toStr(Command.SetStartPulseProgramTrigger)))
                {
                    sw.WriteLine(CommandHex + " SetStartPulseProgramTrigger");
                    ppg_count++;
                    ppg_zaehler = -1;
                    sw.WriteLine("PPG-Count = " + ppg_count.ToString().PadLeft(4, ' ') + " --------------------------------------------------------------");
                }

                else if (cmdName.Equals(toStr(Command.ResetDDS)))
                {
                    sw.WriteLine(CommandHex + " ResetDDS");
                }
                else if (cmdName.Equals(toStr(Command.ResetDataCounter)))
                {
                    sw.WriteLine(CommandHex + " ResetDataCounter");
                }
                else if (cmdName.Equals(toStr(Command.ResetSystemTime)))
                {
                    sw.WriteLine(CommandHex + " ResetSystemTime");
                }
                else if (cmdName.Equals(toStr(Command.Reset_PPGCounter)))
                {
                    sw.WriteLine(CommandHex + " Reset_PPGCounter");
                }




                else if (cmdName.Equals(toStr(Command.Set_GradAmpSoftmuteDisable_0)))
                {
                    sw.WriteLine(CommandHex + " Set_GradAmpSoftmuteDisable_0");
                }
                else if (cmdName.Equals(toStr(Command.Set_GradAmpSoftmuteDisable_1)))
                {
                    sw.WriteLine(CommandHex + " Set_GradAmpSoftmuteDisable_1");
                }



                else if (cmdName.Equals(toStr(Command.Set_HFAdc_PD_0)))
                {
                    sw.WriteLine(CommandHex + " Set_HFAdc_PD_0");
                }
                else if (cmdName.Equals(toStr(Command.Set_HFAdc_PD_1)))
                {
                    sw.WriteLine(CommandHex + " Set_HFAdc_PD_1");
                }


                else if (cmdName.Equals(toStr(Command.SetGradAmpMuteOff)))
                {
                    sw.WriteLine(CommandHex + " SetGradAmpMuteOff");
                }
                else if (cmdName.Equals(toStr(Command.SetGradAmpMuteOn)))
                {
                    sw.WriteLine(CommandHex + " SetGradAmpMuteOn");
                }

                else if (cmdName.Equals(toStr(Command.SetGradAmpSleepOff)))
                {
                    sw.WriteLine(CommandHex + " SetGradAmpSleepOff");
                }




                else if (cmdName.Equals(toStr(Command.Set_HFAdc_PGA_0)))
                {
                    sw.WriteLine(CommandHex + " Set_HFAdc_PGA_0");
                }
                else if (cmdName.Equals(toStr(Command.Set_HFAdc_PGA_1)))
                {
                    sw.WriteLine(CommandHex + " Set_HFAdc_PGA_1");
                }


                else if (cmdName.Equals(toStr(Command.MixMode_0)))
                {
                    sw.WriteLine(CommandHex + " MixMode_0");
                }
                else if (cmdName.Equals(toStr(Command.MixMode_1)))
                {
                    sw.WriteLine(CommandHex + " MixMode_1");
                }
                else
                {
                    // An unknown command prints its bare hex again after the display prefix.
                    sw.WriteLine(CommandHex + cmdName);
                }
                // Advances the per-program number. -1 becomes 0, so the first command after a
                // start marker is shown as 0.
                if (ppg_zaehler < 0) { ppg_zaehler = 0; } else { ppg_zaehler++; }
                Commands++;
            }

            sw.Close();
        }

        public void addPulsprogramm(ref Pulsprogramm ppg)
        {
            // Appends a single copy of the other program's valid commands.
            addPulsprogramm(ref ppg, 1);
        }

        /// <summary>
        /// Appends num copies. The capacity check counts all num copies. The start indices are not
        /// carried over.
        /// </summary>
        public void addPulsprogramm(ref Pulsprogramm ppg, int num)
        {
            // If the buffer is too small, it grows to the current capacity plus the required count
            // and the call repeats. Example: with 100 commands held, a 10-command program and num
            // 3 need 130 entries. The copy skips the register-shadow comparison and leaves
            // FPGA_Register_memory unchanged, so later create calls still compare against the
            // values held before the append.
            int newCC = _commandCountU64 + num * ppg.commandCountU64;

            if (newCC > commandArrayU64.Length)
            {
                increaseCommandArrayU64(_maxCommandSizeU64 + newCC);
                addPulsprogramm(ref ppg, num);
                return;
            }
            for (int repetition = 0; repetition < num; repetition++)
            {
                for (int i = 0; i < ppg.commandCountU64; i++)
                {
                    commandArrayU64[_commandCountU64] = ppg.commandArrayU64[i];
                    _commandCountU64++;
                }
            }
        }

        public void addCommandArray_old(ref ulong[] commands,ref System.Collections.Generic.List<int> startppgs)
        {
            // Copies every entry of commands without comparing against the register shadow.
            // Capacity doubles, and the call repeats until the whole block fits.
            if (_commandCountU64 + commands.Length > commandArrayU64.Length)
            {
                doubleCommandArrayU64();
                addCommandArray_old(ref commands, ref startppgs);
                return;
            }

            // commandBegin is taken before the copy, so each relative start index becomes an index
            // into this buffer. Example: [0, 12] appended after 50 existing commands becomes [50,
            // 62].
            int commandBegin = _commandCountU64;
            for (int i = 0; i < commands.Length; i++)
            {
                commandArrayU64[_commandCountU64] = commands[i];
                _commandCountU64++;

            }
            for (int i = 0;i<startppgs.Count;i++)
            {
                commandArrayU64_startPPGIndex.Add(startppgs[i] + commandBegin);
            }
        }

        

        public void addCommandArray(ref ulong[] commands, int ccount, ref System.Collections.Generic.List<int> startppgs)
        {
            // Same as addCommandArray_old, but copies only the first ccount entries. commands can
            // therefore be a larger capacity buffer, such as another program's commandArrayU64, as
            // long as startppgs is relative to its first entry.
            if (_commandCountU64 + ccount > commandArrayU64.Length)
            {
                doubleCommandArrayU64();
                addCommandArray(ref commands, ccount, ref startppgs);
                return;
            }

            // Start indices are shifted by the position where the copied block begins.
            int commandBegin = _commandCountU64;
            for (int i = 0; i < ccount; i++)
            {
                commandArrayU64[_commandCountU64] = commands[i];
                _commandCountU64++;

            }
            for (int i = 0; i < startppgs.Count; i++)
            {
                commandArrayU64_startPPGIndex.Add(startppgs[i] + commandBegin);
            }
        }

        public void addCommandArrayAndReduce(ref ulong[] commands, int ccount)
        {
            // Sends each command through addCommand, so unchanged register values are dropped and
            // start markers are recorded. The upfront capacity check only grows the buffer early,
            // because addCommand checks again for every word.
            if (_commandCountU64 + ccount > commandArrayU64.Length)
            {
                doubleCommandArrayU64();
                addCommandArrayAndReduce(ref commands, ccount);
                return;
            }

            for (int i = 0; i < ccount; i++)
            {
                addCommand(commands[i]);
            }
        }

        public void addCommand(ulong command)
        {
            // Grows by doubling when full, then retries the same command.
            if (_commandCountU64 + 1 > commandArrayU64.Length)
            {
                doubleCommandArrayU64();
                addCommand(command);
                return;
            }
            // Splits the word into its 16-bit address and 48-bit value so it can be compared with
            // the register shadow.
            ushort address = (ushort)((command & 0xffff000000000000) >> 48);
            ulong value = (command & 0x0000ffffffffffff);

            // The command is emitted when its value differs from the shadow or its address is
            // keep. Otherwise it is dropped completely, and a dropped start command is not
            // recorded as a boundary either.
            if (FPGA_Register_memory[address] != value || FPGA_Register_keep[address] == 1)
            {
                FPGA_Register_memory[address] = value;
                if (command == Command.SetStartPulseProgramOn || command == Command.SetStartPulseProgramTrigger)
                {
                    // Records the index the command is about to occupy, which is the count before
                    // the increment below.
                    commandArrayU64_startPPGIndex.Add(commandCountU64);
                }

                commandArrayU64[_commandCountU64] = command;
                _commandCountU64++;
            }
            
        }

        public string getVersion()
        {
            return Info.Version;
        }
        #endregion

        #region HF (6.78MHz) puls management
        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
        }

        public void createHFPulses(ref HFPulses pulses) //32 Bit DDS Boden f_out = f_clk * (FW-32-bit) / (2^32)
        {
            // Every pulse's timing, offset and blanking is validated before any command is
            // emitted, so such an error adds nothing. Power is checked later in
            // createHFAmplitudes. An invalid Channel is detected only after the optional
            // network-analyzer command has been added.
            _errorMessage = "createHFPulses(ref HFPulses pulses) in ControlUnit";

            // With autoEnd, one extra entry follows the real pulses. It copies fields from the
            // entry before it, so it needs at least one real pulse.
            int addEnd = 0;
            if (pulses.autoEnd == true)
            {
                addEnd = 1;
            }
            ulong[] times_start = new ulong[(pulses.pulseCount + addEnd)];
            ulong[] times_stop = new ulong[(pulses.pulseCount + addEnd)];
            double[] frequency = new double[(pulses.pulseCount + addEnd)];
            double[] phase = new double[(pulses.pulseCount + addEnd)];
            double[] percent = new double[(pulses.pulseCount + addEnd)];
            uint[] addChannel = new uint[(pulses.pulseCount + addEnd)];
            uint[] blankACQAfter = new uint[(pulses.pulseCount + addEnd)];
            double PulseOffset = 0, BlankAfter = 0;
            double scaledFrequency = 0, lastFrequency = 0;

            // PulseOffset and BlankAfter must fit 16 bits of DAC ticks. At divisor 4 they must be
            // below 65536·8 ns = 524.288 µs.
            if (pulses.PulseOffset < 0 || pulses.PulseOffset >= (Math.Pow(2, 16) * (reTimingDAC * 1E-9)))
            {
                throw new System.ArgumentException("Value(s) for PulseOffset should not exceed " + (Math.Pow(2, 16) * (reTimingDAC * 1E-9)).ToString("f9") + "s (pulses).");
            }

            if (pulses.BlankAfter < 0 || pulses.BlankAfter >= (Math.Pow(2, 16) * (reTimingDAC * 1E-9)))
            {
                throw new System.ArgumentException("Value(s) for BlankAfter should not exceed " + (Math.Pow(2, 16) * (reTimingDAC * 1E-9)).ToString("f9") + "s (pulses).");
            }
            // Loops over the real pulses only; the autoEnd slot is filled after the loop.
            for (int z = 0; z < times_start.Length - addEnd; z++)
            {
                if (pulses.StartTime[z] < 0 || pulses.StartTime[z] >= (TIME_MAX_35))
                {
                    throw new System.ArgumentException("Value(s) for StartTime should not exceed " + (TIME_MAX_35).ToString("f2") + "s (pulses).");
                }
                if (pulses.StopTime[z] < 0 || pulses.StopTime[z] >= (TIME_MAX_35))
                {
                    throw new System.ArgumentException("Value(s) for StopTime should not exceed " + (TIME_MAX_35).ToString("f2") + "s (pulses).");
                }
                // A pulse may not start before PulseOffset. For example, StartTime 2 µs with
                // PulseOffset 3 µs throws.
                if (pulses.StartTime[z] - pulses.PulseOffset < 0)
                {
                    throw new System.ArgumentException("pulses.StartTime[" + z.ToString() + "] < PulseOffset.\npulses.StartTime[" + z.ToString() + "]=" + pulses.StartTime[z].ToString("f9") + "\nPulseOffset=" + pulses.PulseOffset.ToString("f9") + "");
                }

                // Seconds become DAC ticks: 10 µs at 8 ns per tick is 1250 ticks.
                times_start[z] = (UInt64)Math.Round(pulses.StartTime[z] * 1E9 / reTimingDAC);
                times_stop[z] = (UInt64)Math.Round(pulses.StopTime[z] * 1E9 / reTimingDAC);

                // scaledFrequency is recomputed only when the frequency changes. The factor
                // reTimingDAC/8 is 1 at divisor 4 and 2 at divisor 8. Since createHFFrequencys
                // always divides by 125 MHz, doubling a frequency at 16 ns ticks gives the same
                // word as dividing the original by 62.5 MHz.
                if (pulses.Frequency[z] != lastFrequency)
                {
                    scaledFrequency = pulses.Frequency[z] * (reTimingDAC / 8);
                    lastFrequency = pulses.Frequency[z];
                }

                frequency[z] = scaledFrequency;
                phase[z] = pulses.Phase[z];
                percent[z] = pulses.Power[z];
                // The additional channel number is placed from bit 16 of the amplitude word, above
                // the 16-bit amplitude.
                addChannel[z] = (uint)((pulses.AddChannel[z] << 16));//{ 0 - 7}

                // Blanking after a pulse is counted in DAC ticks and limited to 12 bits (0..4095,
                // which is 32.76 µs at 8 ns). It is placed in bits 20..31 of the amplitude word.
                uint blankTicks = (uint)Math.Round(pulses.BlankACQAfter[z] * 1E9 / reTimingDAC);
                if (blankTicks > 4095)
                {
                    throw new System.ArgumentException("Value(s) for BlankACQAfter should not exceed " + (4.095 * reTimingDAC).ToString("f3") + " us.");
                }
                blankACQAfter[z] = ((blankTicks & 0xfff) << 20); // 0 - 4095

                // Compared after rounding to ticks, so a stop time within half a tick of its start
                // also fails.
                if (times_stop[z] <= times_start[z])
                {
                    throw new System.ArgumentException("pulses.StopTime[" + z.ToString() + "] <= pulses.StartTime[" + z.ToString() + "]\nStopTime must be greater than StartTime.");
                }
            }

            // Truncated to 16 bits of ticks; the range checks above guarantee that both values
            // fit.
            PulseOffset = (UInt16)Math.Round(pulses.PulseOffset * 1E9 / reTimingDAC);
            BlankAfter = (UInt16)Math.Round(pulses.BlankAfter * 1E9 / reTimingDAC);

            // Tick count for the end marker. For any divisor it rounds to 2^35-1 = 34359738367.
            double maxtmp = TIME_MAX_35 / reTimingDAC * 1E9;

            if (pulses.autoEnd)
            {
                times_start[times_start.Length - 1] = (UInt64)Math.Round(maxtmp);
                times_stop[times_stop.Length - 1] = (UInt64)Math.Round(maxtmp);
                frequency[frequency.Length - 1] = frequency[frequency.Length - 2];
                phase[phase.Length - 1] = phase[phase.Length - 2];
                // The end entry has zero power and repeats the last pulse's frequency, phase,
                // channel and blanking.
                percent[percent.Length - 1] = 0;
                addChannel[addChannel.Length - 1] = addChannel[addChannel.Length - 2];
                blankACQAfter[blankACQAfter.Length - 1] = blankACQAfter[blankACQAfter.Length - 2];
            }
            if (pulses.setSwitchMode)
            {
                // Network-analyzer word: bit 0 is network mode and bit 1 is forward, so both set
                // gives 3.
                UInt64 mode = 0;
                if (pulses.setNetworkMode == true)
                {
                    mode |= 0x1;
                }
                if (pulses.setNetworkForward == true)
                {
                    mode |= 0x2;
                }
                createAdressData(SystemConstants.ADRESS_NETWORKANALYZER, mode);
            }

            if (pulses.Channel == 0)
            {
                // Start times go to the channel's base plus adressOffset, and stop times 0x200
                // above it. Frequency, phase and amplitude use their own base constants with the
                // same offset, so one index refers to the same pulse in every block.
                uint adress = (uint)(SystemConstants.ADRESS_CONTROL_DAC + pulses.adressOffset);

                createAdressData(adress, ref times_start);
                createAdressData(adress + 0x200, ref times_stop);
                // Emission order is start, stop, frequency, phase, amplitude, then the optional
                // offset and blanking. The frequency, phase and amplitude helpers can still throw
                // on array length or power range after the time blocks have been added.
                createHFFrequencys(ref frequency, (uint)(SystemConstants.ADRESS_CONTROL_DAC_FREQUENZ + pulses.adressOffset));
                createHFPhases(ref phase, (uint)(SystemConstants.ADRESS_CONTROL_DAC_PHASE + pulses.adressOffset));
                createHFAmplitudes(ref percent, ref addChannel, ref blankACQAfter, (uint)(SystemConstants.ADRESS_CONTROL_DAC_AMPLITUDE + pulses.adressOffset));
                if (pulses.setPulseOffset)
                {
                    createAdressData(SystemConstants.ADRESS_PULSE_OFFSET, (UInt64)PulseOffset);//PulseOffset
                }
                if (pulses.setBlankAfter)
                {
                    createAdressData(SystemConstants.ADRESS_BLANK_AFTER, (UInt64)BlankAfter);//BlankAfter
                }
            }
            else if (pulses.Channel == 1)
            {
                // Channel 1 uses the second DAC's address bases and the second offset and blanking
                // registers.
                uint adress = (uint)(SystemConstants.ADRESS_CONTROL_DAC2 + pulses.adressOffset);

                createAdressData(adress, ref times_start);
                createAdressData(adress + 0x200, ref times_stop);
                createHFFrequencys(ref frequency, (uint)(SystemConstants.ADRESS_CONTROL_DAC_FREQUENZ2 + pulses.adressOffset));
                createHFPhases(ref phase, (uint)(SystemConstants.ADRESS_CONTROL_DAC_PHASE2 + pulses.adressOffset));
                createHFAmplitudes(ref percent, ref addChannel, ref blankACQAfter, (uint)(SystemConstants.ADRESS_CONTROL_DAC_AMPLITUDE2 + pulses.adressOffset));
                if (pulses.setPulseOffset)
                {
                    createAdressData(SystemConstants.ADRESS_PULSE_OFFSET2, (UInt64)PulseOffset);//PulseOffset
                }
                if (pulses.setBlankAfter)
                {
                    createAdressData(SystemConstants.ADRESS_BLANK_AFTER2, (UInt64)BlankAfter);//BlankAfter
                }
            }
            else
            {
                // Any Channel other than 0 or 1 is rejected here.
                throw new System.ArgumentException("Invalid pulses.Channel=" + pulses.Channel.ToString() + ".");
            }
        }
        #endregion


        #region digital values management
        /// <summary>
        /// Creates programm commands for (digital) I/O controls
        /// </summary>
        /// <param name="iovalues">Reference to io class that describes all events for digital controls</param>
        public  void createIOs(ref DigitalIO iovalues)
        {
            try
            {
                // Every exception inside the try block, including index errors, is rethrown as an
                // ArgumentException with this context, the original message and its Source.
                // Callers therefore see a single exception type.
                _errorMessage = "In public void createIOs(ref DigitalIO iovalues)";
                int addEnd = 0;
                if (iovalues.autoEnd == true)
                {
                    addEnd = 1;
                }
                // With autoEnd, one final entry is added that repeats the previous value, so at
                // least one event is required.
                UInt64[] times = new UInt64[(iovalues.ioCount + addEnd)];
                UInt64[] values = new UInt64[(iovalues.ioCount + addEnd)];

                for (int z = 0; z < times.Length - addEnd; z++)
                {
                    // Example: 1 µs at divisor 4 is 1000/8 = 125 system ticks.
                    times[z] = (UInt64)Math.Round(iovalues.EventTime[z] * 1E9 / reTimingSYS);
                    //aktuell wird IOS in SYS Zeiten getaktet
                }
                for (int z = 0; z < values.Length - addEnd; z++)
                {
                    // createAdressData keeps only the low 48 bits of each IO value.
                    values[z] = (UInt64)iovalues.IOValues[z];
                }

                double maxtmp;

                // The end marker here sits one second before TIME_MAX_35. At divisor 4 this is
                // 34359738367 − 125000000 = 34234738367 ticks.
                maxtmp = (TIME_MAX_35 - 1) / reTimingSYS * 1E9;

                if (iovalues.autoEnd)
                {
                    times[times.Length - 1] = (UInt64)Math.Round(maxtmp);
                    values[values.Length - 1] = values[values.Length - 2];
                }

                //set control unit adress
                uint adress = SystemConstants.ADRESS_CONTROL_IOS;

                // Times go 0x200 above ADRESS_CONTROL_IOS and are emitted before the values at the
                // base address. Each index pairs one time with one IO value.
                createAdressData(adress + 0x200, ref times);
                createAdressData(adress, ref values);
            }
            catch (Exception fehler)
            {
                // The original stack trace and exception type are not kept; only their text is
                // carried in the message.
                throw new System.ArgumentException(_errorMessage + "\n" + fehler.Message + "\n" + fehler.Source);
            }
        }
        #endregion
        #region frequency, phase, amplitude management

        /// <summary>
        /// sets PowerSync clk frequency
        /// </summary>
        /// <param name="f">frequency in Hz between 240kHz and 300kHz</param>
        private void SetPowerSync_Freq(double f)
        {
            // The divider is round(tick rate / f). At divisor 4 (125 MHz), 250 kHz gives 500 and
            // 240 kHz gives 521. At divisor 2 (250 MHz), 240 kHz gives 1042, which exceeds the
            // 10-bit limit of 1023 and throws. Both bounds of the frequency check are inclusive.
            double systemClk = (1e9 / ((double)clockDivisor * 2.0));
            if (f >= 240000 && f <= 300001)
            {
                // systemClk Hz / f = divider
                UInt32 freqencyDivider = (UInt32)Math.Round(systemClk / f);
                if (freqencyDivider > 1023) { throw new System.ArgumentException("PowerSync frequency divider out of range.\n(divider=" + freqencyDivider.ToString() +")"); 
                    }
                // The divider is written directly to the power-sync register and is subject to the
                // usual unchanged-value suppression.
                createAdressData(SystemConstants.ADRESS_POWER_SYNC_COUNTER, (UInt64)freqencyDivider);
                return;
            }
            else
            {
                throw new System.ArgumentException("PowerSync frequency out of range. (Valid values : 240000 - 300000)");
            }
        }

        /// <summary>
        /// DEPRECATED, NOT USED
        /// </summary>
        /// <param name="fLarmor"> Hz</param>
        public void calcPowerSync_Freq(double fLarmor)
        {
            // Runs the same divider search as SetAutoPowerSync_Freq but only stores results in the
            // public min_* fields and emits no command. The local reTimingSYS hides the field and
            // holds the tick rate in Hz, for example 1/(8e-9) = 125e6.
            double reTimingSYS = 1.0 / (this.reTimingSYS * Math.Pow(10, -9));
            
            double valueFreq=0;
            double valueFreqMinus=0;
            
            int minCount = 0;
            int maxCount = 1023;

            // The candidate dividers depend on the divisor. For divisors 2..10 they span sync
            // frequencies of roughly 240 to 320 kHz. At divisor 4, for example, 125e6/520 ≈ 240.4
            // kHz and 125e6/400 = 312.5 kHz. The loop stops one short of maxCount.
            if (_clockDivisor > 10.0)
            {
                minCount = 0;
                maxCount = 1023;
            }
            else if (_clockDivisor == 10.0)
            {
                minCount = 157;
                maxCount = 208;
            }
            else if (_clockDivisor == 9.0)
            {
                minCount = 175;
                maxCount = 231;
            }
            else if (_clockDivisor == 8.0)
            {
                minCount = 197;
                maxCount = 260;
            }
            else if (_clockDivisor == 7.0)
            {
                minCount = 225;
                maxCount = 298;
            }
            else if (_clockDivisor == 6.0)
            {
                minCount = 262;
                maxCount = 345;
            }
            else if (_clockDivisor == 5.0)
            {
                minCount = 315;
                maxCount = 417;
            }
            else if (_clockDivisor == 4.0)
            {
                minCount = 400;
                maxCount = 520;
            }
            else if (_clockDivisor == 3.0)
            {
                minCount = 525;
                maxCount = 695;
            }
            else if (_clockDivisor == 2.0)
            {
                minCount = 788;
                maxCount = 1022;
            }

            double fc = 0;	// fc=refclk/count
            double fcm = 0;
            // i defaults to divider 400 and is replaced by the search below.
            int i = 400;
            min_index_fPowerSync = 0;
            min_value_fPowerSync = reTimingSYS / i;
            double minVal = reTimingSYS;
            double tVal = 0;
            
            for (int count = 0; count < maxCount - minCount; count++)
            {
                fcm = count + minCount;   // fPowerSync clk paket/period [Hz]
                fc = reTimingSYS / fcm;
                // This test does not depend on count, so it either fires in the first iteration
                // with the lowest divider or never fires. At divisor 4 the threshold is 125e6/(520
                // − 60) ≈ 271.7 kHz.
                if (fLarmor <= reTimingSYS / (maxCount - (maxCount - minCount) / 2))
                {
                    valueFreq = Math.Abs((int)(fLarmor / fc) * fc - fLarmor);
                    valueFreqMinus = Math.Abs(0);
                    i = minCount;
                    break;
                }

                // Distances from fLarmor to the nearest harmonic of fc below it and above it. tVal
                // is small when fLarmor sits midway between two harmonics. Example at divisor 4
                // with divider 400: fc = 312.5 kHz, and 2 MHz lies 125 kHz above 6·fc and 187.5
                // kHz below 7·fc, so tVal = 62.5 kHz.
                valueFreq = Math.Abs((int)(fLarmor / fc) * fc - fLarmor);
                valueFreqMinus = Math.Abs(((int)(fLarmor / fc) + 1) * fc - fLarmor);
                tVal = Math.Abs(valueFreq - valueFreqMinus);

                // With >=, a later divider wins a tie. minVal starts at the tick rate, above any
                // tVal for a divider of 1 or more, so the first candidate is always taken.
                if (minVal >= tVal) // <= gleicher Wert
                {
                    i = count + minCount;
                    minVal = tVal;
                    min_index_fPowerSync = count;
                    min_value_fPowerSync = fc;
                }
            }
            // Both results end up as the divider itself, replacing the loop offset stored during
            // the search.
            min_index_fPowerSync = i;
            min_count_fPowerSync = i;
        }
        
        /// <summary>
        /// Set auto PowerSync clk freq for a given desired frequency (Larmor frequency)
        /// </summary>
        /// <param name="fLarmor">Larmor frequency in Hz</param>
        /// <remarks>intended to save runtime as it keeps the first set value when called with same frequency</remarks>
        private void SetAutoPowerSync_Freq(double fLarmor)
        {
            // Only a new fLarmor triggers the search. A repeated value goes to the else branch and
            // re-emits the cached divider.
            if (fLarmor != lastAutoPowerSync_Freq_fLarmor)
            {
                // The local variable hides the field and holds the tick rate in Hz (125e6 at
                // divisor 4), not nanoseconds.
                double reTimingSYS = 1.0 / (this.reTimingSYS * Math.Pow(10, -9));

                double valueFreq = 0;
                double valueFreqMinus = 0;

                int minCount = 0;
                int maxCount = 1023;

                // Same divisor-to-divider-range table as calcPowerSync_Freq.
                if (_clockDivisor > 10.0)
                {
                    minCount = 0;
                    maxCount = 1023;
                }
                else if (_clockDivisor == 10.0)
                {
                    minCount = 157;
                    maxCount = 208;
                }
                else if (_clockDivisor == 9.0)
                {
                    minCount = 175;
                    maxCount = 231;
                }
                else if (_clockDivisor == 8.0)
                {
                    minCount = 197;
                    maxCount = 260;
                }
                else if (_clockDivisor == 7.0)
                {
                    minCount = 225;
                    maxCount = 298;
                }
                else if (_clockDivisor == 6.0)
                {
                    minCount = 262;
                    maxCount = 345;
                }
                else if (_clockDivisor == 5.0)
                {
                    minCount = 315;
                    maxCount = 417;
                }
                else if (_clockDivisor == 4.0)
                {
                    minCount = 400;
                    maxCount = 520;
                }
                else if (_clockDivisor == 3.0)
                {
                    minCount = 525;
                    maxCount = 695;
                }
                else if (_clockDivisor == 2.0)
                {
                    minCount = 788;
                    maxCount = 1022;
                }

                double fc = 0;	// fc=refclk/count
                double fcm = 0;

                int i = 400;
                min_index_fPowerSync = 0;
                min_value_fPowerSync = reTimingSYS / i;
                double minVal = reTimingSYS;
                double tVal = 0;

                for (int count = 0; count < maxCount - minCount; count++)
                {
                    fcm = count + minCount;   // fPowerSync clk paket/period [Hz]
                    fc = reTimingSYS / fcm;
                    // Independent of count: either the lowest divider is taken at once, or the
                    // loop runs over the whole range.
                    if (fLarmor <= reTimingSYS / (maxCount - (maxCount - minCount) / 2))
                    {
                        valueFreq = Math.Abs((int)(fLarmor / fc) * fc - fLarmor);
                        valueFreqMinus = Math.Abs(0);
                        i = minCount;
                        break;
                    }

                    // Same midway-between-harmonics measure as in calcPowerSync_Freq. At divisor 4
                    // with divider 400 and 2 MHz, tVal is 62.5 kHz.
                    valueFreq = Math.Abs((int)(fLarmor / fc) * fc - fLarmor);
                    valueFreqMinus = Math.Abs(((int)(fLarmor / fc) + 1) * fc - fLarmor);
                    tVal = Math.Abs(valueFreq - valueFreqMinus);

                    // Later equal candidates replace earlier ones. min_index_fPowerSync keeps the
                    // loop offset here, not the divider.
                    if (minVal >= tVal) // <= gleicher Wert
                    {
                        i = count + minCount;
                        minVal = tVal;
                        min_index_fPowerSync = count;
                        min_value_fPowerSync = fc;
                    }
                }

                if (i >= minCount && i <= maxCount)
                {
                    // The chosen divider is cached together with fLarmor and written to
                    // ADRESS_POWER_SYNC_COUNTER.
                    lastAutoPowerSync_Freq_minIndex = (uint)i;
                    lastAutoPowerSync_Freq_fLarmor = fLarmor;
                    createAdressData(SystemConstants.ADRESS_POWER_SYNC_COUNTER, (UInt64)lastAutoPowerSync_Freq_minIndex);
                    return;
                }
                else
                {
                    throw new System.ArgumentException("SetPowerSync_Freq3 (400...520) - " + i.ToString());
                }
            }
            else
            {
                // Cached path: the same fLarmor gives the same divider, and no search runs.
                createAdressData(SystemConstants.ADRESS_POWER_SYNC_COUNTER, (UInt64)lastAutoPowerSync_Freq_minIndex);
            }
        }

        /// <summary>
        /// Timing calibration: sets retiming factors reTimingSYS reTimingDAC reTimingADC (clockdiv * 2 ns)
        /// </summary>
        private void calcRetiming(int clockdiv)
        {
            // The default is the kept divisor's tick, so a rejected divisor changes nothing.
            double def = (double)_clockDivisor * 2;
            reTimingSYS = def;
            reTimingADC = def;
            reTimingDAC = def;

            if (clockdiv > 0x1 && clockdiv <= 0xff)
            {
                // Valid divisors 2..255 give tick lengths of 4..510 ns. The same value is used for
                // system, ADC and DAC conversions.
                double val = (double)clockdiv * 2;

                reTimingSYS = val;      //Calibration T_SYS to phase command generation
                reTimingADC = val;      //calibration to  T_SYS phase command generation
                reTimingDAC = val;      //calibration to T_SYS phase command generation

                return;
            }
            // Reached only for rejected divisors, after the factors were reset to the current
            // divisor's tick.
            throw new System.ArgumentException("Unsuported divider for clock (" + clockdiv.ToString() + ").");
        }

        #endregion


        #region Data-Acquisition management

        /// <summary>
        /// Adds control commands to progrm to select and configure receiver(s)
        /// </summary>
        /// <param name="hfacquisition">reference to values to be added as control command</param>
        public void createHFAcquisitions(ref HFAcquisition hfacquisition)
        {
            // Emission order: raw-data selection, one decimation word per entry, optional
            // preamplifier, then the start, stop, frequency, frequency 2, phase and phase 2
            // blocks, and finally power sync. Window times are checked before anything is emitted,
            // but the decimation checks throw after the raw selection has been added.
            double maxtmp = TIME_MAX_35;
            
            // With autoEnd, a closing window is added at the maximum tick that copies the last
            // frequencies and phases, so at least one window is needed.
            int _addend = 0;
            if (hfacquisition.autoEnd == true)
            {
                _addend = 1;
            }
            UInt64[] ticks_time_start = new UInt64[hfacquisition.windowCount + _addend];
            UInt64[] ticks_time_end = new UInt64[hfacquisition.windowCount + _addend];
            double[] Frequency = new double[hfacquisition.windowCount + _addend];
            double[] Frequency2 = new double[hfacquisition.windowCount + _addend];
            double[] Phase = new double[hfacquisition.windowCount + _addend];
            double[] Phase2 = new double[hfacquisition.windowCount + _addend];

            // TimeOffset stays 0, so each check reduces to 0 ≤ time < TIME_MAX_35.
            double TimeOffset = 0;
            for (int i = 0; i < ticks_time_start.Length - _addend; i++)
            {
                if (hfacquisition.StartTime[i] - TimeOffset < 0 || hfacquisition.StartTime[i] >= (maxtmp))
                {
                    throw new System.ArgumentException("Value(s) for StartTime must be positive and should not exceed " + (maxtmp).ToString("f2") + "s (" + hfacquisition.StartTime[i].ToString() + "s acquisition).");
                }
                if (hfacquisition.StopTime[i] - TimeOffset < 0 || hfacquisition.StopTime[i] >= (maxtmp))
                {
                    throw new System.ArgumentException("Value(s) for StopTime must be positive and should not exceed " + (maxtmp).ToString("f2") + "s (" + hfacquisition.StopTime[i].ToString() + "s acquisition).");
                }
                // Windows use ADC ticks. Frequencies get the same reTimingADC/8 scaling as pulse
                // frequencies, so the fixed 125 MHz conversion in createACQFrequencysAddress fits
                // the actual tick rate.
                ticks_time_start[i] = (UInt64)Math.Round(hfacquisition.StartTime[i] * 1E9 / reTimingADC);
                ticks_time_end[i] = (UInt64)Math.Round(hfacquisition.StopTime[i] * 1E9 / reTimingADC);
                Frequency[i] = hfacquisition.Frequency[i] * (reTimingADC / 8);
                Frequency2[i] = hfacquisition.Frequency2[i] * (reTimingADC / 8);
                Phase[i] = hfacquisition.Phase[i];
                Phase2[i] = hfacquisition.Phase2[i];
               
            }

            // End marker in ADC ticks; for any divisor it rounds to 2^35-1.
            double maxTick = maxtmp / (reTimingADC) * 1E9;
            
            if (hfacquisition.autoEnd)
            {
                ticks_time_start[ticks_time_start.Length - 1] = (UInt64)Math.Round(maxTick);
                ticks_time_end[ticks_time_end.Length - 1] = (UInt64)Math.Round(maxTick);
                Frequency[Frequency.Length - 1] = Frequency[Frequency.Length - 2];
                Frequency2[Frequency2.Length - 1] = Frequency2[Frequency2.Length - 2];
                Phase[Phase.Length - 1] = Phase[Phase.Length - 2];
                Phase2[Phase2.Length - 1] = Phase2[Phase2.Length - 2];
            }

            createRAWDataSelection(hfacquisition.onlyRaw);

            // SetDecimation and DecimationRate are parallel per-receiver arrays. DataMode is
            // indexed the same way, so it must be at least as long.
            if (hfacquisition.SetDecimation.Length != hfacquisition.DecimationRate.Length)
            {
                throw new System.ArgumentException("hfacquisition.SetDecimation.Length != hfacquisition.DecimationRate.Length");
            }

            for (int i = 0; i < hfacquisition.SetDecimation.Length; i++)
            {
                if (hfacquisition.SetDecimation[i] == true)
                {
                    if (hfacquisition.DecimationRate[i] < 4 || hfacquisition.DecimationRate[i] > 8191)
                    {
                        throw new System.ArgumentException("Value(s) out of range " + (4).ToString() + " ... " + (8191).ToString() + ".");
                    }
                    // Register word: the rate in bits 0..12, 8192 (bit 13) as the set flag, and
                    // DataMode's low 4 bits from bit 16. Example: rate 100 with DataMode 2 gives
                    // 100 + 8192 + 131072 = 0x22064. The cap of 8191 keeps the rate below bit 13.
                    createDecimationRateData((((uint)Math.Round(hfacquisition.DecimationRate[i])) + 8192 + (uint)((hfacquisition.DataMode[i] & 0x0F) << 16)), i + hfacquisition.adressOffset);
                }
                else
                {
                    // Without SetDecimation, only the DataMode bits are written, to the same
                    // 0x1800 + index address with bit 13 clear.
                    createAdressData((uint)(0x1800 + i + hfacquisition.adressOffset), (UInt64)((hfacquisition.DataMode[i] & 0x0F) << 16));
                }
            }

            if (hfacquisition.setPreamplifier == true)
            {
                // The preamplifier setting is always sent for receiver channel 0.
                createReceiverPreamplifierData(hfacquisition.Preamplifier, 0);
            }

            // Start times use ADRESS_CONTROL_ADC. The other blocks use fixed bases from 0x1200 to
            // 0x1C00, matching the ranges decoded by writeToFile64, all shifted by the same
            // adressOffset.
            createAdressData((uint)(SystemConstants.ADRESS_CONTROL_ADC + hfacquisition.adressOffset), ref ticks_time_start);
            createAdressData((uint)(0x1200 + hfacquisition.adressOffset), ref ticks_time_end);
            createACQFrequencysAddress(ref Frequency, (uint)(0x1400 + hfacquisition.adressOffset));
            createACQFrequencysAddress(ref Frequency2, (uint)(0x1A00 + hfacquisition.adressOffset));
            createACQPhasesAdress(ref Phase, (uint)(0x1600 + hfacquisition.adressOffset));
            createACQPhasesAdress(ref Phase2, (uint)(0x1C00 + hfacquisition.adressOffset));

            if (hfacquisition.setPowerSyncFrequency == true)
            {
                SetPowerSync_Freq(hfacquisition.fPowerSync);
            }
            // Auto power sync uses the first window's unscaled Frequency. With both flags set, up
            // to two power-sync commands are generated, and the auto one comes last.
            if (hfacquisition.setAutoPowerSyncFrequency == true)
            {
                if (hfacquisition.Frequency.Length != 0)
                {
                    SetAutoPowerSync_Freq(hfacquisition.Frequency[0]);
                }
            }
        }
        #endregion

        #region Gradients management

        /// <summary>
        /// Adds gradient control commands to program
        /// </summary>
        /// <param name="grad">reference to values to be added as control command</param>
        public void createGradients(ref Gradient grad)
        {
            // Array checks run first, and the per-point checks run before any command is emitted,
            // so a rejected gradient adds nothing to the program.
            double maxtmp = TIME_MAX_35;
            int max_grad_amp = (int)(Math.Pow(2, 15) - 1);

            // 1022 points plus the autoEnd point still fit the 0x400-entry block of each register
            // group.
            if (grad.Times.Length > 1022)
            {
                throw new System.ArgumentException("Array length should not exceed " + Convert.ToString(1022) + ".");
            }
            if (grad.Times.Length != grad.Amplitudes.Length)
            {
                throw new System.ArgumentException("Arrays must have same length.");
            }
            if (grad.GradModule < 0 || grad.GradModule > 3)
            {
                throw new System.ArgumentException("Invalid value for GradModule " + Convert.ToString(grad.GradModule) + ".");
            }
            int[] m;
            double[] OffsetDurchSteigung;

            // Slopes and start corrections are computed before the per-point checks below.
            // berechneSteigung2 needs at least one time point.
            double clkDiv = berechneSteigung2(ref grad.Times, ref grad.Amplitudes, out m, out OffsetDurchSteigung);

            int addEnd = 0;
            if (grad.autoEnd == true)
            {
                addEnd = 1;
            }
            UInt64[] ticks = new UInt64[grad.Times.Length + addEnd];
            UInt64[] marray = new UInt64[grad.Amplitudes.Length + addEnd];
            UInt64[] tempMarray = new UInt64[m.Length + addEnd];

            for (int i = 0; i < ticks.Length - addEnd; i++)
            {
                if (grad.Times[i] > maxtmp)
                {
                    throw new System.ArgumentException("Value(s) for Times must not exceed " + maxtmp.ToString("f0") + "s.\n(grad.Times[" + i.ToString() + "]=" + grad.Times[i].ToString("f9") + ", grad.Module=" + grad.GradModule.ToString("f0") + ")");
                }
                if (grad.Times[i] < 0)
                {
                    throw new System.ArgumentException("Value(s) for Times must be positive.\n(grad.Times[" + i.ToString() + "]=" + grad.Times[i].ToString("f9") + ", grad.Module=" + grad.GradModule.ToString("f0") + ")");
                }
                if (Math.Abs(grad.Amplitudes[i]) > max_grad_amp)
                {
                    throw new System.ArgumentException("Value(s) must be in range -" + max_grad_amp.ToString() + " - " + max_grad_amp.ToString() + ".\n(grad.Amplitudes[" + i.ToString() + "]=" + grad.Amplitudes[i].ToString() + ", grad.Module=" + grad.GradModule.ToString("f0") + ")");
                }
                // Times must not decrease. Equal neighbours are allowed and give an instant step.
                if ((i < ticks.Length - addEnd - 1))
                {
                    if (grad.Times[(i + 1)] < grad.Times[i])
                    {
                        throw new System.ArgumentException("grad.Times[" + (i + 1).ToString() + "]=" + grad.Times[(i + 1)].ToString("f9") + " < grad.Times[" + i.ToString() + "]=" + grad.Times[i].ToString("f9") + " (grad.Module=" + grad.GradModule.ToString("f0") + ")");
                    }
                }
                // Times become system ticks, then are rounded up to the gradient update grid of
                // clkDiv ticks. Example at divisor 4: 10.4 µs → 1300 ticks → ceil(1300/125)·125 =
                // 1375 ticks = 11 µs.
                ticks[i] = (UInt64)(Math.Ceiling((UInt64)Math.Round(grad.Times[i] / reTimingSYS * 1E9) / clkDiv) * clkDiv);
                // The amplitude plus the correction for that late start, stored in two's
                // complement. -1000 becomes …FC18; createAdressData keeps 48 bits, and
                // writeToFile64 shows the low 16 bits as -1000.
                marray[i] = (UInt64)(Int64)Math.Round(grad.Amplitudes[i] + (double)OffsetDurchSteigung[i]);
                // Slopes are 16.16 fixed-point amplitude steps per update. Negative slopes are
                // sign-extended in the same way.
                tempMarray[i] = (UInt64)m[i];
            }
            double maxTick = maxtmp / (reTimingSYS) * 1E9;
            if (grad.autoEnd)
            {
                ticks[ticks.Length - 1] = (UInt64)Math.Round(maxTick);
                marray[marray.Length - 1] = marray[marray.Length - 2];
                // The end point holds the last amplitude with slope 0.
                tempMarray[tempMarray.Length - 1] = 0;
            }

            uint unitOffset = (uint)(grad.adressOffset);

            // GradModule 0..3 selects the base address, and adressOffset shifts all three blocks
            // by the same amount.
            if ((int)grad.GradModule == 0)
            {
                unitOffset = unitOffset + SystemConstants.ADRESS_CONTROL_GRAD_0; //Grad0 unit tr.addr:0001 11.. ....
            }
            else if ((int)grad.GradModule == 1)
            {
                unitOffset = unitOffset + SystemConstants.ADRESS_CONTROL_GRAD_1; //Grad1 unit tr.addr:0010 10.. ....
            }
            else if ((int)grad.GradModule == 2)
            {
                unitOffset = unitOffset + SystemConstants.ADRESS_CONTROL_GRAD_2; //Grad2 unit tr.addr:0011 01.. ....
            }
            else if ((int)grad.GradModule == 3)
            {
                unitOffset = unitOffset + SystemConstants.ADRESS_CONTROL_GRAD_3; //Grad3 unit tr.addr:0011 10.. ....
            }

            // Amplitudes go to the base, times 0x400 above it and slopes 0x800 above it. Each
            // index describes one point.
            createAdressData(unitOffset, ref marray);
            createAdressData(unitOffset + 0x0400, ref ticks);
            createAdressData(unitOffset + 0x800, ref tempMarray);
        }

        private void createHFFrequencys(ref double[] frequencys, uint adress)
        {
            // Accepts up to 511 entries. The tuning word is round(f·2^32 / 125e6), so 10 MHz gives
            // 343597383.68, rounded to 343597384; getFrequency inverts this. A repeated frequency
            // reuses the last word, and because frStorage starts at 0, a frequency of 0 Hz maps to
            // word 0.
            if (frequencys.Length > 511)
            {
                throw new System.ArgumentException("Size of array should not exceed " + (512).ToString() + " value(s).");
            }
            UInt64[] _DDSFrequency = new UInt64[frequencys.Length];
            double frStorage = 0;
            UInt64 dataValue = 0;
            for (uint i = 0; i < frequencys.Length; i++)
            {
                if (frequencys[i] != frStorage)
                {
                    dataValue = (UInt64)(Math.Round((frequencys[i] * (Math.Pow(2, 32))) / 125.0E06));
                    frStorage = frequencys[i];
                }
                _DDSFrequency[i] = dataValue;
            }
            createAdressData(adress, ref _DDSFrequency);
        }

        private static double getFrequency(uint data)
        {
            // Example: the word 2^30 gives 31.25 MHz.
            return (data * 1.25E8 / (Math.Pow(2, 32)));
        }

        private void createACQFrequencys(ref double[] frequencys, ref int adressOffset)
        {
            // Same conversion as createHFFrequencys, with a 510-entry limit and the fixed base
            // 0x1400 plus adressOffset.
            if (frequencys.Length > (0x200 - 2))
            {
                throw new System.ArgumentException("Size of array should not exceed " + ((0x200 - 2)).ToString() + " value(s).");
            }
            uint adress = (uint)(0x1400 + adressOffset);
            UInt64[] _DDSFrequency = new UInt64[frequencys.Length];

            double frStorage = 0;
            UInt64 dataValue = 0;
            for (uint i = 0; i < frequencys.Length; i++)
            {
                if (frequencys[i] != frStorage)
                {
                    dataValue = (UInt64)(Math.Round((frequencys[i] * (Math.Pow(2, 32))) / 125.0E06));
                    frStorage = frequencys[i];
                }
                _DDSFrequency[i] = dataValue;
            }
            createAdressData(adress, ref _DDSFrequency);
        }
        private void createACQFrequencysAddress(ref double[] frequencys, uint adress)
        {
            // Same conversion as createACQFrequencys, but the caller supplies the full address,
            // which lets createHFAcquisitions reach the frequency 2 block too.
            if (frequencys.Length > (0x200 - 2))
            {
                throw new System.ArgumentException("Size of array should not exceed " + ((0x200 - 2)).ToString() + " value(s).");
            }
            UInt64[] _DDSFrequency = new UInt64[frequencys.Length];
            double frStorage = 0;
            UInt64 dataValue = 0;
            for (uint i = 0; i < frequencys.Length; i++)
            {
                if (frequencys[i] != frStorage)
                {
                    dataValue = (UInt64)(Math.Round((frequencys[i] * (Math.Pow(2, 32))) / 125.0E06));
                    frStorage = frequencys[i];
                }
                _DDSFrequency[i] = dataValue;
            }
            createAdressData(adress, ref _DDSFrequency);
        }

        private void createHFPhases(ref double[] phases, uint adress)
        {
            // Degrees are reduced modulo 360 to a fraction of a turn and scaled to 2^32. Example:
            // -90° gives -90 % 360 = -90, then 270/360 = 0.75, then 3221225472. Exactly -360°
            // gives fi = 1 and thus 2^32, which the 32-bit mask turns into 0.
            if (phases.Length > (0x200 - 2))
            {
                throw new System.ArgumentException("Size of array should not exceed " + ((0x200 - 2)).ToString() + " value(s).");
            }
            double fi;
            double divider = Math.Pow(2, 32);
            UInt64[] phasen = new UInt64[phases.Length];
            double lastPhase = 0;
            uint dataValue = 0;

            for (uint i = 0; i < phases.Length; i++)
            {
                if (phases[i] != lastPhase)
                {
                    if (phases[i] < 0)
                    {
                        fi = (360 + (phases[i] % 360)) / 360;
                    }
                    else
                    {
                        fi = (phases[i] % 360) / 360;
                    }
                    lastPhase = phases[i];
                    dataValue = (uint)((UInt64)Math.Round(divider * fi) & 0xffffffff);
                }
                phasen[i] = dataValue;
            }
            createAdressData(adress, ref phasen);
        }

        private static double getPhase(uint data)
        {
            // Returns fractions of a turn, not degrees: 2^31 gives 0.5, which is 180°.
            return data / (Math.Pow(2, 32));
        }

        private void createACQPhasesAdress(ref double[] phases, uint adress)
        {
            // Same phase conversion as createHFPhases, with the caller choosing the block address.
            if (phases.Length > (0x200 - 2))
            {
                throw new System.ArgumentException("Size of array should not exceed " + ((0x200 - 2)).ToString() + " value(s).");
            }
            double fi;
            double divider = Math.Pow(2, 32);
            UInt64[] phasen = new UInt64[phases.Length];
            double lastPhase = 0;
            uint dataValue = 0;

            for (uint i = 0; i < phases.Length; i++)
            {
                if (phases[i] != lastPhase)
                {
                    if (phases[i] < 0)
                    {
                        fi = (360 + (phases[i] % 360)) / 360;
                    }
                    else
                    {
                        fi = (phases[i] % 360) / 360;
                    }
                    lastPhase = phases[i];
                    dataValue = (uint)((UInt64)Math.Round(divider * fi) & 0xffffffff);
                }
                phasen[i] = dataValue;
            }
            createAdressData(adress, ref phasen);
        }

        private void createHFAmplitudes(ref double[] percent, ref uint[] addchannel, ref uint[] blankACQchannel, uint adress)
        {
            // Power in percent maps to 16 bits as round(p·655.35): 100% gives 65535 and 25% gives
            // 16384 (from 16383.75). The channel and blanking fields prepared in createHFPulses
            // are added above bit 15.
            if (percent.Length > (0x200 - 2))
            {
                throw new System.ArgumentException("Size of array should not exceed " + (Convert.ToString((UInt16)512)).ToString() + " value(s).");
            }

            UInt64[] amplitudes = new UInt64[percent.Length];
            double lastPercent = 0;
            UInt64 dataValue = 0;

            for (uint i = 0; i < percent.Length; i++)
            {
                // The range is checked on every entry, before the repeated-value shortcut.
                if (percent[i] < 0 || percent[i] > 100)
                {
                    throw new System.ArgumentException("Value(s) must be in range 0.0 ... 100.0. (" + percent[i].ToString("f1").Replace(',', '.') + "%)"); 
                }
                if (percent[i] != lastPercent)
                {
                    dataValue = (UInt64)Math.Round(percent[i] * 655.35);
                    lastPercent = percent[i];
                }
                amplitudes[i] = dataValue + addchannel[i] + blankACQchannel[i];
            }
            createAdressData(adress, ref amplitudes);
        }

        private static double getAmplitudes(uint data)
        {
            // Divides the whole value, so any channel or blanking bits above bit 15 are included
            // in the printed percentage. 65535 alone gives 100.00.
            return data / 655.35;
        }

        private void createRAWDataSelection(bool raw)
        {
            // Writes either the 32 low bits all set or zero. With reduction on, an unchanged
            // choice emits nothing.
            if (raw == true)
            {
                createAdressData(SystemConstants.ADRESS_FIFO_MODULE_SELECT_RAW, 0xffffffff);
            }
            else
            {
                createAdressData(SystemConstants.ADRESS_FIFO_MODULE_SELECT_RAW, 0x00000000);
            }
        }

        /// <summary>
        /// fabric for gradients
        /// </summary>
        private double berechneSteigung2(ref double[] times, ref double[] amplitudes, out int[] steigung, out double[] OffsetDurchSteigung)
        {
            // Returns clkDiv, the gradient update interval in system ticks, and fills in per-point
            // slopes and start corrections. The last point always gets slope 0 and correction 0.
            steigung = new int[times.Length];
            double amp_diff = 0, time_diff = 0;

            UInt64[] tick_time = new UInt64[times.Length];
            UInt64[] tick_time_tprep = new UInt64[times.Length];
            UInt64 t_diff = 0;

            OffsetDurchSteigung = new double[times.Length];

            // For divisors 2, 4, 5, 10, 20, 25, 50, 100 and 125, the interval clkDiv·2·divisor ns
            // is 1000 ns (for divisor 4: 125·8 ns). Divisors in between use the bracket below and
            // get other intervals, for example 7 → 100·14 ns = 1.4 µs and 3 → 100·6 ns = 600 ns.
            double clkDiv = 125;

            if ((int)clockDivisor >= 125)
            {
                clkDiv = 4;
            }
            else if ((int)clockDivisor >= 100)
            {
                clkDiv = 5;
            }
            else if ((int)clockDivisor >= 50)
            {
                clkDiv = 10;
            }
            else if ((int)clockDivisor >= 25)
            {
                clkDiv = 20;
            }
            else if ((int)clockDivisor >= 20)
            {
                clkDiv = 25;
            }
            else if ((int)clockDivisor >= 10)
            {
                clkDiv = 50;
            }
            else if ((int)clockDivisor >= 5)
            {
                clkDiv = 100;
            }
            else if ((int)clockDivisor == 4)
            {
                clkDiv = 125;   //Update alle 125 Ticks = 1000ns = 1us
            }
            else if ((int)clockDivisor == 3)
            {
                clkDiv = 100;
            }
            else if ((int)clockDivisor == 2)
            {
                clkDiv = 250;
            }
            else
            {
                clkDiv = 100;
            }

            // Update rate in Hz: 1e9/(8·125) = 1 MHz at divisor 4.
            double fclk4c = (1000000000 / (reTimingSYS * clkDiv));

            for (int i = 0; i < times.Length - 1; i++)
            {
                amp_diff = (double)amplitudes[(i + 1)] - (double)amplitudes[i];
                time_diff = ((double)times[(i + 1)] - times[i]) * fclk4c;
                // Example: a step of 1000 over 10 µs at 1 MHz spans 10 updates, giving round(100 *
                // 65536) = 6553600. Two equal times make a step, with slope 0 and no offset.
                steigung[i] = time_diff == 0 ? 0 : (int)Math.Round(amp_diff / (time_diff) * 65536);

                // tick_time is the point's exact tick, t_diff is that tick rounded up to the
                // update grid, and tick_time_tprep is the segment length in ticks.
                tick_time[i] = (UInt64)Math.Round(times[i] / reTimingSYS * 1E9);
                tick_time_tprep[i] = (UInt64)(Math.Round(times[(i + 1)] / reTimingSYS * 1E9) - (UInt64)Math.Round(times[i] / reTimingSYS * 1E9));
                t_diff = (UInt64)(Math.Ceiling((double)tick_time[i] / (double)clkDiv) * clkDiv);

                // The ramp starts late by t_diff − tick_time ticks, so the amplitude it would have
                // gained in that time is added as an offset. Example: tick 1300 rounds up to 1375,
                // 75 ticks late, and a rise of 1000 over 2500 ticks adds 75·1000/2500 = 30.
                // Zero-length segments add nothing.
                OffsetDurchSteigung[i] = tick_time_tprep[i] == 0 ? 0 : ((double)t_diff - (double)tick_time[i]) * (amp_diff / (double)tick_time_tprep[i]);
            }
            steigung[times.Length - 1] = 0;
            OffsetDurchSteigung[times.Length - 1] = 0;

            return clkDiv;
        }

        /// <summary>
        /// Adds programm commands to adjust receiver preamplifier
        /// </summary>
        /// <param name="amp_value">value for preamplifier</param>
        /// <param name="channel">index of receiver</param>
        public void createReceiverPreamplifierData(double amp_value, int channel)
        {
            // The word has 32 binary digits: bit 19 set, the channel in bits 18..17, bit 16 clear,
            // and the DAC value in bits 15..0. Example: channel 2 at 1.25 V gives 65535/2.5·1.25 =
            // 32767.5, truncated to 32767, so the word is 0xC7FFF.
            if (amp_value < 0 || amp_value > 2.5)
            {
                throw new System.ArgumentException("Value(s) should not exceed " + (2.5).ToString("f1") + "V.");
            }
            if (channel < 0 || channel > 3)
            {
                throw new System.ArgumentException("Channel out of bounds (0...3).");
            }

            string ch= Convert.ToString(channel, 2).PadLeft(2, '0');
            double intern_dac_v = 2.5; 
            uint power = (uint)(((double)0xffff / intern_dac_v) * (double)amp_value);
            uint adre_0000001 = Convert.ToUInt32("0000000000010" + ch + "0" + Convert.ToString((long)power, 2).PadLeft(16, '0').Substring(0,16),2);

            createAdressData(SystemConstants.ADRESS_GP_MODULE_PREAMPDATA, (UInt64)adre_0000001);

        }
        /// <summary>
        /// Adds programm commands to adjust receiver preamplifier
        /// </summary>
        /// <param name="amp_value">value of DAC internal [0...65535]dac</param>
        /// <param name="channel">index of receiver</param>
        public void createReceiverPreamplifierDataDacValue(double amp_value, int channel)
        {
            // Builds the same word as createReceiverPreamplifierData without any range checks. A
            // value above 65535 yields more than 16 binary digits, and Substring(0, 16) keeps the
            // highest 16 of them.
            string ch = Convert.ToString(channel, 2).PadLeft(2, '0');
            
            uint power = (uint)(amp_value);
            uint adre_0000001 = Convert.ToUInt32("0000000000010" + ch + "0" + Convert.ToString((long)power, 2).PadLeft(16, '0').Substring(0, 16), 2);
            
            createAdressData(SystemConstants.ADRESS_GP_MODULE_PREAMPDATA, (UInt64)adre_0000001);

        }
        /// <summary>
        /// Reads bits 13..14 of the 32-character binary string as the channel, so channel 2 ("10")
        /// shows as 2.
        /// </summary>
        private static string getReceiver(uint data)
        {
            string binCon = Convert.ToString((long)data, 2).PadLeft(32, '0');
            int vrx = Convert.ToInt16(binCon.Substring(13, 2), 2);
            // The value is read from the last 16 digits, which are bits 15..0.
            int power = Convert.ToInt16(binCon.Substring(16, 16), 2);

            return "Channel: " + vrx.ToString() +" Value: " + power.ToString();
        }

        private void createDecimationRateData(uint decimationrate, int adress)
        {
            // adress is an offset added to 0x1800, not a full register address.
            createAdressData((uint)(0x1800 + adress), (UInt64)decimationrate);
        }

        #endregion
        
        #region repetition and command load time management

        /// <summary>
        /// adds to program: set repetition time (call before HFAcquisition to overwrite results)
        /// </summary>
        /// <param name="repetitiontime">meines Wissens nach in Sekunden</param>
        public void createRepetitionTimeData(double repetitiontime)
        {
            // tr_correction is subtracted before converting. For example, 10 ms at divisor 4 gives
            // (1e7 − 80)/8 = 1249990 ticks, and the smallest allowed time, 80 ns, gives 0.
            if (repetitiontime >= TIME_MAX_35)
            {
                throw new System.ArgumentException("Repetition time (tRep) should not exceed " + TIME_MAX_35.ToString("f0") + "s.\n(tRep=" + repetitiontime.ToString("f3") + ")");
            }
            if ((repetitiontime - 80E-9) < 0)
            {
                throw new System.ArgumentException("Repetition time (tRep) should not fall below " + tr_correction.ToString("f0") + "ns.\n(tRep=" + repetitiontime.ToString("f9") + ")");
            }

            UInt64 ticks = (UInt64)(Math.Round((repetitiontime * 1E9 - tr_correction) / reTimingSYS));//write repetions Time with adjust
            createAdressData(SystemConstants.ADRESS_SYSTEMTIME_MODULE_SYSTEMTIME, ticks);
        }
        /// <summary>
        /// adds to program: set command load time (call before HFAcquisition to overwrite results)
        /// 'How long each programm block must take before continuing'
        /// </summary>
        /// <param name="loadtime">meines Wissens nach in Sekunden</param>
        public void createCommandLoadTime(double loadtime)
        {
            // Converted without any correction: 1 ms at divisor 4 gives 125000 ticks.
            if (loadtime >= TIME_MAX_35)
            {
                throw new System.ArgumentException("Command load time (CLTime) should not exceed " + TIME_MAX_35.ToString("f0") + "s.\n(CLTime=" + loadtime.ToString("f0") + ")");
            }
            if (loadtime < 0)
            {
                throw new System.ArgumentException("Command load time (CLTime) should not fall below 0s.\n(CLTime=" + loadtime.ToString("f9") + ")");
            }
            UInt64 ticks = (UInt64)Math.Round((loadtime * 1E9) / reTimingSYS);//write cl Time no adjust
            createAdressData(SystemConstants.ADRESS_SYSTEMTIME_MODULE_COMMAND_LOADTIME, ticks);
        }
        #endregion

        /// <summary>
        /// Entry point for adding commands with value(s) to program formatted as 64bit words
        /// Commands are stored 'distinct'
        /// </summary>
        /// <param name="unit_adress">destination (unit adress type FPGA_Registeroffset_....)</param>
        /// <param name="value">data to be written</param>
        public void createAdressData(uint unit_adress, ulong value)
        {
            // Wraps the single value in an array so it passes through the same capacity and
            // suppression path.
            ulong[] dat={value};
            createAdressData(unit_adress, ref dat);
        }

        private void createAdressData(uint unit_adress, ref ulong[] values)
        {
            // Capacity doubles, and the call repeats until the whole values array fits. The check
            // happens before anything is written, so a block is never split.
            if (_commandCountU64 + values.Length > commandArrayU64.Length)
            {
                doubleCommandArrayU64();
                createAdressData(unit_adress, ref values);
                return;
            }

            //UINT64 max allow value must be smaller than 2^48
            ulong value = 0;
            for (uint i = 0; i < values.Length; i++)
            {
                // Only the low 48 bits are kept, because the top 16 bits of the word carry the
                // address.
                value = values[i] & 0x0000ffffffffffff;
                // values[i] goes to register unit_adress + i, and it is dropped when the shadow
                // already holds it and the address is not keep. Example: writing [5, 5, 7] from
                // 0x3000 while the shadow holds 5, 9, 7 emits only 0x3001 = 5.
                if (FPGA_Register_memory[unit_adress + i] != value || FPGA_Register_keep[unit_adress + i] == 1)
                {
                    FPGA_Register_memory[unit_adress + i] = value;
             
                    // Word = address << 48 | value; address 0x3001 with value 5 gives
                    // 0x3001000000000005.
                    commandArrayU64[_commandCountU64] = ((unit_adress + i) & (UInt64)0xFFFF) << 48 | (value);
                    _commandCountU64++;
                }
            }
        }

        #region helper to internal Methods

        private void doubleCommandArrayU64()
        {
            // Doubles the tracked capacity: 4194304 becomes 8388608 after a clear.
            increaseCommandArrayU64(_maxCommandSizeU64 * 2);
        }

        /// <summary>
        /// resizes commandArrayU64 keeping the existing commands
        /// </summary>
        /// <param name="size">new array size</param>
        private void increaseCommandArrayU64(int size)
        {
            // Copies the valid commands through a temporary array into a new buffer of the given
            // size; entries beyond commandCountU64 are not kept. size must be at least
            // commandCountU64.
            ulong[] t = new ulong[_commandCountU64];
            for (int i = 0; i < _commandCountU64; i++)
            {
                t[i] = commandArrayU64[i];
            }
            commandArrayU64 = new ulong[size];

            for (int i = 0; i < _commandCountU64; i++)
            {
                commandArrayU64[i] = t[i];
            }
            _maxCommandSizeU64 = size;
        }
        #endregion
    }
}
