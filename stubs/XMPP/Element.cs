// Part of a small replacement, written for this project, for the XMPP client library that
// src/XMPPClient.cs was written against: an XML element of the stream, kept as a System.Xml node.
using System;
using System.Xml;

namespace XMPP.Xml.Dom
{
    public class Element
    {
        internal readonly XmlElement node;

        internal Element(XmlElement node)
        {
            this.node = node;
        }

        internal Element(string name)
        {
            node = new XmlDocument().CreateElement(name, "jabber:client");
        }

        public string Value
        {
            get
            {
                return node.InnerText;
            }
        }

        public string InnerXml
        {
            get
            {
                return node.InnerXml;
            }
        }

        public string Namespace
        {
            get
            {
                return node.NamespaceURI;
            }
        }

        public XmlNodeList ChildNodes
        {
            get
            {
                return node.ChildNodes;
            }
        }

        internal string GetAttribute(string name)
        {
            return node.HasAttribute(name) ? node.GetAttribute(name) : null;
        }

        /// <summary>
        /// The type attribute as a value of T; a missing or unknown type gives the fallback.
        /// </summary>
        internal T GetTypeAttribute<T>(T fallback) where T : struct
        {
            string type = GetAttribute("type");
            T value;
            return type != null && Enum.TryParse(type, false, out value) ? value : fallback;
        }

        internal Jid GetJid(string name)
        {
            string jid = GetAttribute(name);
            return jid == null ? null : new Jid(jid);
        }

        public override string ToString()
        {
            return node.OuterXml;
        }
    }
}
