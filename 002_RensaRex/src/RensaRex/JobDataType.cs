/*
 * Seven job data kinds numbered 0 to 6, with NONE at 0 as the default.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RensaRex
{
	public enum JobDataType
	{
		NONE,
		CREATE,
		CHANGE,
		DELETE,
		COPY,
		MOVE,
		DOWNLOAD
	}
}
