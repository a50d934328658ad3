/*
 * A WebException that carries the JSON error text of a failed call, using that text as its message
 * and the inner exception's status and response. innerEx must not be null, because its members are
 * read in the base call. The constructor takes the error code from common.reason, lets info.reason
 * replace it, and stores info.uri as the certification URI. Parse failures are swallowed, so
 * fields keep their empty-string defaults.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace RensaRex
{
    internal class StreamReadWebExceptionUserAPI : WebException
    {
        /// <summary>
        /// json形式のエラー文字列
        /// </summary>
        public string content = "";
        protected string dordetiaErrorCode = "";
        protected string dordetiaErrorMessage = "";
        protected string dordetiaErrorResource = "";
        protected string dordetiaErrorRequestId = "";
        protected string dordetiaCertificationURI = "";
        protected string dordetiaCertificateId = "";

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="json">json形式のエラー文字列</param>
        /// <param name="innerEx">InnerException</param>
        public StreamReadWebExceptionUserAPI(String json, WebException innerEx) : base(json, innerEx, innerEx.Status, innerEx.Response)
        {
            try
            {
                // Stored before parsing, so Content keeps the raw text even when it is not valid
                // JSON.
                this.content = json;
                //jsonから情報を取得する
                JObject jRoot = JObject.Parse(json);
                JObject jcommon = (JObject)jRoot["common"];
                // A missing common object or reason throws here, and the outer catch then skips
                // the info block, so the code stays empty.
                this.dordetiaErrorCode = ((JValue)jcommon["reason"]).Value.ToString();

                //証明書（リクエスト）情報がある場合
                try
                {
                    // When info is absent, jinfo is null and its indexer throws; the inner catch
                    // absorbs that and keeps the common.reason code. For example, common.reason
                    // with no info gives that code and an empty URI.
                    JObject jinfo = (JObject)jRoot["info"];
                    if (jinfo["reason"] != null)
                    {
                        this.dordetiaErrorCode = ((JValue)jinfo["reason"]).Value.ToString();
                    }
                    if (jinfo["uri"] != null)
                    {
                        this.dordetiaCertificationURI = ((JValue)jinfo["uri"]).Value.ToString();
                    }
                }
                catch (Exception) { }
            }
            catch (Exception) { }
        }

        public string Content
        {
            get { return this.content; }
        }

        public string DordetiaErrorCode
        {
            get { return this.dordetiaErrorCode; }
        }

        public string DordetiaErrorMessage
        {
            get { return this.dordetiaErrorMessage; }
        }

        public string DordetiaErrorResource
        {
            get { return this.dordetiaErrorResource; }
        }

        public string DordetiaErrorRequestId
        {
            get { return this.dordetiaErrorRequestId; }
        }

        public string DordetiaCertificationURI
        {
            get { return this.dordetiaCertificationURI; }
        }

        public string DordetiaCertificateId
        {
            get { return this.dordetiaCertificateId; }
        }
    }
}
