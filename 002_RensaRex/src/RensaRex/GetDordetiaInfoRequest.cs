/*
 * Builds a GET for the info URL that WebConst derives from the OTG flag and account GUID, and
 * wraps the reply as GetDordetiaInfoResponse. The constructor sets no x-dordetia header, so the
 * follow-controlled-schedule header is sent only after its property has been assigned.
 */
using System;
using System.Collections.Generic;

namespace RensaRex
{
    /// <summary>DOCAB情報の取得（「DOCAB情報」yaml）
    /// </summary>
    public class GetDordetiaInfoRequest : DordetiaRequestBase
    {
        /// <summary>デフォルトはtrue
        /// </summary>
        public bool XDordetiaFollowControlledSchedule {
            // An unset or empty header reads as true. Other text goes through bool.Parse, which
            // throws unless it is true or false.
            get {
                string headerValue = this.request.Headers["x-dordetia-follow-controlled-schedule"];
                if (string.IsNullOrEmpty(headerValue)) {
                    return true;
                } else {
                    return bool.Parse(headerValue);
                }
            }
            // Calling Remove before Add keeps a single value; Add alone would append a second
            // value to an existing header.
            set {
                request.Headers.Remove("x-dordetia-follow-controlled-schedule");
                request.Headers.Add("x-dordetia-follow-controlled-schedule", value.ToString().ToLower());
            }
        }

        public GetDordetiaInfoRequest(bool isOtgCollaborate, string accountGuid)
            : base(isOtgCollaborate, WebConst.GetGetDordetiaInfoUrl(isOtgCollaborate, accountGuid), accountGuid)
        {
            this.request.Method = "GET";
        }

        protected override DordetiaResponseBase GetResponse(System.Net.WebResponse hwr)
        {
            return new GetDordetiaInfoResponse((System.Net.HttpWebResponse)hwr);
        }
    }
}
