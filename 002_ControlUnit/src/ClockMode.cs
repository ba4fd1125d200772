/*
 * Lists selectable clock modes; Default is zero, so unset fields hold it.
 */
using System;

namespace ControlUnit
{
	[Flags]
	public enum ClockMode
	{
		Default = 0,
		S125_A125_D125 = 1,
		S166_A166_D166 = 2,
		S125_A125_D250 = 3
	}
}
