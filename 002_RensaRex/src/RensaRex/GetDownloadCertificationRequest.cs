/*
 * Sends a POST to a URL that WebConst derives from the secret key, keeps the key readable through
 * SecretKey, and wraps the reply in GetDownloadCertificationResponse.
 */
using System.Net;
using System.Security.Cryptography;

namespace RensaRex
{
    /// <summary>
    /// 取得サービス検証
    /// </summary>
    public class GetDownloadCertificationRequest : UserAPIRequestBase
    {
        /// <summary>
        /// 共有鍵
        /// </summary>
        private string secretkey;
        public string SecretKey { get { return secretkey; } }

        /// <summary>
        /// ファイルを取得する
        /// </summary>
        /// <param name="isOtgCollaborate"></param>
        /// <param name="secretkey"></param>
        public GetDownloadCertificationRequest(bool isOtgCollaborate, string secretkey):
            base(isOtgCollaborate, WebConst.GetPostDownloadCertificationRequestUrl(isOtgCollaborate, secretkey))
        {
            request.Method = "Post";
            // The key is stored after the base constructor has already used it to build the URL.
            // Changing the field later would therefore not change the request target.
            this.secretkey = secretkey;
        }

        /// <summary>
        /// 取得リクエストレスポンスを作成する
        /// </summary>
        /// <param name="hwr"></param>
        /// <returns></returns>
        protected override UserAPIResponseBase GetResponse(WebResponse hwr)
        {
            // The cast requires an HttpWebResponse; any other WebResponse type throws
            // InvalidCastException.
            return new GetDownloadCertificationResponse((HttpWebResponse)hwr);
        }
    }
}
