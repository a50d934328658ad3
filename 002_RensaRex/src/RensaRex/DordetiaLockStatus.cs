/*
 * Lock states with explicit values; Unlocked is 0, making it the default.
 */
using System.Diagnostics.CodeAnalysis;

namespace RensaRex
{
	public enum DordetiaLockStatus
	{
		Locked = 1,
		Unlocked = 0,
		UnlockProcessing = 2
	}
}
