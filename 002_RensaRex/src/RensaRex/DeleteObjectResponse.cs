/*
 * Wraps the reply to an object delete: the shared base constructor reads and checks any XML body,
 * and BindResponseBody adds nothing.
 */
using System.Net;

namespace RensaRex
{
	public class DeleteObjectResponse : DordetiaResponseBase
	{
		public override bool IsBinaryBody { get { return false; } }

		public DeleteObjectResponse(HttpWebResponse response) 
			: base(response)
		{
		}

		protected override void BindResponseBody(HttpWebResponse response, System.Xml.XmlDocument xml)
		{
		}
	}
}
