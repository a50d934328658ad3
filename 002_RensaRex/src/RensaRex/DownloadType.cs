/*
 * AUTO is 1 and DIRECT is 2, so a zero value names neither member.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RensaRex
{
	public enum DownloadType
	{
		AUTO = 1,
		DIRECT
	}
}
