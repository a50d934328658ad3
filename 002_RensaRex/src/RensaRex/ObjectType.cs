/*
 * FILE is 0 and FOLDER is 1; BOTH is its own value, 2, not a combination of the two.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RensaRex
{
	public enum ObjectType
	{
		FILE,
		FOLDER,
		BOTH
	}
}
