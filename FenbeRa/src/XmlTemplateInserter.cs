/*
 * Fills placeholder markers in a loaded document with base64 values by rewriting its serialized
 * text and reloading it, which keeps the same document object but replaces all of its nodes.
 */
using System;
using System.Xml;

namespace FenbeRa
{
    public class XmlTemplateInserter
    {
        public static void InsertSigningCertificate(XmlDocument xmlDoc, Byte[] signingCertificate)
        {
            InsertStringIntoXml(xmlDoc, "----cert1----", signingCertificate);
        }

        public static void InsertSignatureValue(XmlDocument xmlDoc, Byte[] signatureValue)
        {
            InsertStringIntoXml(xmlDoc, "----signaturevalue----", signatureValue);
        }

        public static void InsertObjectToBeSignedDigest(XmlDocument xmlDoc, Byte[] digest)
        {
            InsertStringIntoXml(xmlDoc, "----digestvalue----", digest);
        }

        public static void InsertPdfObjectDigestValue(XmlDocument xmlDoc, Byte[] digest)
        {
            InsertStringIntoXml(xmlDoc, "----pdfobjectdigestvalue----", digest);
        }

        /// <summary>
        /// Function to insert a byte[] into a base64 string in the xml.
        /// Only sets the value once
        /// </summary>
        private static void InsertStringIntoXml(XmlDocument xmlDoc, String searchString, Byte[] valueToInsert)
        {
            string xml = xmlDoc.OuterXml;
            if (!xml.Contains(searchString))
            {
                // A filled marker is gone from the text, so a second insert of the same value
                // lands here; each placeholder can therefore be set only once.
                throw new InvalidOperationException("Input Xml does not contain: " + searchString + ", or was already set");
            }
            // Replace fills every occurrence of the marker, not just the first.
            xmlDoc.LoadXml(xml.Replace(searchString, Convert.ToBase64String(valueToInsert)));
        }
    }
}
