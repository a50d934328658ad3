/*
 * Two-state switch: OFF is 0 and so is the default.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RensaRex
{
	public enum AutoCloseUlStatusModeType
	{
		OFF,
		ON
	}
}
