/*
 * Holds the result of a key deletion call and reads nothing from its JSON body. When built from a
 * StreamReadWebExceptionUserAPI, it fills error fields that the base constructor left empty, using
 * values from that exception's parsed error JSON.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace RensaRex
{
    public class DeleteKeysResponse : UserAPIResponseBase
    {
        public override bool IsBinaryBody
        {
            get
            {
                return false;
            }
        }

        public string CertDownloadURL { get; set; }
        public DeleteKeysResponse(HttpWebResponse response) : base(response)
        {
        }

        //コンストラクタ：エラー発生（証明書要求を含む）
        public DeleteKeysResponse(WebException wex) : base((HttpWebResponse)wex.Response)
        {
            //証明書要求を含むエラーの場合
            if (wex is StreamReadWebExceptionUserAPI)
            {
                // Each field is copied from the exception only when it is null or empty after the
                // base constructor, so values the base already set are kept.
                if (string.IsNullOrEmpty(this.ErrorReason))
                {
                    this.ErrorReason = ((StreamReadWebExceptionUserAPI)wex).DordetiaErrorCode;
                }
                if (string.IsNullOrEmpty(this.ErrorRequestId))
                {
                    this.ErrorRequestId = ((StreamReadWebExceptionUserAPI)wex).DordetiaErrorRequestId;
                }

                if (string.IsNullOrEmpty(this.ErrorResource))
                {
                    this.ErrorResource = ((StreamReadWebExceptionUserAPI)wex).DordetiaErrorResource;
                }

                // The block after this one works differently: a non-empty Content replaces
                // ErrorReason with the exception's code even when the base had set one. For
                // example, a base reason and a different exception code end as the exception code.
                if (string.IsNullOrEmpty(this.ResponseText))
                {
                    this.ResponseText = ((StreamReadWebExceptionUserAPI)wex).Content;
                }

                //エラー内容をセットする
                if (!string.IsNullOrEmpty(((StreamReadWebExceptionUserAPI)wex).Content))
                {
                    //解析用変数に保持
                    this.ErrorReason = ((StreamReadWebExceptionUserAPI)wex).DordetiaErrorCode;
                }
            }
        }

        /// <summary>
        /// The JSON object passed in is ignored.
        /// </summary>
        protected override void BindResponseBody(HttpWebResponse response, JObject jobj)
        {
        }
    }
}
