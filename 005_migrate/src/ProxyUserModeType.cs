/*
 * Int-backed proxy mode whose values start at 1, so the default value 0 matches no member.
 */
namespace migrate
{
	public enum ProxyUserModeType : int
	{
		USELAN = 1,
		USEPROXY = 2,
	}
}
