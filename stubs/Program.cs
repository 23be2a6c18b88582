// Stand-in for the two parties outside this project: the service provider (SP) that sends the
// site its signed request parameters, and the certificate issuer that hands out users' .p12 files.
// It makes real keys, certificates, digests and signatures; nothing is canned.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Stubs
{
    /// <summary>
    /// Service provider: makes the parameters JSON of a login or a sign request, signed with a
    /// certificate it makes for itself.
    /// </summary>
    public class ServiceProvider
    {
        private readonly AsymmetricCipherKeyPair key = CertificateIssuer.NewKey();
        private readonly X509Certificate cert;
        private readonly string name;

        public ServiceProvider(string name)
        {
            this.name = name;
            cert = CertificateIssuer.NewCertificate(name, key);
        }

        public JObject Login(long unixTime)
        {
            return Request("login", unixTime, null);
        }

        /// <param name="format">text, html, xml or pdf</param>
        /// <param name="transformation">the XSLT for format xml, else null</param>
        public JObject Sign(long unixTime, byte[] signtext, string format, string transformation)
        {
            var extra = new Dictionary<string, string>
            {
                { "signtext", Convert.ToBase64String(signtext) },
                { "signtext_format", format }
            };
            if (transformation != null)
                extra["signtext_transformation"] = B64(transformation);
            return Request("sign", unixTime, extra);
        }

        /// <summary>Sets params_digest and digest_signature over the other parameters.</summary>
        public JObject Seal(JObject parameters)
        {
            parameters.Remove("params_digest");
            parameters.Remove("digest_signature");
            var sorted = new SortedDictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var entry in parameters)
                sorted.Add(entry.Key, entry.Value.ToString());
            var normalized = new StringBuilder();
            foreach (var entry in sorted)
                normalized.Append(entry.Key + entry.Value);
            byte[] bytes = Encoding.UTF8.GetBytes(normalized.ToString());

            parameters["params_digest"] = Convert.ToBase64String(SHA256.Create().ComputeHash(bytes));
            ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(true, key.Private);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            parameters["digest_signature"] = Convert.ToBase64String(signer.GenerateSignature());
            return parameters;
        }

        private JObject Request(string clientflow, long unixTime, Dictionary<string, string> extra)
        {
            var parameters = new JObject
            {
                ["clientflow"] = clientflow,
                ["timestamp"] = B64(unixTime.ToString()),
                ["requestissuer"] = B64(name),
                ["sp_cert"] = Convert.ToBase64String(cert.GetEncoded())
            };
            if (extra != null)
                foreach (var entry in extra)
                    parameters[entry.Key] = entry.Value;
            return Seal(parameters);
        }

        public static long UnixNow()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static string B64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }

    /// <summary>Certificate issuer: writes a user's .p12 with a new RSA key and certificate.</summary>
    public static class CertificateIssuer
    {
        public static string Issue(string keypath, string username, string commonName, string password)
        {
            var key = NewKey();
            var store = new Pkcs12StoreBuilder().Build();
            var entry = new X509CertificateEntry(NewCertificate(commonName, key));
            store.SetKeyEntry(commonName, new AsymmetricKeyEntry(key.Private), new[] { entry });
            string file = Path.Combine(keypath, username + "_" + commonName + ".p12");
            using (var stream = File.Create(file))
                store.Save(stream, password.ToCharArray(), new SecureRandom());
            return file;
        }

        public static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        public static X509Certificate NewCertificate(string commonName, AsymmetricCipherKeyPair key)
        {
            var name = new X509Name("CN=" + commonName);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(2));
            generator.SetPublicKey(key.Public);
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private));
        }
    }

    public static class Program
    {
        private const string Usage = "usage: stubs login SPNAME\n"
            + "       stubs sign SPNAME text|html|xml|pdf FILE|TEXT [XSLTFILE]\n"
            + "       stubs issue KEYPATH USERNAME COMMONNAME PASSWORD";

        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "login")
            {
                Console.WriteLine(new ServiceProvider(args[1]).Login(ServiceProvider.UnixNow()).ToString());
            }
            else if ((args.Length == 4 || args.Length == 5) && args[0] == "sign")
            {
                byte[] signtext = File.Exists(args[3]) ? File.ReadAllBytes(args[3]) : Encoding.UTF8.GetBytes(args[3]);
                string transformation = args.Length == 5 ? File.ReadAllText(args[4]) : null;
                Console.WriteLine(new ServiceProvider(args[1]).Sign(ServiceProvider.UnixNow(), signtext, args[2], transformation).ToString());
            }
            else if (args.Length == 5 && args[0] == "issue")
            {
                Console.WriteLine(CertificateIssuer.Issue(args[1], args[2], args[3], args[4]));
            }
            else
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            return 0;
        }
    }
}
