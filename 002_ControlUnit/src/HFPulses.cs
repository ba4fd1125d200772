using System;

namespace ControlUnit
{
    public class HFPulses
    {
        /// <summary>
        /// Upper time bound in microseconds; the defaults sit just under it.
        /// </summary>
        const double _TMAX = 270;

        /// <summary>
        /// The highfrequency unit is capable of generating multiple frequencies.
        /// This number defines how many frequencies shall be generated.
        /// </summary>
        public int pulseCount;

        /// <summary>
        /// all switch on and off times for hf Pulses are calculated automatically
        /// adjusted to 20 (see <see cref="DeviceConstants.HF_Time_Unit_in_ns"/>nano second steps.
        /// Additional delay between gradients and HF Pulses see <see cref="setPulseOffset"/>
        /// </summary>
        public bool autoEnd;

        /// <summary>
        /// In order to save memory not the complete hfpulses structure with all 510 windows is transfered
        /// to underlying layers.
        /// Instead this variable stores the starting index of the pulses transfered
        /// </summary>
        public int adressOffset;

        /// <summary>
        /// timing offset between hardware events of HF system Hf and gradient events Grad.
        /// must be adjusted individually.
        /// </summary>
        public double PulseOffset;

        /// <summary>
        /// starttime of hf acquisition windows. given in microseconds.
        /// </summary>
        public double[] StartTime;
        /// <summary>
        /// end time of hf acquisition windows, given in microseconds.
        /// </summary>
        public double[] StopTime;
        /// <summary>
        /// frequency of hf pulses, given in Hz.
        /// </summary>
        public double[] Frequency;
        /// <summary>
        /// frequency phase, given in degree.
        /// either zero or 90 degree allowed.
        /// </summary>
        public double[] Phase;
        /// <summary>
        /// power of hf pulses, given in watts.
        /// </summary>
        public double[] Power;
        /// <summary>
        /// select a second channel of DDS.
        /// used to transmit and receive simultanesously also this second frequency can be used for
        /// power syncing issues
        /// </summary>
        public int[] AddChannel;
        /// <summary>
        /// stops acquisition data collection after pulse.
        /// can be used to decouple HF amplifiers on receive channels.
        /// only available on outgoing pulses not on windows
        /// </summary>
        public double[] BlankACQAfter;
        /// <summary>
        /// time in seconds to blank the acquisition after 
        /// the HF pulses end.
        /// Can be used to decouple HF amplifiers on receive 
        /// channels. Only valid for outgoing Pulses.
        /// </summary>
        public double BlankAfter = 120e-9;
        /// <summary>
        /// Set if blanking is performed
        /// </summary>
        public bool setBlankAfter = true;

        /// <summary>
        /// shifts highfrequency events in direction to <see cref="StopTime"/>, to account for slow output stages
        /// on gradients.
        /// </summary>
        public bool setPulseOffset;

        /// <summary>
        /// specifies HF channel, either one of the two transmitters or the common TRx
        /// default ist TRx
        /// </summary>
        public int Channel;

        /// <summary>
        /// when this value is set to true neglectable effects are emitted into environment
        /// and power supply. Cannot be set with transmitting elements.
        /// </summary>
        public bool setSwitchMode;

        /// <summary>
        /// in order to extract reflected power a 3db coupler is used as network.
        /// additionally the pulses can be sent to the forward port which allows setting positions and receive gain without enlarging / hurting the 
        /// probe
        /// </summary>
        public bool setNetworkForward;
        public bool setNetworkMode;

        /// <summary>
        /// Constructor for a standard Pulse structure of 510 pulses. 
        /// </summary>
        public HFPulses()
        {
            Initialize(510);
        }

        /// <summary>
        /// SoftPulses constructor. Transfer number of pulses to be stored.
        /// </summary>
        /// <param name="pulses">int hfpulses - must be >= 1</param>
        public HFPulses(int pulses)
        {
            Initialize(pulses);
        }

        private void Initialize(int pulses)
        {
            // Accepted range is 1 to 510 inclusive.
            if ((pulses >= 511) || (pulses <= 0))
                throw new System.ArgumentException("int pulses - must be >= 1 and <= " + 510.ToString());
            StartTime = new double[pulses];
            StopTime = new double[pulses];
            Frequency = new double[pulses];
            Phase = new double[pulses];
            Power = new double[pulses];
            AddChannel = new int[pulses];
            BlankACQAfter = new double[pulses];

            pulseCount = pulses;

            for (int i = 0; i < pulses; i++)
            {
                StartTime[i] = 269.98;
                StopTime[i] = 269.99;
                Frequency[i] = 20e6;
                // Unused pulses default to zero power, so they send no RF even though they keep a
                // 20 MHz frequency.
                Power[i] = 0;
                Phase[i] = 0;
                AddChannel[i] = 0;
                BlankACQAfter[i] = 0;
            }
        }

        /// <summary>
        /// repeats last pulse of not complete pulse structure.
        /// prevents gradients and unitialized pulses being set out to beginning
        /// </summary>
        public void setLast()
        {
            // At least two pulses are needed. With exactly one, the start and stop times have
            // already been changed when the exception is thrown.
            if ((pulseCount - 1) >= 0)
            {
                StartTime[pulseCount - 1] = 269.98;
                StopTime[pulseCount - 1] = 269.99;
                if (pulseCount > 1)
                {
                    // The last pulse copies the settings of the one before it, so the outputs do
                    // not change at the end. Power is then zeroed so nothing is transmitted.
                    Frequency[pulseCount - 1] = Frequency[pulseCount - 2];
                    Phase[pulseCount - 1] = Phase[pulseCount - 2];
                    AddChannel[pulseCount - 1] = AddChannel[pulseCount - 2];
                    BlankACQAfter[pulseCount - 1] = BlankACQAfter[pulseCount - 2];
                }
                else
                    throw new System.ArgumentException("Only one Pulse defined.");
                Power[pulseCount - 1] = 0;
            }
            else
                throw new System.ArgumentException("No pulses defined.");
        }

        /// <summary>
        /// set all generated frequencies to one frequency.
        /// </summary>
        /// <param name="frequency">frequency hz</param>
        public void setAllFrequencys(double frequency)
        {
            for (int i = 0; i < pulseCount; i++)
                Frequency[i] = frequency;
        }

        /// <summary>
        /// set all phases to one phase.
        /// </summary>
        /// <param name="phase">phase in degree</param>
        public void setAllPhases(double phase)
        {
            for (int i = 0; i < pulseCount; i++)
                Phase[i] = phase;
        }

        /// <summary>
        /// set all powers to one power.
        /// </summary>
        /// <param name="power">power in watt</param>
        public void setAllPowers(double power)
        {
            // This guard always holds, because Power is sized to pulseCount in Initialize.
            if (pulseCount <= Power.Length)
                for (int i = 0; i < pulseCount; i++)
                    Power[i] = power;
        }

        public double calcRealFrequency(double frequency)
        { 
	        uint ftw; 

		    // Unlike HFAcquisition.calcRealFrequency, this rounds to the nearest tuning word
		    // instead of truncating. For example, 20 MHz gives ftw 687194767 here as well, but
		    // 20.00000002 MHz rounds up to 687194768.
		    ftw = (uint)Math.Round(frequency * Math.Pow(2,32) / 125e6); 
		    return ((ftw * 125e6) / Math.Pow(2, 32));
        }


        /// <summary>
        /// The compex pulse structure with 510 pulses is splitted into smaller
        /// structures with smaller set of pulses in order to minimize latency introduced by communication
        /// interface.
        /// Only a certain part of the complete structure is transfered to downstream functions.
        /// </summary>
        /// <param name="pulses_extracted">smaller hfpulse structure</param>
        /// <param name="index">index for extraction</param>
        /// <param name="length">length of sample being extracted</param>
        public void extractPulses(ref HFPulses pulses_extracted, int index, int length)
        {
            // The bound is inclusive, and a block may hold one pulse. Invalid ranges leave the
            // target unchanged, with no exception.
            if ((length >= 1) && (index + length <= pulseCount))
            {
                // A target of the wrong size is replaced through ref. PulseOffset, BlankAfter and
                // the mode flags are not copied and keep their defaults.
                if (pulses_extracted.pulseCount != length)
                    pulses_extracted = new HFPulses(length);

                pulses_extracted.adressOffset = index;
                int j = 0;
                for (int i = index; i < index + length; i++)
                {
                    pulses_extracted.StartTime[j] = StartTime[i];
                    pulses_extracted.StopTime[j] = StopTime[i];
                    pulses_extracted.Frequency[j] = Frequency[i];
                    pulses_extracted.Power[j] = Power[i];
                    pulses_extracted.Phase[j] = Phase[i];
                    pulses_extracted.AddChannel[j] = AddChannel[i];
                    pulses_extracted.BlankACQAfter[j] = BlankACQAfter[i];
                    j++;
                }
            }
        }
    }
}
