/*
 * Builds the unsigned logon XML by decoding a base64 UTF-8 template and replacing its text markers
 * with the challenge, the encoded logonto, a generated sign text and the strategy's algorithm
 * identifiers.
 */
using System;
using System.Text;

namespace FenbeRa
{
    /// <summary>
    /// Represents the logon xml template
    /// </summary>
    public class XmlTemplateLogon
    {
        // To be replaced tags
        private const string SignatureMethodTag = "----signaturemethod----";
        private const string DigestMethodTag = "----digestmethod----";
        private const string ChallengeTag = "----challenge----";
        private const string LogontoTag = "----logonto----";
        private const string SigntextTag = "----signtext----";

        /// <summary>
        /// Kept encoded; TemplateString decodes it again on every read.
        /// </summary>
        private readonly string xmlTemplateBase64;
        private readonly AlgorithmStrategy algostrat;
        /// <summary>
        /// Creates a new instance of the XmlTemplateLogon
        /// </summary>
        /// <param name="templateXmlBase64">The base64 encoded template</param>
        public XmlTemplateLogon(string templateXmlBase64, AlgorithmStrategy algorithmStrategy)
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
        /// Function to populate a xml template
        /// </summary>
        public string GetNonSignedTemplate(string challenge, string logonto)
        {
            if (String.IsNullOrEmpty(logonto))
            {
                // A null or empty logonto is rejected with NullReferenceException; the challenge
                // is not checked here.
                throw new NullReferenceException("logonto");
            }
            // Logonto goes in as base64 of its UTF-8 bytes, so "abc" becomes "YWJj", while the
            // challenge is inserted as given.
            var b64logonto = Convert.ToBase64String(new UTF8Encoding().GetBytes(logonto));
            var template = TemplateString.Replace(ChallengeTag, challenge);
            template = template.Replace(LogontoTag, b64logonto);

            //Standard text, does nothing, but is mandatory
            var signingText = "Dalmelin Logon " + DateTime.Now; 
            // The text carries the current local time, so its content varies between calls.
            var signtextB64 = Convert.ToBase64String(new UTF8Encoding().GetBytes(signingText));
            template = template.Replace(SigntextTag, signtextB64);

            // The algorithm identifiers are filled last, from the strategy given to the
            // constructor.
            template = template.Replace(SignatureMethodTag, algostrat.GetSignatureMethodAlgorithm());
            template = template.Replace(DigestMethodTag, algostrat.GetDigestMethodAlgorithm());
            return template;
        }
    }
}
