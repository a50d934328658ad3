/*
 * Asks for the account profile at the URL built by WebConst. UserAPIRequestBase calls the
 * GetResponse override after a successful send to wrap the reply as a
 * GetGetCertificationInfoResponse.
 */
using System.Net;

namespace migrate
{
    public class GetGetCertificationInfoRequest : UserAPIRequestBase
    {
        public GetGetCertificationInfoRequest(Account account, string proxyServer, string proxyPort, string proxyAccount, string proxyPassword)
            : base(WebConst.GetGetCertificationInfoRequestUrl(account), account, proxyServer, proxyPort, proxyAccount, proxyPassword)
        {
            request.Method = "Get";
        }


        protected override UserAPIResponseBase GetResponse(WebResponse hwr)
        {
            return new GetGetCertificationInfoResponse((HttpWebResponse)hwr);
        }
    }
}
