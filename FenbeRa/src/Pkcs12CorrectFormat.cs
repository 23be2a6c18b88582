using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace FenbeRa
{
    /// <summary>
    /// Represents a Pkcs12 .p12 certificate
    /// </summary>
    public class Pkcs12CorrectFormat
    {
        /// <summary>
        /// The Pkcs12 certificate as a .NET X509Certificate2
        /// </summary>
        public X509Certificate2 Pkcs12 { get; private set; }

        /// <summary>
        /// The BouncyCastle certificate
        /// </summary>
        public X509Certificate BouncyCert { get; private set; }

        /// <summary>
        /// The BouncyCastle private key
        /// </summary>
        public AsymmetricKeyParameter BouncyKey { get; private set; }

        /// <summary>
        /// Creates a new instance of the Pkcs12CorrectFormat class
        /// </summary>
        /// <param name="certStore">.p12 file in form of a buffer array of bytes</param>
        /// <param name="password">password for the store</param>
        public Pkcs12CorrectFormat(Byte[] certStore, String password) : this(new MemoryStream(certStore), password)
        { }

        /// <summary>
        /// Creates a new instance of the Pkcs12CorrectFormat class
        /// </summary>
        /// <param name="certStore">.p12 file in form of a file input stream</param>
        /// <param name="password">password for the store</param>
        public Pkcs12CorrectFormat(Stream certStore, String password)
        {
            // ToCharArray throws on a null password. A wrong password makes Pkcs12Store throw as
            // the store is loaded.
            Pkcs12Store pkcs12Store = new Pkcs12Store(certStore, password.ToCharArray());
            AsymmetricKeyEntry keyEntry;
            X509CertificateEntry certEntry;
            // Only the first alias that holds a key is used. Any further keys in the store are
            // ignored.
            foreach (string alias in pkcs12Store.Aliases)
            {
                if (pkcs12Store.IsKeyEntry(alias))
                {
                    keyEntry = pkcs12Store.GetKey(alias);
                    certEntry = pkcs12Store.GetCertificate(alias);
                    BuildAndSetup(certEntry.Certificate, keyEntry.Key);
                    break;
                }
            }

            // Pkcs12 is only set by BuildAndSetup, so a null value here means no key entry was
            // found.
            if (Pkcs12 == null)
            {
                throw new Exception("Could not find a valid KeyEntry");
            }
        }

        /// <summary>
        /// Create a new instance of the Pkcs12CorrectFormat class
        /// </summary>
        /// <param name="bcCert">Certificate from the bouncy castle library</param>
        /// <param name="privateKey">Privatekey</param>
        public Pkcs12CorrectFormat(X509Certificate bcCert, AsymmetricKeyParameter privateKey)
        {
            BuildAndSetup(bcCert, privateKey);
        }

        /// <summary>
        /// Turns the BouncyCastle certificate and key into an X509Certificate2 that carries an RSA
        /// key in the machine key store.
        /// </summary>
        private void BuildAndSetup(X509Certificate bcCert, AsymmetricKeyParameter privateKey)
        {
            BouncyCert = bcCert;
            BouncyKey = privateKey;

            // Bouncy castle private key is not in the right format for .NET
            // reformats the bouncy castle bytes to .NET

            /* Create standart x509Certificate for use in .NET */
            var storeCert = new X509Certificate2(BouncyCert.GetEncoded(), "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);

            /* Create rsa key */
            var bcRSAKey = BouncyKey as RsaPrivateCrtKeyParameters;
            // The as-cast gives null for a key that is not RSA CRT. In that case the conversion
            // fails.
            RSAParameters rsaParams = RsaConverter.ConvertToRsaParameters(bcRSAKey);

            /* Use cspparams to elevate key to MachineKeySet */
            var cspParams = new CspParameters(24) { Flags = CspProviderFlags.UseMachineKeyStore, KeyContainerName = storeCert.Thumbprint };
            var rsaKey = new RSACryptoServiceProvider(cspParams);
            rsaKey.ImportParameters(rsaParams);

            /* Assign key to cert: CopyWithPrivateKey re-encodes the key from its zero-padded parts,
             * which Mono refuses for some keys, so the pair is loaded from a PKCS#12 blob instead */
            var keyStore = new Pkcs12StoreBuilder().Build();
            keyStore.SetKeyEntry(storeCert.Thumbprint, new AsymmetricKeyEntry(DotNetUtilities.GetRsaKeyPair(rsaKey).Private), new[] { new X509CertificateEntry(BouncyCert) });
            var keyStream = new MemoryStream();
            keyStore.Save(keyStream, new char[0], new SecureRandom());
            storeCert = new X509Certificate2(keyStream.ToArray(), "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);

            /* Assign local variable */
            Pkcs12 = storeCert;
        }
    }
}
