namespace PelnoNor
{
	using System;

	/// <summary>
	/// One entry of a ChangeRequestMessage. The fields are written in the order Attribute,
	/// IsRecuresive, Path.
	/// </summary>
	public class ChangeParameter
	{
		public int Attribute { get; set; }

		public int IsRecuresive { get; set; }

		public string Path { get; set; }
	}
}
