/*
 * Seven operation kinds numbered 0 to 6, with CREATE as the default.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RensaRex
{
	public enum DordetiaOperationType
	{
		CREATE,
		MODIFY,
		MODIFY_ACL,
		MOVE,
		REMOVE,
		RESTORE_FILE,
		RESTORE_VERSION
	}
}
