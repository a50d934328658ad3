/*
 * Permission levels where NONE is last at 2, so the default value is READ.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RensaRex
{
	public enum DordetiaPermissionType
	{
		READ,
		WRITE,
		NONE
	}
}
