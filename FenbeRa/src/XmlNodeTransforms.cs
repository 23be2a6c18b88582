/*
 * Serializes a node and its subtree to UTF-8 and runs the bytes through inclusive XML
 * canonicalization without comments, returning the canonical bytes that are digested or signed.
 */
using System.IO;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace FenbeRa
{
    public class XmlNodeTransforms
    {
        
        public static byte[] GetDsigC14NTransform(XmlNode node)
        {
            var xoReader = new XmlNodeReader(node);
            var objStream = new MemoryStream();
            var xTW = new XmlTextWriter(objStream, Encoding.UTF8);
            xTW.WriteNode(xoReader, false);
            xTW.Flush();
            // Rewinds after writing so the transform reads the serialized node from its start.
            objStream.Position = 0;

            var xDTran = new XmlDsigC14NTransform();
            xDTran.LoadInput(objStream);
            var outputStream = (Stream)xDTran.GetOutput();
            
            byte[] toFinalSignBytes = new byte[outputStream.Length];
            outputStream.Read(toFinalSignBytes, 0, toFinalSignBytes.Length);
            
            return toFinalSignBytes;
        }
    }
}
