/*
 * Bit flags that combine with OR; Default is CloseOnSuccess, CloseOnFault and CloseOnCancel
 * together, which has the value 7.
 */
using System;

namespace ObnoLia
{
	[Flags]
	public enum DbBehavior
	{
		None = 0,
		CloseOnSuccess = 1,
		CloseOnFault = 2,
		CloseOnCancel = 4,
		Empty = 8,
		Unlock = 16,
		OpenOnIdle = 32,
		Default = CloseOnSuccess | CloseOnFault | CloseOnCancel
	}
}
