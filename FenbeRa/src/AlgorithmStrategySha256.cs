/*
 * Supplies the RSA-SHA256 signature method and SHA-256 digest method identifiers that are written
 * into the templates. It also creates a new Sha256Digest on each call, so each caller gets its own
 * hash instance.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;

namespace FenbeRa
{
    public class AlgorithmStrategySha256 : AlgorithmStrategy
    {
        public string GetSignatureMethodAlgorithm()
        {
            return "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        }

        public string GetDigestMethodAlgorithm()
        {
            return "http://www.w3.org/2001/04/xmlenc#sha256";
        }

        public IDigest GetHashAlgorithm()
        {
            return new Sha256Digest();
        }
    }
}
