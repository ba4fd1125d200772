using System;

namespace ControlUnit
{
    public class DigitalIO
    {
        /// <summary>
        /// Upper time bound in microseconds; defaults are placed just below it so unused events
        /// fall at the end of the program.
        /// </summary>
        const double _TMAX = 270;

        /// <summary>
        /// Number of digital Switchs used
        /// </summary>
        public int ioCount;

        /// <summary>
        /// end of last pulse has to be calculated automatically.
        /// </summary>
        public bool autoEnd;

        /// <summary>
        /// In order to save memory not the complete digitalIO structure with all ios is transfered
        /// to underlying layers.
        /// Instead this variable stores the starting index of the IOs transfered
        /// </summary>
        public int adressOffset;


        /// <summary>
        /// max time at which the io may be switched to reflect given data set
        /// can be used with knowledge of expected length of pulse program
        /// </summary>
        public double[] EventTime;
        /// <summary>
        /// amplitude to be switched to setable. one bit for each io
        /// </summary>
        public int[] IOValues;


        /// <summary>
        /// Constructor for a standard IO structure of 510 ios. 
        /// </summary>
        public DigitalIO()
        {
            Initialize(510);
        }

        /// <summary>
        /// DigitalIO constructor. Transfer number of Ios to be stored.
        /// </summary>
        /// <param name="ios">int digital ios - must be >= 1</param>
        public DigitalIO(int ios)
        {
            Initialize(ios);
        }

        private void Initialize(int ios)
        {
            // Accepted range is 1 to 510 inclusive; 511 or more and zero or negative throw.
            if ((ios >= 511) || (ios <= 0))
                throw new System.ArgumentException("int ios - must be >= 1 and <= " + 510.ToString());
            EventTime = new double[ios];

            IOValues = new int[ios];
            ioCount = ios;

            for (int i = 0; i < ios; i++)
            {
                // Unused events default to 269.98, just under _TMAX, so they are switched after
                // all real events.
                EventTime[i] = 269.98;
                IOValues[i] = 0;
            }
        }

    }
}
