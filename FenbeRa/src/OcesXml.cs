using System;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Crypto;

namespace FenbeRa
{
    /// <summary>
    /// Base for the logon and signature documents. Callers compute the digest, then sign
    /// SignedInfo, then insert the signature value and the certificate; only after both are set can
    /// the document be read.
    /// </summary>
    public class OcesXml
    {
        #region Fields

        /// <summary>
        /// These stay null until the matching value has been written into the XML, and
        /// AssertXmlFinished checks them to tell a finished document from one still holding
        /// placeholders.
        /// </summary>
        protected byte[] SignatureBytes = null;
        protected byte[] SigningCertificateBytes = null;
        protected XmlDocument XMLDoc;
        protected XmlNamespaceManager Nsmgr;
        protected IDigest HashAlgo;
        /// <summary>
        /// Set once the Object digest is in place. Inserting the digest consumes its placeholder,
        /// so a second insertion would throw.
        /// </summary>
        private bool objTagCreated = false;

        #endregion Fields

        /// <summary>
        /// Function to add the signature and signing certiciate to the final document
        /// </summary>
        /// <param name="certificateBytes">certificate, of the entity that has signed</param>
        /// <param name="privateKey">Privat key from .p12 file</param>
        public void ComputeAndSetSignatureAndSetSigningCertificate(byte[] certificateBytes,
            Org.BouncyCastle.Crypto.AsymmetricKeyParameter privateKey)
        {
            // Computing these bytes also inserts the Object digest first, so the signature covers
            // SignedInfo with its real DigestValue.
            byte[] bytesToSign = GetCanonicalizedToBeSignedBytes();
            // HashAlgo is shared with the Object digest computation. The signer only uses it after
            // that digest is finished.
            byte[] signature = RsaSignature.GenerateDigestedPkcs1RsaSignature(bytesToSign, privateKey,
                HashAlgo);

            SetSignatureValue(signature);
            SetSigningCertificate(certificateBytes);
        }

        /// <summary>
        /// Function to add the signature and signing certiciate to the final document
        /// </summary>
        /// <param name="signingCertificate">certificate, of the entity that has signed</param>
        /// <param name="signature">Signature to place as the signature value</param>
        public void SetSigningCertificateAndSignature(byte[] signingCertificate, byte[] signature)
        {
            SetSignatureValue(signature);
            SetSigningCertificate(signingCertificate);
        }


        /// <returns>The Signed or Logon xml document</returns>
        public XmlDocument GetXmlDocument()
        {
            // Throws until both the signature value and the certificate have been inserted.
            AssertXmlFinished();
            return XMLDoc;
        }

        /// <summary>
        /// Function to get the xml document
        /// </summary>
        /// <returns>the xml document in base64</returns>
        public string GetXmlStringBase64()
        {
            AssertXmlFinished();

            // The XML is encoded as UTF-8 before base64, so the receiver must decode it with the
            // same encoding.
            return Convert.ToBase64String(new UTF8Encoding().GetBytes(XMLDoc.OuterXml));
        }

        #region XML-handling Functions

        /// <summary>
        /// Function to check if all variables is set in the signature/logon xml
        /// </summary>
        private void AssertXmlFinished()
        {
            if (SignatureBytes == null)
            {
                throw new InvalidOperationException("SignatureBytes not set");
            }
            if (SigningCertificateBytes == null)
            {
                throw new InvalidOperationException("SigningCertificate not set");
            }
        }
        /// <summary>
        /// Function to get the xml bytes
        /// </summary>
        /// <returns>Canonicalized toBeSigned-bytes. Remember to call this function AFTER all other functions have been run</returns>
        public byte[] GetCanonicalizedToBeSignedBytes()
        {
            // This must run before SignedInfo is canonicalized, because the DigestValue inside
            // SignedInfo is part of the signed bytes.
            ComputeObjectDigests();
            return XmlNodeTransforms.GetDsigC14NTransform(XMLDoc.SelectSingleNode(@"//ds:SignedInfo", Nsmgr));
        }

        /// <summary>
        /// Function to set the signaturevalue
        /// </summary>
        protected void SetSignatureValue(byte[] signatureValueBytes)
        {
            // Each insertion reloads XMLDoc from text, so any node reference held from before the
            // call no longer belongs to the document.
            XmlTemplateInserter.InsertSignatureValue(XMLDoc, signatureValueBytes);
            SignatureBytes = signatureValueBytes;
        }

        /// <summary>
        /// Function to set the signingcertificate
        /// </summary>
        protected void SetSigningCertificate(byte[] certBytes)
        {
            XmlTemplateInserter.InsertSigningCertificate(XMLDoc, certBytes);
            SigningCertificateBytes = certBytes;
        }

        /// <summary>
        /// Function to compute the object tag digests
        /// </summary>
        protected void ComputeObjectTagDigest()
        {
            // The Object element is the one the template's Reference points at, and its canonical
            // form is what gets digested.
            var objNode = XMLDoc.SelectSingleNode(@"//ds:Object", Nsmgr);

            byte[] bytesToDigest = XmlNodeTransforms.GetDsigC14NTransform(objNode);

            byte[] digest = new byte[HashAlgo.GetDigestSize()];
            // Reset clears any state the shared digest carries from an earlier use before it is
            // reused here.
            HashAlgo.Reset();
            HashAlgo.BlockUpdate(bytesToDigest, 0, bytesToDigest.Length);
            HashAlgo.DoFinal(digest, 0);

            XmlTemplateInserter.InsertObjectToBeSignedDigest(XMLDoc, digest);
        }

        /// <summary>
        /// Function to compute the object tag digest
        /// </summary>
        protected virtual void ComputeObjectDigests()
        {
            // Guards against a second call: the digest placeholder is gone after the first
            // insertion, and inserting again would throw.
            if (objTagCreated)
                return;

            ComputeObjectTagDigest();

            objTagCreated = true;
        }

        #endregion XML-handling Functions
    }
}
