/*
 * Sends a DELETE to the token URL that WebConst builds from the account's OTG flag and GUID, adds
 * no extra headers, and wraps the reply as DeleteTokenResponse.
 */
using System.Net;
using Dordetia.Common;

namespace RensaRex
{
    public class DeleteTokenRequest : UserAPIRequestBase
    {
        public DeleteTokenRequest(Account account)
            : base(account.IsOtgCollaborate, WebConst.DeleteTokenRequestUrl(account.IsOtgCollaborate, account.GUID), account.GUID)
        {
            request.Method = "DELETE";
        }

        protected override UserAPIResponseBase GetResponse(WebResponse hwr)
        {
            return new DeleteTokenResponse((HttpWebResponse)hwr);
        }
    }
}
