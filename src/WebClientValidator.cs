/*
 * Accepts a viewer only when its request line is an HTTP GET; null is refused.
 */
using SharpBroadcast;

namespace WebVideoServer
{
    class WebClientValidator : IClientValidator
    {
        public bool Validate(string request)
        {
            return request != null && request.StartsWith("GET ");
        }
    }
}
