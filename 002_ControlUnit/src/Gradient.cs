using System;

namespace ControlUnit
{
    public class Gradient
    {
        /// <summary>
        /// Upper time bound; unused gradient points are parked here.
        /// </summary>
        const double _TMAX = 270;

        /// <summary>
        /// end of last pulse has to be calculated automatically.
        /// </summary>
        public bool autoEnd;

        /// <summary>
        /// amplitude of gradient pulse in volts.
        /// </summary>
        public double[] Amplitudes;
        /// <summary>
        /// duration of gradient pulse. in microseconds.
        /// </summary>
        public double[] Times;

        /// <summary>
        /// conversion factor in tesla / (meter * volt).
        /// defines multiplication module for gradients.
        /// </summary>
        public double GradModule;

        /// <summary>
        /// In order to sa ve memory not the complete gradientpulse structure with all 1023 gradientpoints is transfered
        /// to underlying layers.
        /// Instead this variable defines together with <see cref="Gradpoints"/>, which part of all gradient points
        /// shall be transfered
        /// To be more precisely: This variable represents the first position of the gradientpoint structure
        /// that will be transferd.
        /// </summary>
        public int adressOffset;

        /// <summary>
        /// please use for read access only.
        /// </summary>
        public int Gradpoints;

        /// <summary>
        /// Constructor for a standard Grad structure of 16 gradient points. 
        /// </summary>
        public Gradient()
        {
            Initialize(16);
        }

        /// <summary>
        /// GradPul constructor. Transfer number of pulses to be stored.
        /// </summary>
        /// <param name="gradpoints">int gradpoints - must be >= 1</param>
        public Gradient(int gradpoints)
        {
            Initialize(gradpoints);
        }

        private void Initialize(int gradpoints)
        {
            // Accepted range is 1 to 1023; more throws here, zero or less throws below.
            if (gradpoints > 1023)
                throw new System.ArgumentException("gradpoints should not exceed " + Convert.ToString(1023) + ".");
            if (gradpoints <= 0)
                throw new System.ArgumentException("SystemConstants.MAX_PULSES");
            Amplitudes = new double[gradpoints];
            Times = new double[gradpoints];
            Gradpoints = gradpoints;

            
            for (int i = 0; i < gradpoints; i++)
            {
                // Unused points sit at _TMAX with zero amplitude so they do not change the output
                // before the end.
                Times[i] = _TMAX;
                Amplitudes[i] = 0;
            }
            // The first point always starts at time zero.
            Times[0] = 0;
        }

        /// <summary>
        /// repeats last gradient of not complete grad structure.
        /// prevents acquisition being set out to beginning
        /// </summary>
        public void setLast()
        {
            // Needs at least two points, because the last point copies the amplitude of the one
            // before it.
            if (Gradpoints >= 2)
            {
                // Holding the previous amplitude up to _TMAX keeps the gradient level instead of
                // dropping it for the remaining time.
                Times[Gradpoints - 1] = _TMAX;
                Amplitudes[Gradpoints - 1] = Amplitudes[Gradpoints - 2];
            }
            else
                throw new System.ArgumentException("Not enough Gradientpoints defined (>=2).");
        }


        /// <summary> 
        /// sets whole gradient structure with arrays of amplitudes and times.
        /// if arrays are shorter than comlete gradient structure, 
        /// remaining array variables are filled up with standard values.
        /// </summary>
        /// <param name="times">time arrays in milliseconds</param>
        /// <param name="amplitudes">amplitude arrays in volts</param>
        public void setAllGradients(ref double[] times, ref double[] amplitudes)
        {
            // Shorter arrays are allowed and padded below; longer ones throw. A null array throws
            // NullReferenceException.
            if ((times.Length > Gradpoints) || (amplitudes.Length > Gradpoints))
                throw new System.ArgumentException("Array(s) too long.");

            for (int i = 0; i < Gradpoints; i++)
            {
                // Padding after the given data uses the same defaults as Initialize: time _TMAX,
                // amplitude 0.
                if (i < times.Length)
                    Times[i] = times[i];
                else
                    Times[i] = _TMAX;
                if (i < amplitudes.Length)
                    Amplitudes[i] = amplitudes[i];
                else
                    Amplitudes[i] = 0;
            }
        }

        /// <summary>
        /// The compex pulse structure with 1023 pulses is splitted into smaller
        /// structures with smaller set of pulses in order to minimize latency introduced by communication
        /// interface.
        /// Only a certain part of the complete structure is transfered to downstream functions.
        /// </summary>
        /// <param name="grad_extracted">smaller gradient structure of pulses</param>
        /// <param name="index">index for extraction == start index of gradient points </param>
        /// <param name="length">length of sample being extracted</param>
        public void extractGradients(ref Gradient grad_extracted, int index, int length)
        {
            // As in HFAcquisition and HFPulses, the bound is inclusive, so a block may end at the
            // last point. On a bad range nothing happens and the target is left unchanged.
            if ((length >= 2) && (index + length <= Gradpoints))
            {
                // A target of the wrong size is replaced, and the caller sees the new object
                // through ref. A null target throws.
                if (grad_extracted.Gradpoints != length)
                    grad_extracted = new Gradient(length);

                // adressOffset records where this block sits in the full structure, e.g. index 32
                // with length 16 covers points 32 to 47.
                grad_extracted.adressOffset = index;
                // GradModule is copied because the new block would otherwise hold 0.
                grad_extracted.GradModule = this.GradModule;
                int j = 0;
                for (int i = index; i < index + length; i++)
                {
                    grad_extracted.Times[j] = this.Times[i];
                    grad_extracted.Amplitudes[j] = this.Amplitudes[i];
                    j++;
                }
            }
        }

    }
}
