/*
 * Builds an unsigned logon document. It takes the hash from the strategy, fills the logon template
 * with the challenge and logonto, and loads the result with whitespace preserved so the base class
 * can digest and sign it.
 */
using System.Xml;

namespace FenbeRa
{
    public class OcesXmlLogon : OcesXml
    {
        public OcesXmlLogon(string challenge, string logonto, string logonTemplate, AlgorithmStrategy algoStrat)
        {
            HashAlgo = algoStrat.GetHashAlgorithm();
            Nsmgr = OcesXmlNamespaceManager.Create();
            var template = new XmlTemplateLogon(logonTemplate, algoStrat);
            XMLDoc = new XmlDocument(Nsmgr.NameTable)
            {
                PreserveWhitespace = true
            };
            XMLDoc.LoadXml(template.GetNonSignedTemplate(challenge, logonto));
        }
    }
}
