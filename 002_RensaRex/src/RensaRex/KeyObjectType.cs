/*
 * Key object kinds: ALL is first at 0, followed by CABINET, FOLDER, NODE and FILE.
 */
using System.Diagnostics.CodeAnalysis;

namespace RensaRex
{
	public enum KeyObjectType
	{
		ALL,
		CABINET,
		FOLDER,
		NODE,
		FILE
	}
}
