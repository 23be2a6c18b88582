/*
 * Produces PKCS#1 v1.5 RSA signatures over raw bytes, either with a caller-supplied digest wrapped
 * in RsaDigestSigner or with a signer looked up by its BouncyCastle algorithm name.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace FenbeRa
{
    public class RsaSignature
    {
        
        public static byte[] GenerateDigestedPkcs1RsaSignature(byte[] bytesToSign,
            Org.BouncyCastle.Crypto.AsymmetricKeyParameter privateKey, IDigest digest)
        {
            ISigner signer = new RsaDigestSigner(digest);
            // True selects signing mode; the signer hashes the bytes itself, so callers pass the
            // canonical data rather than a precomputed hash.
            signer.Init(true, privateKey);
            signer.BlockUpdate(bytesToSign, 0, bytesToSign.Length);
            return signer.GenerateSignature();
        }

        public static byte[] GenerateSignatureFromAlgoName(byte[] bytesToSign,
            Org.BouncyCastle.Crypto.AsymmetricKeyParameter pk, String algoName)
        {
            ISigner signer = SignerUtilities.GetSigner(algoName);
            signer.Init(true, pk);
            signer.BlockUpdate(bytesToSign, 0, bytesToSign.Length);
            return signer.GenerateSignature();
        }
    }
}
