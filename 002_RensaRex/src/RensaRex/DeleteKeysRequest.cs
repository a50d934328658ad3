/*
 * Builds a forced DELETE of a folder node key: the URL comes from WebConst.GetDeleteKeysUrl, three
 * fixed x-docapi headers describe the target, and the reply is wrapped as DeleteKeysResponse. When
 * AuthorizationUserAPI signs it, these headers sort into x-docapi-force-delete:true,
 * x-docapi-key-type:NODE, x-docapi-object-type:FOLDER.
 */
using Dordetia.Common;

namespace RensaRex
{
    public class DeleteKeysRequest : UserAPIRequestBase
    {
        public string BucketName {
            get; set;
        }

        public string NodeKeyName {
            get; set;
        }

        public DeleteKeysRequest(bool isOtgCollaborate, string bucketName, string nodeKeyName, string accountGuid)
            : base(isOtgCollaborate, WebConst.GetDeleteKeysUrl(isOtgCollaborate, accountGuid, bucketName, nodeKeyName), accountGuid)
        {
            request.Method = "DELETE";
            BucketName = bucketName;
            NodeKeyName = nodeKeyName;

            Request.Headers["x-docapi-key-type"] = "NODE";
            Request.Headers["x-docapi-force-delete"] = "true";
            Request.Headers["x-docapi-object-type"] = "FOLDER";
        }

        protected override UserAPIResponseBase GetResponse(System.Net.WebResponse hwr)
        {
            return new DeleteKeysResponse((System.Net.HttpWebResponse)hwr);
        }
    }
}
