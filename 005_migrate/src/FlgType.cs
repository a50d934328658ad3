/*
 * Int-backed three-state flag; OFF is 0, so it is the default value.
 */
namespace migrate
{
	public enum FlgType : int
	{
		OFF = 0,
		ON = 1,
		OTHER = 2,
	}
}
