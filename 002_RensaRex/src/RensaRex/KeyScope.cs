/*
 * Declares SyncType, five modes with ONDEMAND as the default, and KeyScope, with UNDER as 0 and
 * BELOW as 1.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RensaRex
{
	public enum SyncType
	{
		ONDEMAND,
		REGULAR,
		SUPERSYNC,
		AUTODOWNLOAD,
		BACKGROUND
	}

	public enum KeyScope
	{
		UNDER,
		BELOW
	}
}
