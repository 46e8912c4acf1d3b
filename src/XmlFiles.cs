/*
 * Loads an XML file in its constructor and adds XPath helpers. GetNodeValue yields empty text for
 * a missing node, while GetNodeList needs the node to exist.
 */
using System;
using System.Xml;

namespace AutoUpdate
{
    /// <summary>
    /// 从文件加载的 XML 文档
    /// </summary>
    public class XmlFiles : XmlDocument
    {
        public XmlFiles(String xmlFile)
        {
            // A missing or malformed file makes Load, and so the constructor, throw.
            Load(xmlFile);
        }

        /// <summary>
        /// 取节点的文本，节点不存在时为空
        /// </summary>
        public String GetNodeValue(String xpath)
        {
            XmlNode node = SelectSingleNode(xpath);
            return node == null ? String.Empty : node.InnerText;
        }

        /// <summary>
        /// 取节点的子节点
        /// </summary>
        public XmlNodeList GetNodeList(String xpath)
        {
            return SelectSingleNode(xpath).ChildNodes;
        }
    }
}
