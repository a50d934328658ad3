/*
 * Wraps the reply to an object HEAD request, exposing lock status, lock owner and the content
 * timestamp from custom headers. The base constructor still runs the shared XML body check, and
 * BindResponseBody adds nothing. Every header property reads response directly, so it throws when
 * the response was null.
 */
using System.Net;

namespace RensaRex
{
	public class HeadObjectResponse : DordetiaResponseBase
	{
		public override bool IsBinaryBody { get { return false; } }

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
				// Throws ArgumentNullException when the header is missing and ArgumentException
				// for a name that is not a DordetiaLockStatus member. The owner properties below
				// inherit both failures.
				return (DordetiaLockStatus) System.Enum.Parse(typeof(DordetiaLockStatus), response.Headers["x-dordetia-lock-status"]);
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
				return System.DateTime.Parse(response.Headers["x-dordetia-content-last-modified"], System.Globalization.DateTimeFormatInfo.InvariantInfo);
			}
		}

		public string XDordetiaLockOwnerId	// RensaRexApplicationServerで追加
		{
			get
			{
				string tmpText;

				if (XDordetiaLockStatus == DordetiaLockStatus.Locked)
				{
					try
					{
						// Decoding turns "a%20b" or "a+b" into "a b". A missing header makes
						// UnescapeDataString throw, which is caught here as an empty string.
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

		public HeadObjectResponse(HttpWebResponse response) 
			: base(response)
		{
		}

		protected override void BindResponseBody(HttpWebResponse response, System.Xml.XmlDocument xml)
		{
		}
	}
}
