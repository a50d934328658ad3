/*
 * Builds a PUT request whose JSON body carries only the new password, and wraps the reply in
 * PutChangePasswordResponse. The constructor serializes the body, records its UTF-8 byte length
 * and passes a MemoryStream over those bytes to the base class. All of this is done before the
 * request is sent.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace RensaRex
{
    /// <summary>
    /// パスワード変更API
    /// </summary>
    public class PutChangePasswordRequest : UserAPIRequestBase
    {
        /// <summary>
        /// パスワードクラス
        /// </summary>
        internal class Password {
            /// <summary>
            /// JsonProperty renames NewPassword to password, so the body takes the form
            /// {"password":"..."}.
            /// </summary>
            [JsonProperty("password")]
            public string NewPassword { get; set; }
        }
        /// <summary>
        /// パスワードクラス
        /// </summary>
        private Password p = new Password();
        /// <summary>
        /// パスワード変更APIを初期化
        /// </summary>
        public PutChangePasswordRequest(bool isOtgCollaborate, string accountGuid, string oldpassword, string newpassword)
            : base(isOtgCollaborate, WebConst.GetPutChangePasswordRequestUrl(isOtgCollaborate, accountGuid), accountGuid)
        {
            request.Method = "PUT";
            // The password must be set before CreateRequestBody runs, because serialization reads
            // p at that moment.
            p.NewPassword = newpassword;
            request.ContentType = "application/json";
            Content = CreateRequestBody();
            var byteData = System.Text.Encoding.GetEncoding("UTF-8").GetBytes(Content);
            // ContentLength is the number of UTF-8 bytes, not Content.Length. Non-ASCII characters
            // take more than one byte each, so the two values can differ.
            ContentLength = byteData.Length;
            SetBodyStream(new System.IO.MemoryStream(byteData));
        }
        /// <summary>
        /// リクエストのBodyを生成
        /// </summary>
        /// <returns>リクエストのBody</returns>
        protected string CreateRequestBody()
        {
            // Newtonsoft.Json includes null properties by default, so a null password is written
            // as "password":null.
            return JsonConvert.SerializeObject(p);
        }
        /// <summary>
        /// Respose作成処理
        /// </summary>
        /// <param name="hwr"></param>
        /// <returns></returns>
        protected override UserAPIResponseBase GetResponse(WebResponse hwr)
        {
            return new PutChangePasswordResponse((HttpWebResponse)hwr);
        }
    }
}
