/*
 * Job states: None is 0 and the default, then Processing, then two completion states, Completed
 * and ErrorCompleted.
 */
namespace RensaRex
{
	public enum JobStatus
	{
		None,
		Processing,
		Completed,
		ErrorCompleted
	}
}
