/*
 * Converts a BouncyCastle RSA CRT private key into .NET RSAParameters. Each private component is
 * padded with leading zeros to a fixed width derived from the modulus length, and
 * ToFixedSizeZeroPrefixedArray validates its input and then right-aligns the bytes in a new zeroed
 * array.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;

namespace FenbeRa
{
    public class RsaConverter
    {
        public static RSAParameters ConvertToRsaParameters(Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters privKey)
        {
            // ToByteArrayUnsigned drops leading zero bytes, so a component whose top byte is zero
            // comes out one or more bytes short; the widths are therefore taken from the modulus.
            // For a 2048-bit key the modulus is 256 bytes and the half width is 128, and an odd
            // length is rounded down.
            var modulusLength = privKey.Modulus.ToByteArrayUnsigned().Length;
            var halfModulusLength = modulusLength /2;

            return new RSAParameters
            {
                Modulus = privKey.Modulus.ToByteArrayUnsigned(),
                Exponent = privKey.PublicExponent.ToByteArrayUnsigned(),
                D = ToFixedSizeZeroPrefixedArray(privKey.Exponent.ToByteArrayUnsigned(), modulusLength),
                DP = ToFixedSizeZeroPrefixedArray(privKey.DP.ToByteArrayUnsigned(), halfModulusLength),
                DQ = ToFixedSizeZeroPrefixedArray(privKey.DQ.ToByteArrayUnsigned(), halfModulusLength),
                P = ToFixedSizeZeroPrefixedArray(privKey.P.ToByteArrayUnsigned(), halfModulusLength),
                Q = ToFixedSizeZeroPrefixedArray(privKey.Q.ToByteArrayUnsigned(), halfModulusLength),
                InverseQ = ToFixedSizeZeroPrefixedArray(privKey.QInv.ToByteArrayUnsigned(), halfModulusLength),
            };
        }

        public static byte[] ToFixedSizeZeroPrefixedArray(Byte[] source, int destinationSize)
        {
            ValidateArguments(source, destinationSize);

            return CopySourceToDestination(source, destinationSize);
        }

        private static byte[] CopySourceToDestination(byte[] source, int destinationSize)
        {
            var destination = new byte[destinationSize];
            // The gap is left as zeros at the front, so {0x01, 0x02} into size 4 gives {0, 0, 1,
            // 2}; equal lengths copy straight across.
            var prefixCount = destinationSize - source.Length;
            Array.Copy(source, 0, destination, prefixCount, source.Length);
            return destination;
        }

        private static void ValidateArguments(byte[] source, int destinationSize)
        {
            if (source == null)
                throw new NullReferenceException("source array is null");

            // A source longer than the destination throws rather than being truncated.
            if (source.Length > destinationSize)
                throw new ArgumentException("Cannot fit array of length " + source.Length + " into array of length " + destinationSize);
        }
    }
}
