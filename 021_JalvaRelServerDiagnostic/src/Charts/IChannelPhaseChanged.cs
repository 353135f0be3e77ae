/*
 * Lets a chart announce channel phase changes through a plain EventHandler event.
 */
using System;

namespace JalvaRel.Server.Diagnostic.Charts
{
	internal interface IChannelPhaseChanged
	{
		event EventHandler ChannelPhaseChanged;
	}
}
