/*
 * Three-valued flag: OFF is 0, ON is 1, and OTHER is 2, outside plain on/off.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RensaRex
{
	public enum FlgType
	{
		OFF,
		ON,
		OTHER
	}
}
