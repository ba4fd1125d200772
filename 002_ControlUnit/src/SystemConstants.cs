namespace ControlUnit
{
    public class SystemConstants
    {
        public const int DECIMATOR_N_STAGES = 4;
        public const int DECIMATOR_M_DELAY = 1;
        /// <summary>
        /// The paired ...2 addresses below cover the second of these channels, so raising this
        /// count needs matching register addresses.
        /// </summary>
        public const int TX_CHANNELS = 2;
        /// <summary>
        /// This is kept as a double so that latency arithmetic with it stays in floating point.
        /// </summary>
        public const double DECIMATOR_FIXED_LATENCY_CYCLES = 36;
        public const int DECIMATOR_WRONG_SAMPLES = 5;
        /// <summary>
        /// 8191 is 2^13 - 1, so decimation rates from 4 to 8191 fit in 13 bits. At 125 MHz this
        /// gives sample rates from about 31.25 MHz down to about 15.26 kHz.
        /// </summary>
        public const int MAX_DECIMATION = 8191;
        public const int MIN_DECIMATION = 4;
        /// <summary>
        /// One ADC sample lasts 8 ns, which equals the default system, ADC and DAC clock periods
        /// below.
        /// </summary>
        public const double ADC_SAMPLEFREQUENCY = 125000000;
        public const ushort MAX_PULSES = 512; //max # of pulses
        public const ushort MAX_ACQUISITIONS = 512; //max # of acquisitions
        public const ushort MAX_IOS = 512; //max # of IOs
        public const ushort MAX_GRADIENTPOINTS = 1024; //max # of gradients = 1024*8 = 8192 steps
        public const double DEFAULT_FREQUENCY = 20e6;
        public const double DEFAULT_PREAMPLIFIER = 1.5;
        public const double DEFAULT_DECIMATIONRATE = 1250; //default = 1250
        /// <summary>
        /// At the defaults this is 125,000,000 / 1250 = 100,000 samples per second. Because it is a
        /// const, changing either operand changes it at compile time.
        /// </summary>
        public const double DEFAULT_SAMPLEFREQUENCY = ADC_SAMPLEFREQUENCY/DEFAULT_DECIMATIONRATE;
        public const double DDS_DATARATE = 125; //125 for dr1
        public const double DDS_DATARATE_DAC = 125; //125 for dr1
        public const int DDS_BITS = 32;
        public const int ACQ_CHANNELS = 1;
        /// <summary>
        /// 65535 is 2^16 - 1, the largest value of an unsigned 16-bit amplitude word.
        /// </summary>
        public const int DAC_AMPLITUDE_STEPS = 65535;
        public const double TIMEFACTOR = 8; //first element in memory is valid at address 8
        public const double AMP_MAX_VOLTAGE = 2.5; // maimum output voltage of the amplifier
        public const double GRAD_TIME_DISTANCE = 125; //125 clockcycles distance from gradient to dac
        public const double TR_MAX_36 = 270;
        public const double CLOCK_PERIOD_SYS_DEFAULT_ns = 8;
        public const double CLOCK_PERIOD_ADC_DEFAULT_ns = 8;
        public const double CLOCK_PERIOD_DAC_DEFAULT_ns = 8;
        /// <summary>
        /// 32 ns is four 8 ns system clock periods.
        /// </summary>
        public const double USB_CLOCKCYCLE = 32e-9;

        //Adresses


        // Acquisition
        public const uint ADRESS_CONTROL_ADC = 0x1000;              // Control register for ADC
        public const uint ADRESS_CONTROL_IOS = 0x2000;              // Control register for IOs
        public const uint ADRESS_POWER_SYNC_ENABLE = 0x2F0;           // Manual Power Controll
        public const uint ADRESS_POWER_SYNC_COUNTER = 0x2F1;          // Manual Power Controll
        public const uint ADRESS_NETWORKANALYZER = 0x2F2;
        public const uint ADRESS_CONTROL_DAC = 0x3000;              // Control register for PhaseDDS
        /// <summary>
        /// Each register of the second transmit channel is the matching first-channel register plus
        /// 0x2000 (0x3000 to 0x5000, 0x3400 to 0x5400, and so on).
        /// </summary>
        public const uint ADRESS_CONTROL_DAC2 = 0x5000;              // Control register for PhaseDDS
        public const uint ADRESS_CONTROL_DAC_FREQUENZ = 0x3400; // Reference Frequency DAC
        public const uint ADRESS_CONTROL_DAC_FREQUENZ2 = 0x5400; // Reference Frequency DAC
        public const uint ADRESS_CONTROL_DAC_PHASE = 0x3600;       // Reference PhaseShift DAC
        public const uint ADRESS_CONTROL_DAC_PHASE2 = 0x5600;       // Reference PhaseShift DAC
        public const uint ADRESS_CONTROL_DAC_AMPLITUDE = 0x3800;   // Reference amplitude stage 1 DAC
        public const uint ADRESS_CONTROL_DAC_AMPLITUDE2 = 0x5800;   // Reference amplitude stage 1 DAC
        public const uint ADRESS_CONTROL_GRAD_0 = 0x7000;           // Control register for X Gradient
        public const uint ADRESS_CONTROL_GRAD_1 = 0xa000;           // Control register for Y Gradient
        public const uint ADRESS_CONTROL_GRAD_2 = 0xd000;           // Control register for Z Gradient
        public const uint ADRESS_CONTROL_GRAD_3 = 0xe000;           // Control register DEPRECATED
        public const uint ADRESS_CLOCKDISTRIBUTOR = 0xF000;
        /// <summary>
        /// This base address equals its first register, ADRESS_FIFO_MODULE_DECIMATION_RATE.
        /// </summary>
        public const uint ADRESS_FIFO_MODULE = 0xFF00;                  // everything left zero 
        public const uint ADRESS_FIFO_MODULE_DECIMATION_RATE = 0xFF00;  // Decimation rate
        public const uint ADRESS_FIFO_MODULE_SELECT_RAW = 0xFF01;       // Nr of Symbols to Raw settling
        public const uint ADRESS_FIFO_MODULE_RESET_DATA_COUNTER = 0xFF02; // Number of cycles before data is written to fifo
        /// <summary>
        /// This base address equals its first register, ADRESS_SYSTEMTIME_MODULE_SYSTEMTIME.
        /// </summary>
        public const uint ADRESS_SYSTEMTIME_MODULE = 0xFF30; // everything left zero 
        public const uint ADRESS_SYSTEMTIME_MODULE_SYSTEMTIME = 0xFF30;
        public const uint ADRESS_SYSTEMTIME_MODULE_COMMAND_LOADTIME = 0xFF31;
        public const uint ADRESS_PULSE_OFFSET = 0xF106;
        /// <summary>
        /// The second-channel timing registers use 0xf2xx where the first channel uses 0xf1xx. This
        /// holds for the pulse offset, latency and blank-after registers.
        /// </summary>
        public const uint ADRESS_PULSE_OFFSET2 = 0xf206;
        public const uint ADRESS_LATENCY_DAC = 0xf110;
        public const uint ADRESS_LATENCY_DAC2 = 0xf210;
        public const uint ADRESS_BLANK_AFTER = 0xf109;
        public const uint ADRESS_BLANK_AFTER2 = 0xf209;
        public const uint ADRESS_SYSTEMTIME_MODULE_RESETTIME = 0xFF32;
        /// <summary>
        /// This base address equals its first register, ADRESS_GP_MODULE_PREAMPDATA.
        /// </summary>
        public const uint ADRESS_GP_MODULE = 0xFF40; // everything left zero 
        public const uint ADRESS_GP_MODULE_PREAMPDATA = 0xFF40;
        public const uint ADRESS_GP_MODULE_PREAMP_ENABLE = 0xFF41;
        public const uint ADRESS_GP_MODULE_PACKETEND = 0xFF42; // Control for continous acquisition
        public const uint ADRESS_GP_MODULE_DDS_RESET = 0xFF43;
        public const uint ADRESS_GP_MODULE_GRADAMP_AM = 0xFF44;
        public const uint ADRESS_GP_MODULE_GRADAMP_MUTE = 0xFF45;
        public const uint ADRESS_GP_MODULE_GRADAMP_SLEEP = 0xFF46;
        public const uint ADRESS_GP_MODULE_ADC_PGA_ENABLE = 0xFF47;
        public const uint ADRESS_GP_OUT1 = 0xFF48;
        public const uint ADRESS_START_PPG = 0xFF50;

    }
 


}
