/*
 * Carries a lock-check status and, for another user's lock, their name.
 */
using DordetiaCommon;

namespace RensaRex
{
	internal class LockData
	{
		public LockStatus LockStatus { get; set; }

		public string LockUserName { get; set; }
	}
}
