/*
 * Builds an unsigned signature document. It takes the hash from the strategy, fills the signature
 * template with the challenge, logonto and base64 sign text, and loads the result with whitespace
 * preserved on the namespace manager's NameTable.
 */
using System.Security.Cryptography.Xml;
using System.Xml;

namespace FenbeRa
{
    public class OcesXmlSignature : OcesXml
    {
        public OcesXmlSignature(string challenge, string logonto, string signtextBase64, string signatureTemplate, AlgorithmStrategy algoStrategy)
        {
            HashAlgo = algoStrategy.GetHashAlgorithm();
            Nsmgr = OcesXmlNamespaceManager.Create();
            var template = new XmlTemplateSignature(signatureTemplate, algoStrategy);
            XMLDoc = new XmlDocument(Nsmgr.NameTable)
            {
                PreserveWhitespace = true
            };
            XMLDoc.LoadXml(template.GetNonSignedTemplate(challenge, logonto, signtextBase64));
        }
    }
}
