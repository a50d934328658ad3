/*
 * Base for user API responses. The constructor reads the whole body of a JSON response,
 * decompressing gzip when needed, and parses it. A top-level info object marks an error, and the
 * common fields then fill the Error* properties. Otherwise the derived BindResponseBody fills its
 * typed fields. A non-JSON response is left unread with IsErrorResponse false, and the header
 * properties read live from the wrapped response.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Newtonsoft.Json.Linq;

namespace migrate
{
    public abstract class UserAPIResponseBase : ResponseBase
    {

        public abstract bool IsBinaryBody { get; }

        protected abstract void BindResponseBody(HttpWebResponse response, JObject obj);

        public bool IsErrorResponse { get; set; }

        public string ErrorCategory { get; set; }
        public string ErrorReason { get; set; }
        public string ErrorResource { get; set; }
        public string ErrorRequestId { get; set; }
        public string ResponseText { get; set; }
        protected HttpWebResponse response;
        public HttpWebResponse Response { get { return response; } }
        /// <summary>
        /// HttpWebResponse reports -1 when the length is unknown.
        /// </summary>
        public Int64 ContentLength { get { return response.ContentLength; } }

        public string Connection { get { return response.Headers["Connection"]; } }
        public string DateText { get { return response.Headers["Date"]; } }
        /// <summary>
        /// Throws when the Date header is missing or unparsable; DateText returns the raw value
        /// instead.
        /// </summary>
        public DateTime Date { get { return DateTime.Parse(response.Headers["Date"]); } }
        public string ETag { get { return response.Headers["ETag"]; } }
        public string Server { get { return response.Headers["Server"]; } }
        public string RequestId { get { return response.Headers["x-dordetia-request-id"]; } }
        public string ContentEncoding { get { return response.Headers["Content-Encoding"]; } }

        /// <summary>
        /// This constructor leaves response and the Error* and ResponseText values null, so Close
        /// and the header properties throw on such an instance.
        /// </summary>
        public UserAPIResponseBase()
        {
        }

        public UserAPIResponseBase(HttpWebResponse response)
        {
            // The empty-string defaults mean ToString and callers see "" rather than null on every
            // path of this constructor.
            IsErrorResponse = false;
            ErrorCategory = String.Empty;
            ErrorReason = String.Empty;
            ErrorResource = String.Empty;
            ErrorRequestId = String.Empty;
            ResponseText = String.Empty;

            this.response = response;
            // A null response counts as an error and nothing else is read.
            if (response == null)
            {
                IsErrorResponse = true;
                return;
            }

            //エラー以外の場合
            if (this.response.ContentType.ToLower().Contains("/json"))
            {
                //gzip対応
                if (this.ContentEncoding == "gzip")
                {
                    try
                    {
                        using (GZipStream gzip = new GZipStream(response.GetResponseStream(), CompressionMode.Decompress))
                        using (StreamReader streamReader = new StreamReader(gzip, Encoding.GetEncoding(WebConst.HTTP_ENCODE)))
                        {
                            ResponseText = streamReader.ReadToEnd();
                        }
                    }
                    catch
                    {
                        // A failed read leaves empty text, which is then treated as an error
                        // below.
                        ResponseText = String.Empty;
                    }
                }
                else
                {
                    try
                    {
                        using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(WebConst.HTTP_ENCODE)))
                        {
                            ResponseText = streamReader.ReadToEnd();
                        }
                    }
                    catch
                    {
                        ResponseText = String.Empty;
                    }
                }

                // An empty body is treated as an error.
                if (ResponseText.Length > 0)
                {
                    //JSONのパース
                    try
                    {
                        // Invalid JSON, or an exception thrown by BindResponseBody or
                        // BindErrorResponseBody, reaches the catch below and marks the response as
                        // an error. For example, the body "abc" gives IsErrorResponse true with no
                        // error fields set.
                        JObject jobj = JObject.Parse(ResponseText);
                        if (!CheckErrorResponse(jobj))
                        {
                            //エラーでない
                            BindResponseBody(this.response, jobj);
                        }
                        else
                        {
                            //エラーである
                            IsErrorResponse = true;
                            BindErrorResponseBody(jobj);
                        }
                    }
                    catch (Exception)
                    {
                        //jsonではない
                        IsErrorResponse = true;
                    }
                }
                else
                {
                    IsErrorResponse = true;
                }
            }
        }

        protected void BindErrorResponseBody(JObject jobj)
        {
            // Expects common and all four keys. A missing one throws a NullReferenceException, and
            // a non-string value throws an InvalidCastException. Either is caught by the
            // constructor, and fields assigned before the throw keep their values.
            JObject common = (JObject)jobj["common"];

            JValue category = (JValue)common["category"];
            JValue reason = (JValue)common["reason"];
            JValue resource = (JValue)common["resource"];
            JValue requestId = (JValue)common["requestId"];

            ErrorCategory = (String)category.Value;
            ErrorReason = (String)reason.Value;
            ErrorResource = (String)resource.Value;
            ErrorRequestId = (String)requestId.Value;
        }

        protected bool CheckErrorResponse(JObject jobj)
        {
            bool r = false;
            try
            {
                // Only the presence of info matters. A non-object info value makes the cast throw,
                // which is swallowed, so that response counts as a success.
                JObject obj = (JObject)jobj["info"];
                if (obj != null)
                {
                    r = true;
                }
            }
            catch
            {
            }

            return r;
        }

        public override string ToString()
        {
            // Produces one tab-separated line that includes the full ResponseText.
            return String.Format("UserAPIResponseBase\tResponseType={0}\tisErr={1}\tErrCategory={2}\tErrReason={3}\tErrResource={4}\tErrReqID={5}\tResText={6}",
                this.GetType().ToString(),
                this.IsErrorResponse.ToString(),
                this.ErrorCategory,
                this.ErrorReason,
                this.ErrorResource,
                this.ErrorRequestId,
                this.ResponseText
                );
        }

        public void Close()
        {
            // Releases the connection and throws when response is null.
            response.Close();
        }
    }
}
