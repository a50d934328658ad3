/*
 * Builds a request to the service URL from WebConst and wraps the reply as
 * GetDordetiaServiceResponse. One constructor passes three empty certificate strings to the base;
 * the other forwards the caller's certificate key, password and certificate.
 */
namespace RensaRex
{
    public class GetDordetiaServiceRequest : DordetiaRequestBase
    {
        /// <summary>
        /// This overload does not set Method, so the request keeps whatever method the base
        /// constructor leaves on it.
        /// </summary>
        public GetDordetiaServiceRequest(bool isOtgCollaborate, string accountGuid) 
            : base(isOtgCollaborate, WebConst.GetGetDordetiaServiceUrl(isOtgCollaborate, accountGuid), accountGuid, "", "", "") { }
        public GetDordetiaServiceRequest(bool isOtgCollaborate, string accountGuid, string certificateKey, string certificatePassword, string certificate)
            : base(isOtgCollaborate, WebConst.GetGetDordetiaServiceUrl(isOtgCollaborate, accountGuid), 
                        accountGuid, certificateKey, certificatePassword, certificate)
        {
            this.request.Method = "GET";
        }

        protected override DordetiaResponseBase GetResponse(System.Net.WebResponse hwr)
        {
            return new GetDordetiaServiceResponse((System.Net.HttpWebResponse)hwr);
        }
    }
}
