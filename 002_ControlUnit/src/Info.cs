/*
 * Holds compile-time constant strings describing the build, such as its version and vendor text.
 */
using System;

namespace ControlUnit
{
	public static class Info
	{
		public const string Version = "20171017";

		public const string CustomerName = "na";

		public const string Company = "Sample Instruments Ltd";

		public const string Description = "125 MHz";
	}
}
