/*
 * Sends a GET to the URL that WebConst builds from the account GUID, and turns the reply into
 * GetDiagnosticResponse.
 */
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace RensaRex
{
    /// <summary>
    /// ステータスチェックAPI
    /// </summary>
    public class GetDiagnosticRequest : DordetiaRequestBase
    {
        /// <summary>
        /// ステータスチェックAPIを初期化
        /// </summary>
        public GetDiagnosticRequest(bool isOtgCollaborate, string accountGuid)
            : base(isOtgCollaborate, WebConst.GetGetDiagnosticRequestUrl(isOtgCollaborate, accountGuid), accountGuid)
        {
            // The connection is not kept alive, and Expect: 100-continue is turned off on the
            // ServicePoint, which is shared by requests to the same endpoint. The timeout is 10 *
            // 1000 ms, which is 10 seconds.
            request.Method = "GET";
            request.KeepAlive = false;
            request.ServicePoint.Expect100Continue = false;
            request.Timeout = 10 * 1000;
        }
        
        /// <summary>
        /// Respose作成処理
        /// </summary>
        /// <param name="hwr"></param>
        /// <returns></returns>
        protected override DordetiaResponseBase GetResponse(WebResponse hwr)
        {
            // The cast requires an HttpWebResponse; any other WebResponse type throws
            // InvalidCastException.
            return new GetDiagnosticResponse((HttpWebResponse)hwr);
        }
    }
}
