
/*
 * Defines plain containers for a scan sequence. Sequency groups four gradient channels, two HF
 * transmit channels, digital outputs, acquisition, a command table and two empty timing arrays,
 * then numbers the channels and gradient modules. SequencyCommands keeps a table of ulong commands
 * per loop plus a per-loop count of used slots. SystemConstants holds two TR limits.
 */
namespace MRIUnit
{
    public class Sequency
    {
        public int MaxLoops;

        // Gradient channels
        public Gradient myGradient0 = new Gradient(1, 1);
        public Gradient myGradient1 = new Gradient(1, 1);
        public Gradient myGradient2 = new Gradient(1, 1);
        public Gradient myGradient3 = new Gradient(1, 1);

        // HF transmit channels
        public HFPulses myHFPulsesCh0 = new HFPulses(1, 1);
        public HFPulses myHFPulsesCh1 = new HFPulses(1, 1);

        // Digital outputs
        public DigitalIO myDigitalIO = new DigitalIO(1, 1);

        // Acquisition
        public HFAcquisition myHFAcquisition = new HFAcquisition(1, 1);

        // Scheduling commands
        public SequencyCommands mySequencyCommands = new SequencyCommands(1, 1);

        // Timing profiles
        public double[] myRepetitionTimes = new double[0];
        public double[] myCommandLoadTimes = new double[0];

        public Sequency()
        {
            // Field initializers run before this body, so these assignments override whatever the
            // (1, 1) constructors left in Channel and GradModule.
            myHFPulsesCh0.Channel = 0;
            myHFPulsesCh1.Channel = 1;

            // Gradient modules are numbered 0.0 to 3.0 in field order, stored as doubles.
            myGradient0.GradModule = 0.0;
            myGradient1.GradModule = 1.0;
            myGradient2.GradModule = 2.0;
            myGradient3.GradModule = 3.0;
        }
    }

    public class SequencyCommands
    {
        private int initLoops;
        public int commandCount;

        // Commands[loop, command]
        public ulong[,] Commands = new ulong[0, 0];

        // Used commands count per loop
        public int[] Elements = new int[0];

        public SequencyCommands()
        {
            initLoops = 0;
            commandCount = 0;
            Initialize(trs: 0, commands: 0);
        }

        /// <param name="trs">Loops (TR count)</param>
        /// <param name="commands">Command slots per loop</param>
        public SequencyCommands(int trs, int commands)
        {
            initLoops = trs;
            commandCount = commands;
            Initialize(trs, commands);
        }

        /// <summary>Current initialized loop count (Elements.Length)</summary>
        public int Loops
        {
            // Derived from Elements rather than initLoops, so it follows any array later assigned
            // to the public Elements field.
            get { return Elements.Length; }
        }

        /// <summary>
        /// Both arrays are replaced, so earlier contents are lost. Example: (2, 3) gives a 2 by 3
        /// zeroed Commands table, Elements {0, 0} and Loops 2.
        /// </summary>
        private void Initialize(int trs, int commands)
        {
            Commands = new ulong[trs, commands];
            Elements = new int[trs];

            for (int i = 0; i < trs; i++)
            {
                Elements[i] = 0;
                for (int j = 0; j < commands; j++)
                    Commands[i, j] = 0UL;
            }
        }
    }

    public class SystemConstants
    {
        public const double TR_MAX_36 = 135.0;
        public const double TR_MAX_20 = 130.0;
    }
}
