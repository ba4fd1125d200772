using System;

namespace MRIUnit
{
	/// <summary>
	///  Holds and manages gradients to be played on the MRIUnit. 
	///  To use only one Gradient for all calculations the loops int must be left at 1, else it can be changed to any number of objects.
	/// </summary>   
	public class Gradient
	{
		/// <summary>
		/// Sentinel time in seconds, used to mark unused amplitude points.
		/// </summary>
		private const double _TMAX				  	= 130.0;
	
		/// <summary>bool[]: Indicator whether the Gradient at a certain loop position of the pulse sequence structure is to be appended at the end of the previous Gradient.</summary>
		public bool[] autoEnd;

		/// <summary>double[,]: The amplitudes for each output and loops position of the pulse sequence structure.</summary>
		public double[,] Amplitudes;		
	
		/// <summary>double[,]: The timings of the gradient amplitudes in seconds for each output and loops position of the pulse sequence structure.</summary>
		public double[,] Times;
	
		/// <summary>int[]: The number of amplitude events for each loop of the pulse sequence structure.</summary>
		public int[] Elements;
	
		/// <summary>A correction time applied to the Gradient to take grad module time into account.</summary>
		public double GradModule; 
	
		public int adressOffset;
		public int Gradpoints = 16;
		private int initLoops = 1;
	
		/// <summary>
		/// The number of loop positions inside the pulse sequence structure, where the object can take place.
		/// </summary>
		public int Loops {
			get {return Elements.Length;}
		}

		/// <summary>
		/// Default size is one loop position with 16 amplitude points.
		/// </summary>
		public Gradient(){initLoops = 1; Gradpoints = 16; Initialize(1, 16);}
	
		/// <param name="trs">The number of loop positions inside the pulse sequence structure, where the object can take place.</param>
		/// <param name="gradpoints">The number of amplitudes that should be defined.</param>
		public Gradient(int trs, int gradpoints){initLoops = trs; Gradpoints = gradpoints; Initialize(trs, gradpoints);}

		private void Initialize(int trs, int gradpoints)
		{
			// The allowed range for gradpoints is 1 to 1023. The check applies only to gradpoints,
			// not to trs.
			if (gradpoints > 1023) {
				throw new ArgumentException("gradpoints should not exceed " + System.Convert.ToString(1023) + ".");
			}

			if (gradpoints <= 0) {
				throw new ArgumentException("gradpoints <= 0");
			}
		
			Amplitudes = new double[trs, gradpoints];
			Times      = new double[trs, gradpoints];
			autoEnd = new bool[trs];
			Elements = new int[trs];
			// The module time correction starts at zero, so it has no effect until it is set.
			GradModule = 0.0;
		
			for (int i = 0; i < trs; i++)
			{
				autoEnd[i]  = true;
				Elements[i] = 0;
			
				for (int j = 0; j < gradpoints; j++)
				{
					// Unused points get the _TMAX time and zero amplitude, which keeps them after
					// any real point.
					Times[i, j]      = _TMAX;
					Amplitudes[i, j] = 0;
				}
			}

			// Only the first point of loop position 0 starts at t = 0. The other loop positions
			// keep _TMAX for their first point.
			Times[0, 0] = 0.0;
		}
	}
}
