/*
 * Five error statuses numbered 0 to 4; NONE is 0 and therefore the default value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace RensaRex
{
	public enum ErrorStatus
	{
		NONE,
		CONFLICT,
		ACCESSERROR,
		NOSUCHKEY,
		OBJECTLOCKED
	}
}
