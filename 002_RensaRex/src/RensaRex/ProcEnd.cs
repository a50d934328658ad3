/*
 * Five processing outcomes numbered 0 to 4, with Complete as the default value.
 */
namespace RensaRex
{
	public enum ProcEnd
	{
		Complete,
		Retry,
		Err,
		End,
		JobRetry
	}
}
