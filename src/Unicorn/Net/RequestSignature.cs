/*
 * Pairs a public key with a signature and joins them with a colon into one header value, so key
 * "k" and signature "AB" give "k:AB".
 */
namespace Unicorn.Net
{
    public class RequestSignature
    {
        public RequestSignature(string publicKey, string signature)
        {
            PublicKey = publicKey;
            Signature = signature;
        }

        public string PublicKey { get; private set; }
        public string Signature { get; private set; }

        public string ToHeaderString()
        {
            return string.Format("{0}:{1}", PublicKey, Signature);
        }
    }
}
