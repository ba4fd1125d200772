/*
 * Declares event delegate types in two namespaces. Every one has the same (Object sender,
 * EventArgs e) signature, so they differ only by name and carry no typed payload.
 */
using System;

namespace Communication
{	
	#region DataReceived/Average
	public delegate void DataReceivedEventHandler(Object sender, EventArgs e);
	public delegate void DataReceivedAverageEventHandler(Object sender, EventArgs e);
	#endregion DataReceived

	#region USB Events
	public delegate void USBPacketEndEventHandler(Object sender, EventArgs e);
	#endregion USB Events

	#region EP6 Events
	public delegate void DataReceivedPacketEndEventHandler(Object sender, EventArgs e);
	#endregion EP6 Events
}

namespace LibUSB
{
	#region EP6
	/// <summary>
	/// These endpoint delegates are in LibUSB rather than Communication, so callers need that
	/// namespace to use them.
	/// </summary>
	public delegate void ReceivedEventHandler_EP6(Object sender, EventArgs e);
	#endregion EP6 Events

	#region EP8
	public delegate void ReceivedEventHandler_EP8(Object sender, EventArgs e);
	#endregion EP8 Events
}
