/*
 * Builds request signatures with HMAC-SHA256. The request overload turns the URI and body into
 * signature data, and the data overload keys the HMAC with the private key bytes over the joined
 * message.
 */
using System;
using System.Security.Cryptography;
using Rennelor.Tools.Extensions;

namespace Unicorn.Net
{
    class SignatureFactory
    {
        public SignatureFactory()
        {}

        public static RequestSignature CreateSignature(HttpUtilsRequest request, byte[] contentBytes, string publicKey, byte[] privateKey)
        {
            // The body is signed as base64 text; an empty or null body signs as an empty string.
            string content = !contentBytes.IsNullOrEmpty() ? Convert.ToBase64String(contentBytes) : string.Empty;

            // A relative or malformed URI makes this constructor throw. Authority includes the
            // port only when it is not the scheme's default.
            var uri = new Uri(request.Uri);
            var data = new RequestSignatureData
            {
                PrivateKeyBytes = privateKey,
                PublicKey = publicKey,
                RequestMethod = request.Method,
                RequestPath = uri.PathAndQuery,
                RequestHost = uri.Authority,
                RequestBody = content
            };
            return CreateSignature(data);
        }

        public static RequestSignature CreateSignature(RequestSignatureData data)
        {
            byte[] hashBytes;
            using (var hmac = new HMACSHA256(data.PrivateKeyBytes))
            {
                hashBytes = hmac.ComputeHash(data.MessageBytes());
            }

            // The 32-byte hash becomes 64 uppercase hex characters once the dashes are removed, so
            // "0A-1B" becomes "0A1B".
            string signatureString = BitConverter.ToString(hashBytes).Replace("-", string.Empty);
            var signature = new RequestSignature(data.PublicKey, signatureString);
            return signature;
        }
    }
}
