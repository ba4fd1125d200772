/*
 * Produces a DEVStatus value in a known starting state for use before any real status is read:
 * counters, clock, fan and monitor readings are zero, the two text fields hold "NONE", the version
 * is "0", and the flags describe a muted, asleep, switched-off amplifier with no PPG activity.
 */
namespace Communication
{
    public static class DEVTools
    {
        public static DEVStatus getInitializedDEVStatus()
        {
            // Declared without new, so C# requires every field to be assigned before the return; a
            // field added to DEVStatus will not compile until it also gets a starting value here.
            DEVStatus _DEVStatus;
            _DEVStatus.TR_MAX =0;
            _DEVStatus.TR_CURRENT =0;
            _DEVStatus.TIME_TRIGGER=0;
            _DEVStatus.LOOP_COUNT =0;
            _DEVStatus.ACQ_COUNT =0;
             _DEVStatus.OVERFLOW=0;
            _DEVStatus.LOCKCOUNT=0;
            _DEVStatus.RUNTIME_CURRENT=0;
            _DEVStatus.RUNTIME_FPGA=0;
            _DEVStatus.COUNT_GRADIENT1_FAULTS=0;
            _DEVStatus.COUNT_GRADIENT2_FAULTS =0;
            _DEVStatus.COUNT_SOFTMUTE =0;
            _DEVStatus.DIGITAL_INPUTS = 0;
            _DEVStatus.COMMAND_COUNT =0;
            // The text fields start as "NONE" rather than null, so reading or printing them before
            // the first real update gives a readable value.
            _DEVStatus.LAST_ADRESS = "NONE";
            _DEVStatus.LAST_DATA_15 = "NONE";
            _DEVStatus.SYSMON_TEMPERATURE =0;
            _DEVStatus.SYSMON_VCCINT= 0;
            _DEVStatus.SYSMON_VCCAUX=0;
            _DEVStatus.SYSMON_VPVN  =0;
            _DEVStatus.SYSMON_VAUXP0    =0;
            _DEVStatus.SYSMON_VAUXP1    =0;
            _DEVStatus.SYSMON_VAUXP2    =0;
            _DEVStatus.SYSMON_VAUXP3    =0;
            _DEVStatus.SYSMON_VAUXP4    =0;
            _DEVStatus.SYSMON_VAUXP5    =0;
            _DEVStatus.SYSMON_VAUXP6    =0;
            _DEVStatus.SYSMON_VAUXP7    =0;
            _DEVStatus.SYSMON_VAUXP8    =0;
            _DEVStatus.SYSMON_TEMPERATURE_MAX=0;
            _DEVStatus.SYSMON_VCCINT_MAX =0;
            _DEVStatus.SYSMON_VCCAUX_MAX =0;
            _DEVStatus.SYSMON_TEMPERATURE_MIN=0;
            _DEVStatus.SYSMON_VCCINT_MIN=0;
            _DEVStatus.SYSMON_VCCAUX_MIN=0; 
            _DEVStatus.COMPLETE_TR = 0;     
            _DEVStatus.CLOCK_SYS = 0;       
            _DEVStatus.CLOCK_DIVISOR_SYS    =0;
            _DEVStatus.CLOCK_ADC = 0;       
            _DEVStatus.CLOCK_DIVISOR_ADC    =0;
            _DEVStatus.CLOCK_DAC = 0;       
            _DEVStatus.CLOCK_DIVISOR_DAC=0; 
            _DEVStatus.FAN_RPMS = 0;        
            // Starting flags: muted, soft-mute enabled and active, amplifier asleep and off, PPG
            // inactive, DCM marked locked.
            _DEVStatus.isMuted = true;
            _DEVStatus.VERSION = "0";
            _DEVStatus.ERRORS = 0;
            _DEVStatus.isGradAmpMuted = true; 
            _DEVStatus.isGradAmpSleep = true;
            _DEVStatus.isGradAmpOn = false;   
            _DEVStatus.isGradAmpSoftmuteEnabled = true;
            _DEVStatus.isGradAmpSoftMuted = true;
            _DEVStatus.isPPGActive = false;
            _DEVStatus.isGradDCMLocked = true;
            return _DEVStatus;
        }
    }
}
