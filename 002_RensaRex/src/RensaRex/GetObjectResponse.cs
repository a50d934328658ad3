/*
 * Wraps the reply to an object download, exposing lock state and the content timestamp from custom
 * headers while leaving the body stream unread. Its constructor does not call the reading base
 * constructor, so the caller reads the content through Response. The lock owner properties depend
 * on XDordetiaLockStatus, so they fail in the same way when the status header is missing or
 * unknown.
 */
using System.Net;

namespace RensaRex
{
	public class GetObjectResponse : DordetiaResponseBase
	{
		public override bool IsBinaryBody
		{
			get
			{
				return true;
			}
		}
		
		public string XDordetiaLockStatusText	// RensaRexApplicationServerで追加
		{
			get
			{
				return response.Headers["x-dordetia-lock-status"];
			}
		}

		public DordetiaLockStatus XDordetiaLockStatus	// RensaRexApplicationServerで追加
		{
			get
			{
				// Throws when the header is missing or holds a name that is not a DordetiaLockStatus
				// member.
				return (DordetiaLockStatus)System.Enum.Parse(typeof(DordetiaLockStatus), response.Headers["x-dordetia-lock-status"]);
			}
		}

		public string XDordetiaContentLastModifiedText	// RensaRexApplicationServerで追加
		{
			get
			{
				return response.Headers["x-dordetia-content-last-modified"];
			}
		}

		public System.DateTime XDordetiaContentLastModified	// RensaRexApplicationServerで追加
		{
			get
			{
				// Parses with invariant culture. It throws FormatException on unreadable text and
				// ArgumentNullException when the header is absent.
				return System.DateTime.Parse(response.Headers["x-dordetia-content-last-modified"], System.Globalization.DateTimeFormatInfo.InvariantInfo);
			}
		}

		public string XDordetiaLockOwnerId	// RensaRexApplicationServerで追加
		{
			get
			{
				string tmpText;

				// Owner fields only apply while the object is locked. Any other status returns an
				// empty string without reading the owner header.
				if (XDordetiaLockStatus == DordetiaLockStatus.Locked)
				{
					try
					{
						// The header is percent-decoded and then each '+' becomes a space, so
						// "a%20b" and "a+b" both read "a b". A missing header makes
						// UnescapeDataString throw, which yields an empty string.
						tmpText = System.Uri.UnescapeDataString(response.Headers["x-dordetia-lock-owner-id"]).Replace('+', ' ');
					}
					catch
					{
						tmpText = System.String.Empty;
					}
				}
				else
				{
					return System.String.Empty;
				}

				return tmpText;
			}
		}

		public string XDordetiaLockOwnerName	// RensaRexApplicationServerで追加
		{
			get
			{
				string tmpText;

				if (XDordetiaLockStatus == DordetiaLockStatus.Locked)
				{
					try
					{
						tmpText = System.Uri.UnescapeDataString(response.Headers["x-dordetia-lock-owner-name"]).Replace('+', ' ');
					}
					catch
					{
						tmpText = System.String.Empty;
					}
				}
				else
				{
					return System.String.Empty;
				}

				return tmpText;
			}
		}

		/// <summary>
		/// Calls the parameterless base constructor, so no XML parsing or error detection happens.
		/// The error fields stay empty, and IsErrorResponse is true only for a null response.
		/// </summary>
		public GetObjectResponse(HttpWebResponse response) 
		{
			errorResponse = false;
			errorCode = System.String.Empty;
			errorMessage = System.String.Empty;
			errorResource = System.String.Empty;
			errorRequestId = System.String.Empty;
			responseText = System.String.Empty;

			this.response = response;

			if (response == null)
			{
				errorResponse = true;
				errorMessage = "NullのHTTPレスポンスが渡されました。";
                
                Dordetia.Common.Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "\t" + errorMessage);
				return;
			}
		}

		protected override void BindResponseBody(HttpWebResponse response, System.Xml.XmlDocument xml)
		{
		}
	}
}
