/*
 * USELAN is 1 and USEPROXY is 2, so zero names neither mode.
 */
using log4net;

namespace RensaRex
{
	public enum ProxyUserModeType
	{
		USELAN = 1,
		USEPROXY
	}
}
