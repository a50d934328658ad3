/*
 * Reads the copy result from the XML body. LastModified is kept as raw text and also parsed with
 * invariant culture, and ETag is kept as returned. A missing node or an unparsable date throws
 * inside BindResponseBody, which the base constructor turns into a malformed-reply error.
 */
using System;
using System.Net;
using System.Xml;

namespace RensaRex
{
	public class PutObjectCopyResponse : DordetiaResponseBase
	{
		protected DateTime lastModified;
		protected string lastModifiedText;
		protected string etagBody;

		public override bool IsBinaryBody { get { return false; } }

		public DateTime LastModified
		{
			get
			{
				return lastModified;
			}
		}

		public string LastModifiedText
		{
			get
			{
				return lastModifiedText;
			}
		}

		public string ETagBody { get { return etagBody; } }


		public PutObjectCopyResponse(HttpWebResponse response) 
			: base(response)
		{
		}

		protected override void BindResponseBody(HttpWebResponse response, XmlDocument xml)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(xml.NameTable);
			nsmgr.AddNamespace("ns", xml.DocumentElement.NamespaceURI);

			// The raw text is stored before parsing, so LastModifiedText is already set even when
			// the parse below throws.
			lastModifiedText = xml.SelectSingleNode("/ns:CopyObjectResult/ns:LastModified/text()", nsmgr).Value;
			lastModified = DateTime.Parse(lastModifiedText, System.Globalization.DateTimeFormatInfo.InvariantInfo);
			etagBody = xml.SelectSingleNode("/ns:CopyObjectResult/ns:ETag/text()", nsmgr).Value;
		}
	}
}
