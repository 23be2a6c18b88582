/*
 * Groups the signature and digest identifiers with their matching hash implementation.
 */
using Org.BouncyCastle.Crypto;

namespace FenbeRa
{
    public interface AlgorithmStrategy
    {
        string GetSignatureMethodAlgorithm();
        string GetDigestMethodAlgorithm();
        IDigest GetHashAlgorithm();
    }
}
