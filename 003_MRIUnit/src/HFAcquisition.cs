using System;

namespace MRIUnit
{
	/// <summary>
	///  Holds and manages a dataset to be acquired with the high frequency receiver of the MRIUnit.
	///  The datasets are represented by the StartTime, StopTime and Frequency arrays.
	///  To use only one HFAcquisition for all calculations the loops int must be left at 1, else it can be changed to any size.
	/// </summary>   	
	public class HFAcquisition
	{
		private const double _TMAX              = 130.0;
		/// <summary>
		/// Unlike the other holders, Loops here is a plain field and not derived from Elements. It
		/// is only correct if it is not reassigned after construction.
		/// </summary>
		public int Loops;		
		public int windowCount;		
		/// <summary>int[]: The number of acquisition events for each loop of the pulse sequence structure.</summary>
		public int[] Elements;
	
		/// <summary>bool[]: Indicator whether the HFAcquisition at a certain loop position of the pulse sequence structure is to be appended at the end of the previous HFAcquisition.</summary>
		public bool[] autoEnd;
	
		/// <summary>bool[]: Indicator whether the HFAcquisition at a certain loop position of the pulse sequence structure should transfer only raw ADC data.</summary>
		public bool[] onlyRaw;
	
		/// <summary>bool[]: Indicator whether the high frequency preamplifier should be set for the HFAcquisition at a certain loop position of the pulse sequence structure.</summary>
		public bool[] setPreamplifier;
	
		/// <summary>bool[]: Indicator whether the power synchronous operation frequency should be determined automatically for the HFAcquisition at a certain loop position of the pulse sequence structure.</summary>
		public bool[] setAutoPowerSyncFrequency;
	
		/// <summary>bool[]: Indicator whether the power synchronous operation frequency is present at this loop position of the pulse sequence structure.</summary>
		public bool[] setPowerSyncFrequency;
	
		/// <summary>double[]: The preamplifier gain in dB.</summary>
		public double[] Preamplifier;
	
		/// <summary>double[]: The power synchronous operation frequency for each loop position of the pulse sequence structure.</summary>
		public double[] fPowerSync;
	
		/// <summary>double[,]: The acquisition start timing in seconds for each HFAcquisition and loop position of the pulse sequence structure.</summary>
		public double[,] StartTime;
	
		/// <summary>double[,]: The acquisition stop timing in seconds for each HFAcquisition and loop position of the pulse sequence structure.</summary>
		public double[,] StopTime;
	
		/// <summary>double[,]: The operation frequency in Hertz for each HFAcquisition and loop position of the pulse sequence structure.</summary>
		public double[,] Frequency;
	
		/// <summary>double[,]: The second operation frequency in Hertz for each HFAcquisition and loop position of the pulse sequence structure.</summary>
		public double[,] Frequency2;
	
		/// <summary>double[,]: The phase for each HFAcquisition and loop position of the pulse sequence structure.</summary>
		public double[,] Phase;
	
		/// <summary>double[,]: The second phase for each HFAcquisition and loop position of the pulse sequence structure.</summary>
		public double[,] Phase2;
	
		/// <summary>int[,]: The decimation rate for each HFAcquisition and loop position of the pulse sequence structure.</summary>
		public int[,] DecimationRate;
	
		/// <summary>int[,]: The data mode for each HFAcquisition and loop position of the pulse sequence structure.</summary>
		public int[,] DataMode;
	
		/// <summary>bool[,]: Indicator whether the HFAcquisition at a certain loop position of the pulse sequence structure should be decimated.</summary>
		public bool[,] SetDecimation;
	
		/// <summary>int: The RF channel of the HFAcquisition.</summary>
		public int Channel;
	
		public int adressOffset;
		/// <summary>
		/// Default size is one loop position with the maximum of 510 acquisition windows.
		/// </summary>
		public HFAcquisition(){Loops = 1; windowCount = 510; Initialize(1, 510);}
		public HFAcquisition(int trs, int windows){Loops = trs;
			windowCount = windows; Initialize(trs, windows);}

		private void Initialize(int trs, int windows)
		{
			// The window count must be 1 to 510, for example 0 or 511 throws. The
			// non-short-circuit | still evaluates both comparisons, and the result is the same.
			if (windows >= 511 | windows <= 0) throw new ArgumentException("int windows - must be >= 1 and <= "+ 510.ToString());
		
			StartTime			  = new double[trs, windows];
			StopTime			  = new double[trs, windows];
			Frequency			  = new double[trs, windows];
			Frequency2			  = new double[trs, windows];
			Phase					  = new double[trs, windows];
			Phase2				  = new double[trs, windows];
			DecimationRate  = new int[trs, windows];
			DataMode			  = new int[trs, windows];
			SetDecimation	  = new bool[trs, windows];
			// The per-loop arrays hold one value per loop position. The 2-D arrays are indexed as
			// [loop, window].
			Preamplifier    = new double[trs];
			fPowerSync      = new double[trs];
			setPreamplifier = new bool[trs];
			setAutoPowerSyncFrequency	= new bool[trs];
			setPowerSyncFrequency	= new bool[trs];
			onlyRaw         = new bool[trs];
			autoEnd					= new bool[trs];
			Elements				= new int[trs];
		
			for (int i = 0; i < trs; i++)
			{
				// By default every loop position sets the preamplifier and picks the power-sync
				// frequency automatically. The explicit power-sync frequency is off, and full data
				// rather than raw ADC data is transferred.
				setPreamplifier[i] = true;
				setAutoPowerSyncFrequency[i] = true;
				setPowerSyncFrequency[i] = false;
				onlyRaw[i]		 = false;
				autoEnd[i]			 = true;
				Elements[i]		 = 0;
			
				for (int j = 0; j < windows; j++) 
				{						
					// An unused window spans 129.98 s to 129.99 s, 10 ms long and just below
					// _TMAX. Its stop time stays after its start time.
					StartTime[i,j]				 = _TMAX - 0.02;
					StopTime[i,j]				 = _TMAX - 0.01;		
					// Both operation frequencies default to 20 MHz with zero phase.
					Frequency[i,j] 		 = 20000000;
					Frequency2[i,j] 	 = 20000000;
					// The default decimation rate is 1250, but it only applies where SetDecimation
					// is true.
					DecimationRate[i,j]	 = 1250;
					DataMode[i,j]		 = 0;
					SetDecimation[i,j]   = false;
					Phase[i,j]			 = 0;
					Phase2[i,j]			 = 0;
				}
			
				// This line is inside the loop, so it sets [0,0] again on every pass. Only window
				// 0 of loop position 0 enables decimation, and every other window keeps the
				// previous setting.
				SetDecimation[0, 0] = true;
			}
		}
	}
}
