using System;

namespace MRIUnit
{
	/// <summary>
	///  Holds and manages the parameters of a high frequency pulse to be played via high frequency transmitter.
	///  To use only one HFPulses for all calculations the loops int must be left at 1, else it can be changed to any size.
	/// </summary>
	public class HFPulses
	{
		/// <summary>
		/// Sentinel time in seconds, used to park unused pulses.
		/// </summary>
		private const double _TMAX				  	= 130.0;
		public int pulseCount;
		private int initLoops = 1;
	
		/// <summary>int[]: The number of pulse events for each loop of the pulse sequence structure.</summary>
		public int[] Elements;
	
		/// <summary>bool[]: Indicator whether the HFPulses at a certain loop position of the pulse sequence structure is to be appended at the end of the previous HFPulses.</summary>
		public bool[] autoEnd;
	
		public double[] PulseOffset;
		public double[] BlankAfter;
		public double[,] StartTime;			
		public double[,] StopTime;		
		public double[,] Frequency;		
		public double[,] Power;		
	
		/// <summary>double[,]: The rf phase for each HFPulses and loop position of the pulse sequence structure.</summary>
		public double[,] Phase;		
	
		public int[,] AddChannel;	
		public double[,] BlankACQAfter;
	
		/// <summary>bool[]: Indicator whether the high frequency switch mode is set at a certain loop position of the pulse sequence structure.</summary>
		public bool[] setSwitchMode;
	
		/// <summary>bool[]: Indicator whether the high frequency network mode is set at a certain loop position of the pulse sequence structure.</summary>
		public bool[] setNetworkMode;
	
		public bool[] setNetworkForward;
	
		public bool[] setPulseOffset;
	
		public bool[] setBlankAfter;		
	
		/// <summary>int: The RF channel of the HFPulses.</summary>
		public int Channel;
	
		/// <summary>
		/// The number of loop positions inside the pulse sequence structure, where the object can take place.
		/// </summary>
		public int Loops {
			get {return Elements.Length;}
		}
		
		/// <summary>
		/// Default size is one loop position with the maximum of 510 pulses.
		/// </summary>
		public HFPulses(){pulseCount = 510; Initialize(1, 510);}
		
		/// <param name="trs">The number of loop positions inside the pulse sequence structure, where the object can take place.</param>
		/// <param name="pulses">The number of pulse events that should be defined.</param>
		public HFPulses(int trs, int pulses){initLoops = trs; pulseCount = pulses; Initialize(trs, pulses);}
		private void Initialize(int trs, int pulses)
		{
			// The pulse count must be 1 to 510. The trs value is not validated here.
			if (pulses >= 511 | pulses <= 0) throw new ArgumentException("int pulses - must be >= 1 and <= " + 510.ToString());
		
			// The 2-D arrays are indexed as [loop, pulse]. The 1-D arrays hold one setting per
			// loop position.
			StartTime			  = new double[trs, pulses];
			StopTime			  = new double[trs, pulses];
			Frequency			  = new double[trs, pulses];
			Phase				    = new double[trs, pulses];
			Power				    = new double[trs, pulses];
			AddChannel		  = new int[trs, pulses];
			BlankACQAfter		= new double[trs, pulses];
			Elements			  = new int[trs];
			PulseOffset			= new double[trs];
			BlankAfter			= new double[trs];
			setSwitchMode		= new bool[trs];
			setNetworkMode	= new bool[trs];
			setNetworkForward	= new bool[trs];
			setPulseOffset		= new bool[trs];
			setBlankAfter		= new bool[trs];
			autoEnd				  = new bool[trs];			
			pulseCount          = pulses;
		
			for (int i = 0; i < trs; i++)
			{
				autoEnd[i]          = true;
				setSwitchMode[i]    = false;
				setNetworkMode[i]   = false;
				setNetworkForward[i]= false;
				setPulseOffset[i]   = false;
				// Blanking after the pulse is on by default with a value of 120E-6 (120
				// microseconds). The switch, network and pulse-offset settings start disabled.
				setBlankAfter[i]    = true;
				PulseOffset[i]      = 0;
				BlankAfter[i]       = 120E-6;
				Elements[i]         = 0;
			
				for (int j = 0; j < pulses; j++) 
				{						
					// An unused pulse spans 129.98 s to 129.99 s at 20 MHz with zero power. A
					// parked pulse therefore transmits nothing even if it is reached.
					StartTime[i,j]					= _TMAX - 0.02;
					StopTime[i,j]						= _TMAX - 0.01;		
					Frequency[i,j] 					= 20000000;
					Power[i,j]							= 0.0;
					Phase[i,j]							= 0.0;
					AddChannel[i,j]					= 0;
					BlankACQAfter[i,j]			= 0.0;
				}
			}
		}
	}
}
