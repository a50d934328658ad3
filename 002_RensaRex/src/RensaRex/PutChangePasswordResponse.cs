/*
 * Response type for the password change call. It declares a non-binary body and reads nothing from
 * the JSON object passed to BindResponseBody.
 */
using Newtonsoft.Json.Linq;
using System.Net;

namespace RensaRex
{
    // ユーザーパスワード変更(use8)
    public class PutChangePasswordResponse : UserAPIResponseBase
    {
        public override bool IsBinaryBody
        {
            get
            {
                return false;
            }
        }

        public PutChangePasswordResponse(HttpWebResponse response) : base(response)
        {
        }

        protected override void BindResponseBody(HttpWebResponse response, JObject obj)
        {
        }
    }
}
