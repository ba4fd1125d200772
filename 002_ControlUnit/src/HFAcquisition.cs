using System;
using System.Linq;

namespace ControlUnit
{
    public class HFAcquisition
    {
        /// <summary>
        /// Upper time bound in microseconds; the defaults below sit just under it.
        /// </summary>
        const double _TMAX = 270;

        /// <summary>
        /// The highfrequency unit is capable of generating multiple frequencies.
        /// This number defines how many frequencies shall be generated.
        /// </summary>
        public int windowCount;

        /// <summary>
        /// sets all endtimes of acq windows to standard value of 2^31-1*TGrad.
        /// </summary>
        public bool autoEnd;
        /// <summary>
        /// switch on or off pulse generation. in case we are only in need of raw datacollection this value will be set to false.
        /// </summary>
        public bool onlyRaw;
         /// <summary>
        /// The powersync frequency should match the set gradient frequency and bandwidth of the desired slice
        /// for optimal performance. Then the boundaries of the slice are the best defined.
        /// If this setting is turned on a good frequency will be chosen by the software.
        /// </summary>
        public bool setPowerSyncFrequency;

        /// <summary>
        /// starttime of acquisition windows. given in microseconds.
        /// </summary>
        public double[] StartTime;
        /// <summary>
        /// end time of acquisition windows, given in microseconds.
        /// In case <see cref="autoEnd"/> is set true this value is calculated automatically.
        /// For time shift of frequency changes the value of Stoptime - Starttime >= 5 µs.
        /// </summary>
        public double[] StopTime;
        /// <summary>
        /// used frequency, given in Hz. If wrong frequencies are chosen, board is not initialized correctly.
        /// To assure correct initialisation use <see cref="calcRealFrequency"/> function and hand over return 
        /// value.
        /// </summary>
        public double[] Frequency;

        /// <summary>
        /// The resonance frequency of the sample is shifted slightly due to additional
        /// subject or changes in the system etc.
        /// Now to guarantee, that a stable amplification is given in the receive channel
        /// during acquisition the given generated frequency offset needs to compensated by
        /// a second frequency. This second frequency is calculated as follows:
        /// Frequency2 = 2*(Frequency-fPowerSync) + Frequency
        /// The main signal generated with <see cref="Frequency"/> tries to stabilize amplification
        /// while the second frequency wants to restore the original alignment.
        /// Since this probably is to much information for one unit to handle we will move
        /// the second frequency according to the change of the slice position / thickness.
        /// Therefore a second powersync frequency needs to be defined <see cref="setPowerSyncFrequency"/>
        /// </summary>
        public double[] Frequency2;

        /// <summary>
        /// Frequency phase, given in degree. a shift in phase means a shift in time.
        /// </summary>
        public double[] Phase;

        /// <summary>
        /// The resonance frequency of the sample is shifted slightly due to additional
        /// subject or changes in the system etc.
        /// Now to guarantee, that a stable amplification is given in the receive channel
        /// during acquisition the given generated frequency offset needs to compensated by
        /// a second frequency. This second frequency is calculated as follows:
        /// Frequency2 = 2*(Frequency*Phase-fPowerSync) + Frequency*Phase
        /// The main signal generated with <see cref="Frequency"/> tries to stabilize amplification
        /// while the second frequency wants to restore the original alignment.
        /// Since this probably is to much information for one unit to handle we will move
        /// the second frequency according to the change of the slice position / thickness.
        /// Therefore a second powersync frequency needs to be defined <see cref="setPowerSyncFrequency"/>
        /// The second phase is calculated accordingly Phase2 = 2*Phase + Phase.
        /// </summary>
        public double[] Phase2;

        /// <summary>
        /// every time an acquisition window is started data is collected to the local memory of the
        /// hf unit. To be used with nmr pulse sequence at acquisition rates of MHz serial output interface
        /// is to be slow to extract all data. Therefore a decimation rate is defined that will reduce data rate to a desired minumum.
        /// acqusiition rate in Hz is given by: fSample = 1.25e+08 / DecimationRate.
        /// </summary>
        public double[] DecimationRate;
        /// <summary>
        /// decimation filter mode to be used in first stage of decimation.
        /// </summary>
        public int[] DataMode;

        /// <summary>
        /// The data collection stores data in blocks of messages. In order to have a defined
        /// startpoint of a block the first sample needs to be set artificially to zero on the collection 
        /// level.
        /// </summary>
        public bool[] SetDecimation;

        /// <summary>
        /// In order to save memory not the complete acqu structure with all windows is transfered
        /// to underlying layers.
        /// Instead this variable stores the starting index of the windows transfered
        /// </summary>
        public int adressOffset;

        /// <summary>
        /// prevents spectrometer from being damaged and measures reflected power
        /// </summary>
        public bool setPreamplifier = true;
        public double Preamplifier = 1.5; //attenuation in dezibel
        public bool setAutoPowerSyncFrequency = true;
        public double fPowerSync = 250000;

        /// <summary>
        /// expert setting: select different channel of DDS.
        /// used to investigate different channels and frequency shifts between
        /// them. (not relevant for normal operations)
        /// </summary>
        public int Channel;
        
        /// <summary>
        /// Constructor for a standard Acqu structure of 510 windows. 
        /// </summary>
        public HFAcquisition()
        {
            Initialize(510);
        }

        /// <summary>
        /// Acqu constructor. Transfer number of windows to be stored.
        /// </summary>
        /// <param name="windows">int acquisitionwindows - must be >= 1</param>
        public HFAcquisition(int windows)
        {
            Initialize(windows);
        }

        private void Initialize(int windows)
        {
            // Accepted range is 1 to 510 inclusive.
            if ((windows >= 511) || (windows <= 0))
                throw new System.ArgumentException("int windows - must be >= 1 and <= " + 510.ToString());
            StartTime = new double[windows];
            StopTime = new double[windows];
            Frequency = new double[windows];
            Frequency2 = new double[windows];
            Phase = new double[windows];
            Phase2 = new double[windows];
            DecimationRate = new double[windows];
            SetDecimation = new bool[windows];
            DataMode = new int[windows];
            // Re-sets the field initializer value so it is the same whichever constructor is used.
            this.Preamplifier = 1.5;

            windowCount = windows;

            for (int i = 0; i < windows; i++)
            {
                // Unused windows sit at 269.98 to 269.99 µs, a window of 0.01 µs at the end of the
                // program.
                StartTime[i] = 269.98;
                StopTime[i] = 269.99;
                Frequency[i] = 20e6;
                Frequency2[i] = 20e6;
                Phase[i] = 0;
                Phase2[i] = 0;
                // Default decimation 1250 gives 125e6 / 1250 = 100 kHz sample rate.
                DecimationRate[i] = 1250;
                SetDecimation[i] = false;
                DataMode[i] = 0;
            }
            // Only the first window starts a new data block; all the others keep the default
            // false.
            SetDecimation[0] = true;
        }


        /// <summary>
        /// repeats last acquisition window of not complete acqu structure.
        /// prevents acquisition being set out to beginning
        /// </summary>
        public void setLast()
        {
            // This only fails when windowCount is 0, which Initialize already rejects.
            if ((windowCount - 1) >= 0)
            {
                // The last window is reset to fixed defaults, 269.8 to 269.9 µs. Unlike
                // Initialize, this is 0.1 µs wide and ends earlier than the defaults there.
                StartTime[windowCount - 1] = 269.8;
                StopTime[windowCount - 1] = 269.9;
                Frequency[windowCount - 1] = 20e6;
                Frequency2[windowCount - 1] = 20e6;
                Phase[windowCount - 1] = 0;
                Phase2[windowCount - 1] = 0;
                DecimationRate[windowCount - 1] = 1250;
                DataMode[windowCount - 1] = 0;
                SetDecimation[windowCount - 1] = false;
            }
            else
                throw new System.ArgumentException("No windows defined.");
        }

        /// <summary>
        /// set all generated frequencies to one frequency.
        /// </summary>
        /// <param name="frequency">frequency hz</param>
        public void setAllFrequencys(double frequency)
        {
            for (int i = 0; i < windowCount; i++)
                Frequency[i] = frequency;
        }

        /// <summary>
        /// caculates the synthetically generated frequency that is closest to the requested frequency
        /// </summary>
        public double calcRealFrequency(double frequency)
        { 
	        uint ftw; 
  

		    // The frequency tuning word is 32 bits at a 125 MHz clock. The cast truncates, so the
		    // result is rounded down. For example, 20 MHz gives ftw 687194767 and returns about
		    // 19.99999998 MHz. Frequencies of 125 MHz or more overflow the uint.
		    ftw = (uint)(frequency * System.Math.Pow(2,32) / 125e6); 
	    	return ((ftw * 125e6)/System.Math.Pow(2,32));
        }

        /// <summary>
        /// set all phases to one phase.
        /// </summary>
        /// <param name="phase">phase in degree</param>
        public void setAllPhases(double phase)
        {
            for (int i = 0; i < windowCount; i++)
                Phase[i] = phase;
        }

        /// <summary>
        /// set all decimation rates to one decimation rate.
        /// </summary>
        /// <param name="decimation">decimation rate</param>
        public void setAllDecimations(double decimation)
        {
            for (int i = 0; i < windowCount; i++)
                DecimationRate[i] = decimation;
        }

        /// <summary>
        /// set all datamodes to one datamode.
        /// </summary>
        /// <param name="datamode">data mode</param>
        public void setAllDataModes(int datamode)
        {
            for (int i = 0; i < windowCount; i++)
                DataMode[i] = datamode;
        }

        /// <summary>
        /// The compex acquisition structure with 510 pulses is splitted into smaller
        /// structures with smaller set of pulses in order to minimize latency introduced by communication
        /// interface.
        /// Only a certain part of the complete structure is transfered to downstream functions.
        /// </summary>
        /// <param name="windows_extracted">smaller acqu structure</param>
        /// <param name="index">index for extraction</param>
        /// <param name="length">length of sample </param>
        public void extractAcquisitions(ref HFAcquisition windows_extracted, int index, int length)
        {
            // The bound is inclusive, so a block may end at the last window, and a block may hold
            // one window. Invalid ranges are ignored and the target is left as it was.
            if ((length >= 1) && (index + length <= windowCount))
            {
                // A target of the wrong size is replaced with a fresh one through ref. Only the
                // per-window arrays and adressOffset are copied; Preamplifier, fPowerSync and the
                // flags keep their defaults.
                if (windows_extracted.windowCount != length)
                    windows_extracted = new HFAcquisition(length);

                windows_extracted.adressOffset = index;
                int j = 0;
                for (int i = index; i < index + length; i++)
                {
                    windows_extracted.StartTime[j] = StartTime[i];
                    windows_extracted.StopTime[j] = StopTime[i];
                    windows_extracted.Frequency[j] = Frequency[i];
                    windows_extracted.Frequency2[j] = Frequency2[i];
                    windows_extracted.Phase[j] = Phase[i];
                    windows_extracted.Phase2[j] = Phase2[i];
                    windows_extracted.DecimationRate[j] = DecimationRate[i];
                    windows_extracted.SetDecimation[j] = SetDecimation[i];
                    windows_extracted.DataMode[j] = DataMode[i];

                    j++;
                }
            }
        }

        /// <summary>
        /// The decimation rate is rounded to the nearest integer. For example, 1 MHz gives 125 and
        /// 300 kHz gives 417. A sample rate of zero makes the division infinite, and the cast gives
        /// an undefined int.
        /// </summary>
        public static int getCorrectDecimationRate(double fSample)
        {
            int decRate;
            const double fClk = 125e6;
            decRate = (int)Math.Round(fClk / fSample);
            return decRate;
        }

        /// <summary>
        /// Returns the sample rate that can actually be reached. For example, 300 kHz rounds to
        /// decimation 417 and gives about 299.76 kHz.
        /// </summary>
        public static double getCorrectSampleFrequency(double fSample)
        {
            int decRate;
            const double fClk = 125e6;
            decRate = (int)Math.Round(fClk / fSample);
            return (fClk / decRate);
        }

        /// <summary>
        /// A decimation rate of zero returns positive infinity rather than throwing.
        /// </summary>
        public static double calcSampleFrequency(int decimationrate)
        {
            const double fClk = 125e6;
            return (fClk / decimationrate);
        }
    }
}
