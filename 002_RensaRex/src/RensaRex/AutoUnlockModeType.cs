/*
 * Declares DordetiaInfomationType and AutoUnlockModeType; BOTH is its own member, valued 3.
 */
using System.Diagnostics.CodeAnalysis;

namespace RensaRex
{
	public enum DordetiaInfomationType
	{
		Update,
		Infomation
	}

	public enum AutoUnlockModeType
	{
		NONE,
		LIST_FORM_CLOSED,
		SHUTDOWN,
		BOTH
	}
}
