/*
 * Creates a fresh namespace manager with its own NameTable, mapping the ds prefix to the XML-DSig
 * namespace and the openoces prefix for XPath lookups.
 */
using System.Xml;

namespace FenbeRa
{
    public class OcesXmlNamespaceManager
    {
        public static XmlNamespaceManager Create()
        {
            var mgr = new XmlNamespaceManager(new NameTable());
            mgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            mgr.AddNamespace("openoces", "http://www.openoces.org/2006/07/signature#");
            return mgr;
        }
    }
}
