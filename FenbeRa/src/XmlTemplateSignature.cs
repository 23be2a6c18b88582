/*
 * Builds the unsigned signature XML from a base64 UTF-8 template. It requires a challenge, logonto
 * and base64 sign text, and replaces each text marker with its value or with one of the strategy's
 * algorithm identifiers.
 */
using System;
using System.Text;

namespace FenbeRa
{
    /// <summary>
    /// Represents a signature xml template
    /// </summary>
    public class XmlTemplateSignature
    {
        // To be replaced tags
        private const string ChallengeTag = "----challenge----";
        private const string LogontoTag = "----logonto----";
        private const string SignatureMethodTag = "----signaturemethod----";
        private const string DigestMethodTag = "----digestmethod----";
        private const string SigntextTag = "----signtext----";

        /// <summary>
        /// Stored encoded and decoded by TemplateString on each read, so a malformed value only
        /// fails when the template is built.
        /// </summary>
        private readonly string xmlTemplateBase64;
        private readonly AlgorithmStrategy algostrat;
        /// <summary>
        /// Creates a new instance of the XmlTemplateSignature
        /// </summary>
        /// <param name="templateXmlBase64">The base64 encoded template</param>
        public XmlTemplateSignature(string templateXmlBase64, AlgorithmStrategy algorithmStrategy)
        {
            this.xmlTemplateBase64 = templateXmlBase64;
            this.algostrat = algorithmStrategy;
        }

        public String TemplateString
        {
            get
            {
                var decoded = Convert.FromBase64String(xmlTemplateBase64);
                return new UTF8Encoding().GetString(decoded);
            }
        }

        /// <summary>
        /// Function to get the non-signed xml
        /// </summary>
        public string GetNonSignedTemplate(string challenge, string logonto, string signedTextBase64)
        {
            // The checks run in the order logonto, sign text, challenge, so only the first missing
            // value is reported; each throws NullReferenceException for null or empty.
            if (String.IsNullOrEmpty(logonto))
            {
                throw new NullReferenceException("logonto");
            }
            if (String.IsNullOrEmpty(signedTextBase64))
            {
                throw new NullReferenceException("signedTextBase64");
            }
            if (String.IsNullOrEmpty(challenge))
            {
                throw new NullReferenceException("challenge");
            }
            // Only logonto is encoded here, so "abc" becomes "YWJj"; the challenge goes in
            // unchanged.
            var b64logonto = Convert.ToBase64String(new UTF8Encoding().GetBytes(logonto));
            var template = TemplateString.Replace(ChallengeTag, challenge);
            template = template.Replace(LogontoTag, b64logonto);
            // The sign text is already base64 from the caller and is inserted without re-encoding.
            template = template.Replace(SigntextTag, signedTextBase64);
            template = template.Replace(SignatureMethodTag, algostrat.GetSignatureMethodAlgorithm());
            // Each Replace fills every occurrence of its marker, and a marker absent from the
            // template is left alone without error.
            template = template.Replace(DigestMethodTag, algostrat.GetDigestMethodAlgorithm());
            return template;
        }
    }
}
