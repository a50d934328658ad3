/*
 * Response type for a token deletion call. It declares a non-binary body and reads nothing from
 * the JSON object passed to BindResponseBody.
 */
using Newtonsoft.Json.Linq;
using System.Net;

namespace RensaRex
{
    public class DeleteTokenResponse : UserAPIResponseBase
    {
        public override bool IsBinaryBody
        {
            get
            {
                return false;
            }
        }

        public DeleteTokenResponse(HttpWebResponse response) : base(response)
        {
        }

        protected override void BindResponseBody(HttpWebResponse response, JObject obj)
        {
        }
    }
}
