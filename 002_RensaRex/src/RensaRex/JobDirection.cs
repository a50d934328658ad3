/*
 * Upload is 1, Download is 2 and UnKnown is 3, so zero names no direction.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using log4net;

namespace RensaRex
{
	public enum JobDirection
	{
		Upload = 1,
		Download,
		UnKnown
	}
}
