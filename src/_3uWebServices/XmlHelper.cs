/*
 * Reads and edits a small XML settings file by XPath. Each static method loads the file again,
 * selects one node with SelectSingleNode, reads or changes it, and saves changes back, so no
 * document is kept between calls. Exceptions are swallowed: reads then return "" and writes return
 * false. getXml creates the empty Root skeleton that Insert then fills.
 */
using System.Xml;

namespace _3uWebServices
{
    public class XmlHelper
    {
        public XmlHelper()
        {
            //空构造函数
        }

        /// <summary>
        /// With an empty attribute it returns the node's inner text, and otherwise that attribute's
        /// value. A missing node or attribute throws inside the try and gives "".
        /// </summary>
        public static string Read(string path, string node, string attribute)
        {
            string strValue = "";
            try
            {
                var doc = new XmlDocument();
                doc.Load(path);
                var xn = doc.SelectSingleNode(node);
                if (attribute.Equals(""))
                {
                    strValue = xn.InnerText;
                }
                else
                {
                    strValue = xn.Attributes[attribute].Value;
                }
            }
            catch
            {

            }
            return strValue;
        }

        /// <summary>
        /// 读取节点文本
        /// </summary>
        /// <param name="path"></param>
        /// <param name="node"></param>
        /// <param name="element"></param>
        /// <returns></returns>
        public static string Readelement(string path, string node, string element)
        {
            // Reads the text of node/element; for example, "/Root/Config" and "service" select
            // /Root/Config/service. Returns "" when that element is absent.
            string strValue = "";
            try
            {
                var doc = new XmlDocument();
                doc.Load(path);
                strValue = doc.SelectSingleNode(node + "/" + element).InnerText;
            }
            catch
            {

            }
            return strValue;
        }

        /// <summary>
        /// When element is set, appends a new child holding value as text or as the named
        /// attribute, so repeated calls create duplicates. When element is empty, it sets the
        /// attribute on the node itself. When both are empty nothing changes, yet the file is saved
        /// and true is returned.
        /// </summary>
        public static bool Insert(string path, string node, string element, string attribute, string value)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(path);
                XmlNode xn = doc.SelectSingleNode(node);
                if (element.Equals(""))
                {
                    if (!attribute.Equals(""))
                    {
                        var xe = (XmlElement)xn;
                        xe.SetAttribute(attribute, value);
                    }
                }
                else
                {
                    var xe = doc.CreateElement(element);
                    if (attribute.Equals(""))
                    {
                        xe.InnerText = value;
                    }
                    else
                    {
                        xe.SetAttribute(attribute, value);
                    }
                    xn.AppendChild(xe);
                }
                doc.Save(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the node's inner text, or sets one attribute when attribute is given. Returns
        /// false when the node is missing.
        /// </summary>
        public static bool Update(string path, string node, string attribute, string value)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(path);
                XmlNode xn = doc.SelectSingleNode(node);
                var xe = (XmlElement)xn;
                if (attribute.Equals(""))
                {
                    xe.InnerText = value;
                }
                else
                {
                    xe.SetAttribute(attribute, value);
                }
                doc.Save(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With an empty attribute it removes the first node matching the path from its parent, and
        /// otherwise removes just that attribute. Returns false when the node does not exist.
        /// </summary>
        public static bool Delete(string path, string node, string attribute)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(path);
                XmlNode xn = doc.SelectSingleNode(node);
                var xe = (XmlElement)xn;
                if (attribute.Equals(""))
                {
                    xn.ParentNode.RemoveChild(xn);
                }
                else
                {
                    xe.RemoveAttribute(attribute);
                }
                doc.Save(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 创建XML文档
        /// </summary>
        /// <param name="path">路径</param>
        /// <returns></returns>
        public static bool getXml(string path)
        {
            // Overwrites path with a UTF-8 declaration and an empty Root element. Returns false
            // when the file cannot be written.
            bool result = true;
            try
            {
                var doc = new XmlDocument();
                XmlDeclaration xn = doc.CreateXmlDeclaration("1.0", "utf-8", null);             
                doc.AppendChild(xn);
                XmlElement root = doc.CreateElement("Root");
                doc.AppendChild(root);
                doc.Save(path);
            }
            catch
            {
                result = false;
            }
            return result;
        }
    }



}
