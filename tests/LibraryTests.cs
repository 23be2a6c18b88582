/*
 * Tests the FenbeRa signing library against one password-protected .p12 that the Stubs
 * CertificateIssuer writes into a temp folder once and that every test reads. Logon and signature
 * documents are signed in two ways: in one call, or by signing the canonical bytes outside the
 * document and then setting the certificate and signature. Each result is base64-decoded and
 * checked with .NET's SignedXml instead of the library's own code. The PKCS#12 wrapper is loaded
 * from a file, a stream or BouncyCastle objects, and must reject a wrong password and a store
 * without a key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using FenbeRa;
using Org.BouncyCastle.Pkcs;
using Stubs;
using Xunit;

public class LibraryTests
{
    /// <summary>
    /// Static, so it is created once per test process; CreateDirectory does not fail on an existing
    /// folder, so later runs reuse it.
    /// </summary>
    private static readonly string KeyDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fenbera-tests")).FullName;
    /// <summary>
    /// Declared after KeyDir on purpose: static initializers run in textual order, so KeyDir is set
    /// before Issue uses it. Issue writes user_User Test.p12 and File.Create overwrites the file
    /// from an earlier run; "pw" is the password all tests open it with.
    /// </summary>
    private static readonly string P12File = CertificateIssuer.Issue(KeyDir, "user", "User Test", "pw");

    /// <summary>Decodes a signed document and checks its XML signature independently.</summary>
    public static string Verified(string base64Xml)
    {
        // PreserveWhitespace keeps the text exactly as signed; if whitespace were normalized on
        // load, the digests would no longer match and CheckSignature would fail.
        var xml = new XmlDocument { PreserveWhitespace = true };
        xml.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(base64Xml)));
        var signedXml = new SignedXml(xml);
        // Takes the first Signature element in the XML-DSig namespace; if there is none, the null
        // element makes LoadXml throw, which also fails the test.
        signedXml.LoadXml((XmlElement)xml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
        // Without arguments, CheckSignature verifies with the key in the signature's own KeyInfo,
        // so this proves the document was not changed and matches the embedded certificate, not
        // who issued that certificate.
        Assert.True(signedXml.CheckSignature());
        return xml.OuterXml;
    }

    /// <summary>
    /// Public so SiteTests can build the same expected values, which appear base64-encoded inside
    /// the signed documents.
    /// </summary>
    public static string B64(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    [Fact]
    public void LogonAndSignatureDocumentsSignedFromP12PassCheckSignature()
    {
        var p12 = new Pkcs12CorrectFormat(File.ReadAllBytes(P12File), "pw");

        var logon = new NemIDXmlLogon("MTIzNDU=", "Test SP");
        logon.ComputeAndSetSignatureAndSetSigningCertificate(p12.BouncyCert.GetEncoded(), p12.BouncyKey);
        // Wrapping the value in > and < makes it match only as the whole text of an element, not
        // as part of a longer value.
        Assert.Contains(">" + B64("Test SP") + "<", Verified(logon.GetXmlStringBase64()));
        Assert.Equal("openoces:signature", logon.GetXmlDocument().DocumentElement.Name);

        // The sign text is handed over already base64-encoded, and it must appear in that form in
        // the verified document.
        var signature = new NemIDSignatureText("MTIzNDU=", "Test SP", B64("Jeg skylder dig 100 kr"));
        signature.ComputeAndSetSignatureAndSetSigningCertificate(p12.BouncyCert.GetEncoded(), p12.BouncyKey);
        Assert.Contains(">" + B64("Jeg skylder dig 100 kr") + "<", Verified(signature.GetXmlStringBase64()));
    }

    [Fact]
    public void ExternalSignerSignsCanonicalBytesAndUnsignedDocumentCannotBeRead()
    {
        var p12 = new Pkcs12CorrectFormat(File.ReadAllBytes(P12File), "pw");
        var logon = new NemIDXmlLogon("MTIzNDU=", "Test SP");
        // Asking for the document before any signature is set throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => logon.GetXmlDocument());

        // The library only supplies the canonical bytes; signing them with SHA256withRSA outside
        // the library, then passing certificate and signature value back, must give a document
        // that verifies, so these bytes are exactly what the XML signature covers.
        byte[] toBeSigned = logon.GetCanonicalizedToBeSignedBytes();
        byte[] signatureValue = RsaSignature.GenerateSignatureFromAlgoName(toBeSigned, p12.BouncyKey, "SHA256withRSA");
        logon.SetSigningCertificateAndSignature(p12.BouncyCert.GetEncoded(), signatureValue);
        Verified(logon.GetXmlStringBase64());
    }

    [Fact]
    public void Pkcs12CarriesTheCertificateWithItsKeyAndRejectsBadStores()
    {
        var fromStream = new Pkcs12CorrectFormat(File.OpenRead(P12File), "pw");
        // Seed 32 gives a key whose D has a leading zero byte once padded, which Mono's CopyWithPrivateKey refused.
        var random = Org.BouncyCastle.Security.SecureRandom.GetInstance("SHA256PRNG", false);
        // With auto-seeding off and a fixed seed, this generator gives the same 1024-bit key on
        // every run, so the case the comment above describes is reproduced each time.
        random.SetSeed(32);
        var generator = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
        generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(random, 1024));
        var key = generator.GenerateKeyPair();
        // Built straight from a BouncyCastle certificate and private key instead of from .p12
        // bytes.
        var fromBouncy = new Pkcs12CorrectFormat(CertificateIssuer.NewCertificate("Padded Test", key), key.Private);
        // A signature made with each wrapper's private key must verify with its public key, which
        // shows that the key and the certificate belong together for both ways of building it.
        foreach (var p12 in new[] { fromStream, fromBouncy })
        {
            Assert.True(p12.Pkcs12.HasPrivateKey);
            byte[] data = Encoding.UTF8.GetBytes("data");
            byte[] signed = p12.Pkcs12.GetRSAPrivateKey().SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Assert.True(p12.Pkcs12.GetRSAPublicKey().VerifyData(data, signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        Assert.ThrowsAny<Exception>(() => new Pkcs12CorrectFormat(File.ReadAllBytes(P12File), "wrong"));

        // A store holding only a certificate and no key entry, saved under the correct password,
        // so that only the missing key can cause the failure.
        var certOnly = new Pkcs12StoreBuilder().Build();
        certOnly.SetCertificateEntry("cert", new X509CertificateEntry(fromStream.BouncyCert));
        var stream = new MemoryStream();
        certOnly.Save(stream, "pw".ToCharArray(), new Org.BouncyCastle.Security.SecureRandom());
        // ToArray returns the whole buffer even though Save left the stream position at the end.
        var error = Assert.ThrowsAny<Exception>(() => new Pkcs12CorrectFormat(stream.ToArray(), "pw"));
        Assert.Equal("Could not find a valid KeyEntry", error.Message);
    }

    [Fact]
    public void ToFixedSizeZeroPrefixedArrayPadsOnTheLeftAndRejectsTooLongSource()
    {
        // Shorter input is padded with zeros on the left: {1, 2} padded to 4 gives {0, 0, 1, 2}.
        Assert.Equal(new byte[] { 0, 0, 1, 2 }, RsaConverter.ToFixedSizeZeroPrefixedArray(new byte[] { 1, 2 }, 4));
        // A source longer than the requested size throws instead of being cut.
        Assert.Throws<ArgumentException>(() => RsaConverter.ToFixedSizeZeroPrefixedArray(new byte[] { 1, 2, 3 }, 2));
    }
}
