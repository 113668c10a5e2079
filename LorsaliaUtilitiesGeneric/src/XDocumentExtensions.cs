using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Lorsalia.Utilities.Generic
{
    public static class XDocumentExtensions
    {
        /// <summary>
        /// Saves the document to the file as indented UTF-8 (no byte order mark), whatever its
        /// declaration says.
        /// </summary>
        public static void SaveUtf8(this XDocument doc, string path)
        {
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                doc.Save(writer);
            }
        }
    }
}
