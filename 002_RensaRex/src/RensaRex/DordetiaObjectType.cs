/*
 * Four object kinds numbered 0 to 3, with FILE as the default.
 */
using System.Diagnostics.CodeAnalysis;

namespace RensaRex
{
	public enum DordetiaObjectType
	{
		FILE,
		FOLDER,
		CABINET,
		TEMP
	}
}
