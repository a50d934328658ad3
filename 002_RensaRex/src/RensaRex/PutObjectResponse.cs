/*
 * Wraps the reply to an object upload, taking the object type and timestamp from headers. It can
 * also be built from a failed request's WebException, so error details still reach the caller.
 */
using System;
using System.Net;
using System.Xml;

namespace RensaRex
{
	public class PutObjectResponse : DordetiaResponseBase
	{
		public override bool IsBinaryBody { get { return false; } }

		public string XDordetiaObjectTypeText // RensaRexApplicationServerで追加
		{
			get
			{
				return response.Headers["x-dordetia-object-type"];
			}
		}

		public DordetiaObjectType? XDordetiaObjectType
		{
			get
			{
				if (response.Headers["x-dordetia-object-type"] == null)
				{
					// Without the type header, the kind is inferred from the final URI: one ending
					// in "/", such as ".../docs/", is a FOLDER, and anything else, such as
					// ".../docs/a.txt", is a FILE.
					if (response.ResponseUri.AbsoluteUri.EndsWith("/"))
					{
						return DordetiaObjectType.FOLDER;
					}
					else
					{
						return DordetiaObjectType.FILE;
					}
				}
				else
				{
					return (DordetiaObjectType) Enum.Parse(typeof(DordetiaObjectType), response.Headers["x-dordetia-object-type"]);
				}
			}
		}
		public string LastModifiedText
		{
			get
			{
				return response.Headers["Last-Modified"];
			}
		}

		public DateTime LastModified
		{
			get
			{
				return DateTime.Parse(response.Headers["Last-Modified"], System.Globalization.DateTimeFormatInfo.InvariantInfo);
			}
		}

		public PutObjectResponse(HttpWebResponse response)
			: base(response)
		{
		}

		/// <summary>
		/// When wex carries no response, the base constructor records the null-response error
		/// before the exception's own fields are considered.
		/// </summary>
		public PutObjectResponse(WebException wex) 
			: base((HttpWebResponse)wex.Response)
		{
			// This runs after the base constructor has read any XML error body. A
			// StreamReadWebException only fills the error fields that are still empty, so values
			// parsed from the response win over those carried by the exception.
			StreamReadWebException swex = wex as StreamReadWebException;

			if (swex == null)
				return;

			if (errorCode == String.Empty)
				errorCode = swex.DordetiaErrorCode;

			if (errorMessage == String.Empty)
				errorMessage = swex.DordetiaErrorMessage;

			if (errorRequestId == String.Empty)
				errorRequestId = swex.DordetiaErrorRequestId;

			if (errorResource == String.Empty)
				errorResource = swex.DordetiaErrorResource;
		}

		protected override void BindResponseBody(HttpWebResponse response, XmlDocument xml)
		{
		}
	}
}
