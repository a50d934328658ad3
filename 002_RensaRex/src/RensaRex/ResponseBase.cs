/*
 * Provides the common root for all replies and the XML reply base, which reads, decompresses and
 * classifies a response body as soon as it is constructed. DordetiaResponseBase's constructor
 * decides whether the reply is normal or an error, then calls the subclass BindResponseBody or
 * BindErrorResponseBody. The outcome is exposed through the error properties and the raw
 * ResponseText. StreamReadWebException carries the same error fields, taken from an error body
 * read when a request failed, so callers can reach them from the exception.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;

namespace RensaRex
{
	public class ResponseBase
	{
		public ResponseBase()
		{
		}
	}

	/// <summary>
	/// Subclasses supply IsBinaryBody and BindResponseBody. The header properties read response on
	/// every access and throw when it is null.
	/// </summary>
	public abstract class DordetiaResponseBase : ResponseBase
	{
		protected HttpWebResponse response;

		protected bool errorResponse;
		protected string errorCode;
		protected string errorMessage;
		protected string errorResource;
		protected string errorRequestId;
		protected string responseText;

		public abstract bool IsBinaryBody
		{
			get;
		}

		protected abstract void BindResponseBody(HttpWebResponse response, XmlDocument xml);

		public HttpWebResponse Response
		{
			get
			{
				return response;
			}
		}

		public long ContentLength
		{
			get
			{
				return response.ContentLength;
			}
		}

		public string Connection
		{
			get
			{
				return response.Headers["Connection"];
			}
		}

		public string DateText
		{
			get
			{
				return response.Headers["Date"];
			}
		}

		public DateTime Date
		{
			get
			{
				// Parses with invariant culture; a missing or unparsable Date header throws.
				return DateTime.Parse(response.Headers["Date"], System.Globalization.DateTimeFormatInfo.InvariantInfo);
			}
		}

		public string ETag
		{
			get
			{
				return response.Headers["ETag"];
			}
		}

		public string Server
		{
			get
			{
				return response.Headers["Server"];
			}
		}

		public string RequestId
		{
			get
			{
				return response.Headers["x-dordetia-request-id"];
			}
		}

		public string ContentEncoding
		{
			get
			{
				return response.Headers["Content-Encoding"];
			}
		}

		public bool IsErrorResponse
		{
			get
			{
				return errorResponse;
			}
		}
		
		public string ErrorCode
		{
			get
			{
				return errorCode;
			}
		}

		public string ErrorMessage
		{
			get
			{
				return errorMessage;
			}
			set
			{
				errorMessage = value;
			}
		}

		public string ErrorResource
		{
			get
			{
				return errorResource;
			}
		}

		public string ErrorRequestId
		{
			get
			{
				return errorRequestId;
			}
		}

		public string ResponseText
		{
			get
			{
				return responseText;
			}
		}

		public DordetiaResponseBase()
		{
		}

		/// <summary>
		/// BindResponseBody is called from inside this constructor, before any derived constructor
		/// body runs. Any assignment in a derived constructor body therefore overwrites what the
		/// binder set.
		/// </summary>
		public DordetiaResponseBase(HttpWebResponse response)
		{
			errorResponse = false;
			errorCode = String.Empty;
			errorMessage = String.Empty;
			errorResource = String.Empty;
			errorRequestId = String.Empty;
			responseText = String.Empty;

			this.response = response;

			if (response == null)
			{
				errorResponse = true;
				errorMessage = "NullのHTTPレスポンスが渡されました。";

				Dordetia.Common.Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "\t" + errorMessage);
				return;
			}

			// Only bodies whose media type, ignoring any parameters, ends in "/xml" are read; any
			// other body is left unread for the caller.
			if (this.response.ContentType.Split(';')[0].Trim().ToLower().EndsWith("/xml"))
			{
				// The comparison is exact and case-sensitive, so only a Content-Encoding of
				// exactly "gzip" is decompressed.
				if (ContentEncoding == "gzip")
				{
                    try
                    {
						using (System.IO.Compression.GZipStream gzipStream = new System.IO.Compression.GZipStream(response.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress))
						{
							using (StreamReader sr = new StreamReader(gzipStream, System.Text.Encoding.GetEncoding("UTF-8")))
							{
								responseText = sr.ReadToEnd();
							}
						}
					}
					catch
					{
						// A failed read leaves the text empty. Parsing below is then skipped, and
						// the reply stays flagged as not an error.
						responseText = String.Empty;
					}

				}
				else
				{
					try
					{
						using (StreamReader sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.GetEncoding("UTF-8")))
						{
							responseText = sr.ReadToEnd();
						}
					}
					catch
					{
						responseText = String.Empty;
					}
				}

				var xml = new System.Xml.XmlDocument();

				// An empty body binds nothing and is not treated as an error.
				if (responseText.Length > 0)
				{
					try
					{
						xml.LoadXml(responseText);

						// A root element named Error in the document's own namespace selects the
						// error path. Any other root goes to the subclass binder.
						if (!CheckErrorResponse(xml))
						{
							BindResponseBody(this.response, xml);
						}
						else
						{
							errorResponse = true;
							BindErrorResponseBody(xml);
						}
					}
					catch 
					{
						// Any exception from parsing or from either binder lands here. A subclass
						// bind failure therefore gets the same malformed-XML message, and any
						// error fields bound before the failure keep their values.
						errorResponse = true;
						errorMessage = "レスポンスのXML形式が不正です。";

						Dordetia.Common.Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "\t" + errorMessage);
					}
				}
			}
		}

		/// <summary>
		/// All four nodes are required: a missing one throws at .Value, and the constructor then
		/// reports the reply as malformed.
		/// </summary>
		protected void BindErrorResponseBody(XmlDocument xml)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(xml.NameTable);
			// Binding the root's namespace URI to "ns" lets the XPath queries match elements in
			// whatever default namespace the server uses.
			nsmgr.AddNamespace("ns", xml.DocumentElement.NamespaceURI);

			errorCode = xml.SelectSingleNode("/ns:Error/ns:Code/text()", nsmgr).Value;
			errorMessage = xml.SelectSingleNode("/ns:Error/ns:Message/text()", nsmgr).Value;
			errorResource = xml.SelectSingleNode("/ns:Error/ns:Resource/text()", nsmgr).Value;
			errorRequestId = xml.SelectSingleNode("/ns:Error/ns:RequestId/text()", nsmgr).Value;
		}

		protected bool CheckErrorResponse(XmlDocument xml)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(xml.NameTable);
			nsmgr.AddNamespace("ns", xml.DocumentElement.NamespaceURI);

			return (xml.SelectSingleNode("/ns:Error", nsmgr) != null);
		}

		public override string ToString()
		{
			// Produces a tab-separated, one-line summary for logs that includes the full response
			// text.
			return String.Format(
				"DordetiaResponseBase\tResponseType={0}\tisErr={1}\tErrCode={2}\tErrMsg={3}\tErrResource={4}\tErrReqID={5}\tResText={6}",
				GetType().ToString(),
				IsErrorResponse.ToString(),
				errorCode,
				errorMessage,
				errorResource,
				errorRequestId,
				responseText
				);
		}

		public void Close()
		{
			// Releases the underlying connection; throws when the response was null.
			response.Close();
		}
	}

	/// <summary>
	/// ストリーム読み取りエラーをアプリケーションに伝播させるための例外クラス
	/// </summary>
	class StreamReadWebException : WebException
	{
		protected string content;

		// 0:common
		protected string dordetiaErrorCode = "";
		// 1:common
		protected string dordetiaErrorMessage = "";
		// 2:common
		protected string dordetiaErrorResource = "";
		// 3:common
		protected string dordetiaErrorRequestId = "";
		// 4:CertificationDetail
		protected string dordetiaCertificationURI = "";
		// 5:CertificateId
		protected string dordetiaCertificateId = "";


		/// <summary>
		/// Parses a failed request's error body as a flat Error element. Each field is read in its
		/// own try, so a missing element leaves only that field empty while the others are still
		/// filled. Unparsable or null content leaves all of them empty. innerEx must not be null,
		/// since its members are read for the base call before this body runs.
		/// </summary>
		public StreamReadWebException(string content, WebException innerEx)
			: base(innerEx.Message,
			innerEx,
			innerEx.Status,
			innerEx.Response)
		{
			this.content = content;

			try
			{
				var doc = new System.Xml.XmlDocument();
				doc.LoadXml(content);

				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				nsmgr.AddNamespace("ns", doc.DocumentElement.NamespaceURI);

				try
				{
					dordetiaErrorCode = doc.SelectSingleNode("/ns:Error/ns:Code/text()", nsmgr).Value;
				}
				catch (Exception)
				{
				}

				try
				{
					dordetiaErrorMessage = doc.SelectSingleNode("/ns:Error/ns:Message/text()", nsmgr).Value;
				}
				catch (Exception)
				{
				}

				try
				{
					dordetiaErrorResource = doc.SelectSingleNode("/ns:Error/ns:Resource/text()", nsmgr).Value;
				}
				catch (Exception)
				{
				}

				try
				{
					dordetiaErrorRequestId = doc.SelectSingleNode("/ns:Error/ns:RequestId/text()", nsmgr).Value;
				}
				catch (Exception)
				{
				}

				try
				{
					// Names are matched with Contains, so prefixed names such as "x:URI" also
					// match. If several URI children exist the last one wins, and a trailing '/'
					// is trimmed from it.
					var xNodeList = doc.SelectSingleNode("/ns:Error", nsmgr).ChildNodes;

					// XmlNodeを次々と検索しErrorの中でCertificationDetailを見つけ、URIがあるか調べ存在したら、それを値として持つ
					foreach (XmlNode nodes in xNodeList)
					{
						if (nodes.Name.Contains("CertificationDetail"))
						{
							foreach (XmlNode node in nodes.ChildNodes)
							{
								if (node.Name.Contains("URI"))
								{
									dordetiaCertificationURI = node.InnerText.TrimEnd('/');
								}
							}
						}
					}
				}
				catch (Exception)
				{
				}

				// For example, "/bucket/folder/a.txt" becomes "folder/a.txt", while "/bucket"
				// becomes just "bucket" because no slash remains after the first one is removed.
				if (dordetiaErrorResource.Length > 0)
				{
					// 先頭の/を取り除く
					if (dordetiaErrorResource.StartsWith("/"))
					{
						dordetiaErrorResource = dordetiaErrorResource.Substring(1);
					}

					// 先頭の/までを取り除く
					int idx = dordetiaErrorResource.IndexOf("/");
					if (idx >= 0)
					{
						dordetiaErrorResource = dordetiaErrorResource.Substring(idx + 1);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Reads the nested layout, where code, message, resource and request ID sit under
		/// Error/Common and the URI under Error/CertificationDetail. Unlike the first constructor,
		/// this one keeps the URI as-is, without trimming a trailing slash.
		/// </summary>
		public StreamReadWebException(string content, WebException innerEx, bool isApp)
			: base(innerEx.Message,
			innerEx,
			innerEx.Status,
			innerEx.Response)
		{
			this.content = content;

			try
			{
				var doc = new System.Xml.XmlDocument();
				doc.LoadXml(content);

				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				nsmgr.AddNamespace("ns", doc.DocumentElement.NamespaceURI);

				try
				{
					dordetiaErrorCode = doc.SelectSingleNode("/ns:Error/ns:Common/ns:Code/text()", nsmgr).Value;
				}
				catch (Exception)
				{
				}

				try
				{
					dordetiaErrorMessage = doc.SelectSingleNode("/ns:Error/ns:Common/ns:Message/text()", nsmgr).Value;
				}
				catch (Exception)
				{
				}

				try
				{
					dordetiaErrorResource = doc.SelectSingleNode("/ns:Error/ns:Common/ns:Resource/text()", nsmgr).Value;
				}
				catch (Exception)
				{
				}

				try
				{
					dordetiaErrorRequestId = doc.SelectSingleNode("/ns:Error/ns:Common/ns:RequestId/text()", nsmgr).Value;
				}
				catch (Exception)
				{
				}

				try
				{
					dordetiaCertificationURI = doc.SelectSingleNode("/ns:Error/ns:CertificationDetail/ns:URI/text()", nsmgr).Value;
				}
				catch (Exception)
				{
				}

				if (dordetiaErrorResource.Length > 0)
				{
					// 先頭の/を取り除く
					if (dordetiaErrorResource.StartsWith("/"))
					{
						dordetiaErrorResource = dordetiaErrorResource.Substring(1);
					}

					// 先頭の/までを取り除く
					int idx = dordetiaErrorResource.IndexOf("/");
					if (idx >= 0)
					{
						dordetiaErrorResource = dordetiaErrorResource.Substring(idx + 1);
					}
				}
			}
			catch (Exception)
			{
			}
		}


		/// <summary>
		/// Builds the exception from values already known, with no inner exception and no response.
		/// Content is empty.
		/// </summary>
		public StreamReadWebException(string dordetiaErrorCode, string dordetiaErrorMessage, string dordetiaErrorResource, string dordetiaErrorRequestId)
		{
			this.content = "";

			this.dordetiaErrorCode = dordetiaErrorCode;
			this.dordetiaErrorMessage = dordetiaErrorMessage;
			this.dordetiaErrorResource = dordetiaErrorResource;
			this.dordetiaErrorRequestId = dordetiaErrorRequestId;
		}

		public string Content
		{
			get
			{
				return content;
			}
		}

		public string DordetiaErrorCode
		{
			get
			{
				return dordetiaErrorCode;
			}
		}
		public string DordetiaErrorMessage
		{
			get
			{
				return dordetiaErrorMessage;
			}
		}

		public string DordetiaErrorResource
		{
			get
			{
				return dordetiaErrorResource;
			}
		}
		public string DordetiaErrorRequestId
		{
			get
			{
				return dordetiaErrorRequestId;
			}
		}

		public string DordetiaCertificationURI
		{
			get
			{
				return dordetiaCertificationURI;
			}
		}
		public string DordetiaCertificateId
		{
			get
			{
				return dordetiaCertificateId;
			}
		}
	}
}
