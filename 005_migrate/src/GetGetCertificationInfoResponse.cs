/*
 * Reads the certAvailable and certRequired values from the profile object of a JSON response into
 * IsSecureEnabled and IsSecureRequired. The base constructor calls BindResponseBody only for JSON
 * bodies that have no top-level info object.
 */
using System;
using System.Net;

using Newtonsoft.Json.Linq;

namespace migrate
{
    public class GetGetCertificationInfoResponse : UserAPIResponseBase
    {
        private bool isSecureEnabled = false;
        private bool isSecureRequired = false;

        public bool IsSecureEnabled
        {
            get { return this.isSecureEnabled; }
            set { this.isSecureEnabled = value; }
        }

        public bool IsSecureRequired
        {
            get { return this.isSecureRequired; }
            set { this.isSecureRequired = value; }
        }

        public override bool IsBinaryBody
        {
            get { return false; }
        }

        public GetGetCertificationInfoResponse(HttpWebResponse response)
            : base(response)
        {
        }

        protected override void BindResponseBody(HttpWebResponse response, JObject jobj)
        {


            // A missing profile, a missing key or a null value throws here and is swallowed. Each
            // flag keeps the value it had when the exception hit, which is false by default.
            try
            {
                JObject profile = (JObject)jobj["profile"];
                // Comparing the lowercased text accepts both a JSON boolean true, whose ToString
                // is "True", and the string "true".
                if (((JValue)profile["certAvailable"]).Value.ToString().ToLower().Equals("true"))
                {
                    isSecureEnabled = true;
                }
                else
                {
                    isSecureEnabled = false;
                }
                if (((JValue)profile["certRequired"]).Value.ToString().ToLower().Equals("true"))
                {
                    isSecureRequired = true;
                }
                else
                {
                    isSecureRequired = false;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
