/*
 * Three stages in order: Default (0), then NoticeWait, then NoticeGot.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RensaRex
{
	public enum UpdateStage
	{
		Default,
		NoticeWait,
		NoticeGot
	}
}
