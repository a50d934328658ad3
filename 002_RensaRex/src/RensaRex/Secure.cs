/*
 * SecureRequire is 1 and SecureEnable is 2, declared in reverse order; zero names neither member.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RensaRex
{
	public enum Secure
	{
		SecureEnable = 2,
		SecureRequire = 1
	}
}
