/*
 * Declares AutoDisplayUlStatusModeType (OFF/ON) and WebExceptionType, a five-member enum whose
 * default, 0, is IsNotError.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RensaRex
{
	public enum AutoDisplayUlStatusModeType
	{
		OFF,
		ON
	}

	public enum WebExceptionType
	{
		IsNotError,
		NoRetryError,
		NetworkError,
		RetryError,
		Other
	}
}
