using System;

namespace MRIUnit
{
	/// <summary>
	///  Holds and manages digital output options for the MRIUnit. 
	///  To use only one DigitalIO for all calculations the loops int must be left at 1, else it can be changed to any number of objects.
	/// </summary>    
	public class DigitalIO
	{
		/// <summary>
		/// Sentinel time in seconds. Unused events are parked just below it so they never fall
		/// inside a real sequence.
		/// </summary>
		private const double _TMAX				  		= 130.0;
		public int ioCount;
		private int initLoops = 1;
	
		/// <summary>int[]: The number of digital events for each loop of the pulse sequence structure.</summary>
		public int[] Elements;		
	
		/// <summary>bool[]: Indicator whether the DigitalIO at a certain loop position of the pulse sequence structure is to be appended at the end of the previous DigitalIO.</summary>
		public bool[] autoEnd;
	
		/// <summary>double[,]: The timings of the digital events in seconds for each channel and loops position of the pulse sequence structure.</summary>
		public double[,] EventTime;
	
		/// <summary>int[,]: The values of the digital events in bits for each channel and loops position of the pulse sequence structure.</summary>
		public int[,] IOValues;

		/// <summary>
		/// The default constructor uses the maximum of 510 events for one loop position.
		/// </summary>
		public DigitalIO(){ioCount = 510; Initialize(1, 510);}

		/// <param name="trs">The number of loop positions inside the pulse sequence structure, where the object can take place.</param>
		/// <param name="ios">The number of digital events that should be defined.</param>
		public DigitalIO(int trs, int ios){ initLoops = trs; ioCount = ios; Initialize(trs, ios);}
		/// <summary>
		/// The number of loop positions inside the pulse sequence structure, where the object can take place.
		/// </summary>
		public int Loops {
			// The loop count comes from the array length, so it always matches the allocated
			// arrays.
			get {return Elements.Length;}
		}
		private void Initialize(int trs, int ios)
		{
			// Only 1 to 510 events are accepted, for example 510 passes and 511 throws. The loop
			// count trs is not checked, and a negative value makes the array allocation throw.
			if (ios >= 511 | ios <= 0) throw new ArgumentException("int ios - must be >= 1 and <= " + 510.ToString());
		
			EventTime	= new double[trs, ios];
			IOValues	= new int[trs, ios];
			Elements	= new int[trs];
			autoEnd	= new bool[trs];
			ioCount 		= ios;
		
			for (int i = 0; i < trs; i++)
			{
				// Every loop position starts out appended to the end of the previous one, with no
				// events in use.
				autoEnd[i]  = true;			
				Elements[i] = 0;
			
				for (int j = 0; j < ios; j++)
				{
					// Unused events sit at 129.98 s, which is _TMAX - 0.02, with output value 0.
					EventTime[i, j] = _TMAX - 0.02;
					IOValues[i, j]  = 0;
				}
			}
		}
	}
}
