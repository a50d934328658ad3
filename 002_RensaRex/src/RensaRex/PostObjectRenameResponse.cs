/*
 * Describes the reply to an object rename: the base constructor checks any XML body for errors,
 * and BindResponseBody binds nothing. The nested Contents holds one object's key, timestamp and
 * ETag.
 */
using System.Collections.Generic;
using System;
using System.Net;
using System.Xml;

namespace RensaRex
{
	public class PostObjectRenameResponse : DordetiaResponseBase
	{
		protected List<Contents> contentsList;

		public override bool IsBinaryBody { get { return false; } }

		public List<Contents> ContentsList
		{
			get
			{
				return contentsList;
			}
		}

		public PostObjectRenameResponse(HttpWebResponse response) 
			: base(response)
		{
		}

		protected override void BindResponseBody(HttpWebResponse response, XmlDocument xml)
		{
		}

		public class Contents
		{
			private string key;
			private DateTime lastModified;
			private string lastModifiedText;
			private string etag;

			public string Key
			{
				get
				{
					return key;
				}
			}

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

			public string ETag
			{
				get
				{
					return etag;
				}
			}

			/// <summary>
			/// The timestamp is parsed with invariant culture before any field is kept, so
			/// unreadable text throws FormatException and no Contents is created. Both the raw text
			/// and the parsed value are kept for callers.
			/// </summary>
			public Contents(
				string key, 
				string lastModified,
				string etag)
			{
				this.key = key;
				this.lastModified = DateTime.Parse(lastModified, System.Globalization.DateTimeFormatInfo.InvariantInfo);
				this.lastModifiedText = lastModified;
				this.etag = etag;
			}
		}
	}
}
