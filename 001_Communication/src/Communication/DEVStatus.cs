/*
 * Plain value-type record of device status readings, grouped by comment into transmitter, system
 * monitor, clocking and miscellaneous fields. It has no logic of its own. Because it is a struct,
 * assigning or passing it copies every field, so a copy never changes along with the original. In
 * a default instance the numbers are 0, the flags are false and the strings are null.
 */
using System;

namespace Communication
{
    public struct DEVStatus
    {
        //Transmitter
        public double TR_MAX;
        public double TR_CURRENT;
        public double TIME_TRIGGER;
        public int LOOP_COUNT;
        public int ACQ_COUNT;
        public int OVERFLOW;
        public int LOCKCOUNT;
        public double RUNTIME_CURRENT;
        public double RUNTIME_FPGA;
        public double COUNT_GRADIENT1_FAULTS;
        public double COUNT_GRADIENT2_FAULTS;
        public double COUNT_SOFTMUTE;
        public int DIGITAL_INPUTS;

        //SYSMON
        public double SYSMON_TEMPERATURE;
        public double SYSMON_VCCINT;
        public double SYSMON_VCCAUX;
        public double SYSMON_VPVN;
        public double SYSMON_VAUXP0;
        public double SYSMON_VAUXP1;
        public double SYSMON_VAUXP2;
        public double SYSMON_VAUXP3;
        public double SYSMON_VAUXP4;
        public double SYSMON_VAUXP5;
        public double SYSMON_VAUXP6;
        public double SYSMON_VAUXP7;
        public double SYSMON_VAUXP8;
        /// <summary>
        /// The _MAX and _MIN fields sit beside the current readings, but nothing in the struct
        /// fills them in or keeps them ordered; that is left to whoever writes the struct.
        /// </summary>
        public double SYSMON_TEMPERATURE_MAX;
        public double SYSMON_VCCINT_MAX;
        public double SYSMON_VCCAUX_MAX;
        public double SYSMON_TEMPERATURE_MIN;
        public double SYSMON_VCCINT_MIN;
        public double SYSMON_VCCAUX_MIN;


        //Clocking
        public double COMPLETE_TR;
        public double CLOCK_ADC;
        public double CLOCK_DAC;
        public double CLOCK_SYS;
        /// <summary>
        /// The divisors are integers, while the clock values above are doubles.
        /// </summary>
        public int CLOCK_DIVISOR_SYS;
        public int CLOCK_DIVISOR_ADC;
        public int CLOCK_DIVISOR_DAC;
        public double FAN_RPMS;

        //MISC
        public int COMMAND_COUNT;
        /// <summary>
        /// These strings stay null until assigned, so reading them needs a null check.
        /// </summary>
        public String LAST_ADRESS;
        public String LAST_DATA_15;

        public bool isMuted;
        public String VERSION;
        public int ERRORS;


        public bool isGradAmpMuted;
        public bool isGradAmpSleep;
        public bool isGradAmpOn;
        public bool isGradAmpSoftmuteEnabled;
        public bool isGradAmpSoftMuted;
        public bool isPPGActive;

        public bool isGradDCMLocked;
    }
}
