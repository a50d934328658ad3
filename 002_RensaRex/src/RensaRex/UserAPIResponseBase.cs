/*
 * Serves as the JSON counterpart of the XML reply base, for the user management API. The
 * constructor reads the body and gunzips it when needed, parses it with Json.NET, and passes it
 * either to the subclass BindResponseBody or to BindErrorResponseBody. Unlike the XML base, an
 * empty JSON body counts as an error, and parse or bind failures are logged together with the
 * exception. The error fields are public settable properties, so callers and subclasses can change
 * them after construction.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using System.Text;

namespace RensaRex
{
    public abstract class UserAPIResponseBase : ResponseBase
    {
        protected HttpWebResponse response;

        public abstract bool IsBinaryBody { get; }

        /// <summary>
        /// Called from the base constructor with the already parsed object, before any derived
        /// constructor body runs.
        /// </summary>
        protected abstract void BindResponseBody(HttpWebResponse response, JObject obj);

        public bool IsErrorResponse
        {
            get;
            set;
        }

        public string ErrorCategory
        {
            get;
            set;
        }
        public string ErrorReason
        {
            get;
            set;
        }

        public string ErrorResource
        {
            get;
            set;
        }

        public string ErrorRequestId
        {
            get;
            set;
        }

        public string ResponseText
        {
            get;
            set;
        }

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

        public UserAPIResponseBase()
        {
        }

        public UserAPIResponseBase(HttpWebResponse response)
        {
            IsErrorResponse = false;
            ErrorCategory = String.Empty;
            ErrorReason = String.Empty;
            ErrorResource = String.Empty;
            ErrorRequestId = String.Empty;
            ResponseText = String.Empty;

            this.response = response;

            if (response == null)
            {
                IsErrorResponse = true;
                this.ErrorReason = "NullのHTTPレスポンスが渡されました。";

                Dordetia.Common.Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "\t" + this.ErrorReason);
                return;
            }

            // Any content type that contains "/json" after lowercasing qualifies, such as
            // "application/json; charset=utf-8". Other replies are left unread and are not
            // flagged.
            if (this.response.ContentType.ToLower().Contains("/json"))
            {
                // Only an exact, case-sensitive "gzip" encoding is decompressed.
                if (ContentEncoding == "gzip")
                {
                    try
                    {
                        using (GZipStream gzipStream = new GZipStream(response.GetResponseStream(), CompressionMode.Decompress))
                        {
                            using (StreamReader sr = new StreamReader(gzipStream, System.Text.Encoding.GetEncoding("UTF-8")))
                            {
                                ResponseText = sr.ReadToEnd();
                            }
                        }
                    }
                    catch
                    {
                        // A failed read leaves the text empty, and the empty-body branch below
                        // then reports it as an error.
                        ResponseText = String.Empty;
                    }
                }
                else
                {
                    try
                    {
                        using (StreamReader sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.GetEncoding("UTF-8")))
                        {
                            ResponseText = sr.ReadToEnd();
                        }
                    }
                    catch
                    {
                        ResponseText = String.Empty;
                    }
                }

                if (ResponseText.Length > 0)
                {
                    try
                    {
                        // JObject.Parse throws for text that is not a single JSON object, such as
                        // an array, and that case is reported as malformed.
                        JObject json = JObject.Parse(ResponseText);

                        if (!CheckErrorResponse(json))
                        {
                            BindResponseBody(this.response, json);
                        }
                        else
                        {
                            IsErrorResponse = true;
                            BindErrorResponseBody(json);
                        }
                    }
                    catch (Exception ex)
                    {
						// Any failure in parsing or in either binder ends here. ErrorReason is
						// replaced with the malformed-JSON message even if BindErrorResponseBody
						// had already set it.
						Dordetia.Common.Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);

                        IsErrorResponse = true;
                        this.ErrorReason = "レスポンスのJSON形式が不正です。";
                    }
                }
                else
                {
                    IsErrorResponse = true;
                    this.ErrorReason = "レスポンスのJSON本体が空です。";

                    Dordetia.Common.Log.Write(System.Reflection.MethodBase.GetCurrentMethod(), "\t" + this.ErrorReason);
                }
            }
        }

		// エラーレスポンスのcommon要素から各エラー情報を取得する
		protected void BindErrorResponseBody(JObject jobj)
        {
            // Error detection looks for "info", but the details are read from "common". If
            // "common" or any of its keys is missing, the lookup gives null and the cast or .Value
            // throws, which the constructor reports as malformed JSON.
            JObject jObjCommon = (JObject)jobj["common"];
			
            JValue jvalCategory = (JValue)jObjCommon["category"];
            JValue jvalReason = (JValue)jObjCommon["reason"];
            JValue jvalResource = (JValue)jObjCommon["resource"];
            JValue jvalRequestId = (JValue)jObjCommon["requestId"];

            // A non-string value, such as a number, fails the string cast, while a JSON null gives
            // a null string.
            ErrorCategory = (String)jvalCategory.Value;
            ErrorReason = (String)jvalReason.Value;
            ErrorResource = (String)jvalResource.Value;
            ErrorRequestId = (String)jvalRequestId.Value;
        }

		// info要素が存在する場合はエラーレスポンスとみなす
		protected bool CheckErrorResponse(JObject jobj)
        {
            bool ret = false;

            try
            {
                // Because of the cast, only an object-valued "info" counts. A missing key gives
                // null and so false. A string or array value throws InvalidCastException, which is
                // caught here, so the reply is treated as a normal one.
                if ((JObject)jobj["info"] != null)
                {
                    ret = true;
                }
            }
            catch
            {
            }

            return ret;
        }

        public override string ToString()
        {
            // Produces a tab-separated, one-line summary for logs that includes the full response
            // text.
            return String.Format(
                "UserAPIResponseBase\tResponseType={0}\tisErr={1}\tErrCategory={2}\tErrReason={3}\tErrResource={4}\tErrReqID={5}\tResText={6}",
                GetType().ToString(),
                IsErrorResponse.ToString(),
                ErrorCategory,
                ErrorReason,
                ErrorResource,
                ErrorRequestId,
                ResponseText
                );
        }

        public void Close()
        {
            // Throws when the object was constructed with a null response.
            response.Close();
        }
    }
}
