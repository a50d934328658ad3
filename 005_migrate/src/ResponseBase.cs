/*
 * Common empty base type for responses. UserAPIResponseBase derives from it, and RequestBase
 * stores its response as this type.
 */
namespace migrate
{
    public class ResponseBase
    {
        public ResponseBase()
        {
        }
    }
}
