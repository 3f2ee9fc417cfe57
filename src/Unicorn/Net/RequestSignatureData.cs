/*
 * Carries the key material and request parts that make up a signed message.
 */
using System.Text;
using System.Security.Cryptography;

namespace Unicorn.Net
{
    public class RequestSignatureData
    {
        public string PublicKey;
        public byte[] PrivateKeyBytes;
        public string RequestMethod;
        public string RequestHost;
        public string RequestPath;
        public string RequestBody;

        /// <summary>
        /// Joins method, host, path and body with no separators and encodes them as ASCII, so
        /// "POST", "h:80", "/p" and "xyz" become "POSTh:80/pxyz". Null parts add nothing, and
        /// non-ASCII characters become '?'.
        /// </summary>
        public byte[] MessageBytes()
        {
            StringBuilder messageBuilder = new StringBuilder();
            messageBuilder.Append(RequestMethod)
                          .Append(RequestHost)
                          .Append(RequestPath)
                          .Append(RequestBody);
            return Encoding.ASCII.GetBytes(messageBuilder.ToString());
        }
    }
}
