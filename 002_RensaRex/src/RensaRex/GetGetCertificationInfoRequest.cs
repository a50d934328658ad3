/*
 * Sends a request to the URL that WebConst builds from the account GUID, and wraps the reply in
 * GetGetCertificationInfoResponse.
 */
using System.Net;
using System.Security.Cryptography;

namespace RensaRex
{
    /// <summary>
    /// 取得サービス検証
    /// </summary>
    public class GetGetCertificationInfoRequest : UserAPIRequestBase
    {
        /// <summary>
        /// 取得サービス検証
        /// </summary>
        /// <param name="isOtgCollaborate"></param>
        public GetGetCertificationInfoRequest(bool isOtgCollaborate, string accountGuid)
            : base(isOtgCollaborate, WebConst.GetGetCertificationInfoRequestUrl(isOtgCollaborate, accountGuid), accountGuid)
        {
            request.Method = "Get";
        }

        /// <summary>
        /// 取得リクエストレスポンスを作成する
        /// </summary>
        /// <param name="hwr"></param>
        /// <returns></returns>
        protected override UserAPIResponseBase GetResponse(WebResponse hwr)
        {
            // The cast requires an HttpWebResponse; any other WebResponse type throws
            // InvalidCastException before the response object is built.
            return new GetGetCertificationInfoResponse((HttpWebResponse)hwr);
        }
    }
}
