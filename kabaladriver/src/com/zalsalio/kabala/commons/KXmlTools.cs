using System;
using System.IO;
using System.Xml;

namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// Reads and writes one element of an XML file by its path, such as "/kabala/driver/bootstart".
    /// </summary>
    public class KXmlTools
    {
        private static Object lockObj = new Object();

        /// <summary>
        /// The element's text, or "" when the file or the element is absent.
        /// </summary>
        public static string getElement(string xmlFilePath, string xpath)
        {
            lock (lockObj)
            {
                if (!File.Exists(xmlFilePath))
                {
                    return "";
                }
                XmlDocument doc = new XmlDocument();
                doc.Load(xmlFilePath);
                XmlNode node = doc.SelectSingleNode(xpath);
                return node == null ? "" : node.InnerText;
            }
        }

        /// <summary>
        /// Sets the element's text, creating the file and the elements of the path that are absent.
        /// </summary>
        public static void setElement(string xmlFilePath, string xpath, string value)
        {
            lock (lockObj)
            {
                XmlDocument doc = new XmlDocument();
                if (File.Exists(xmlFilePath))
                {
                    doc.Load(xmlFilePath);
                }
                else
                {
                    doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(xmlFilePath)));
                }
                XmlNode parent = doc;
                foreach (string name in xpath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    XmlNode child = parent.SelectSingleNode(name);
                    if (child == null)
                    {
                        child = parent.AppendChild(doc.CreateElement(name));
                    }
                    parent = child;
                }
                parent.InnerText = value == null ? "" : value;
                doc.Save(xmlFilePath);
            }
        }
    }
}
