// Part of a small replacement, written for this project, for the XMPP client library that
// src/XMPPClient.cs was written against: the stanzas and helpers that XMPPClient and XMPPRoom use.
using System;
using System.Xml;
using XMPP.Xml.Dom;

namespace XMPP.protocol.client
{
    public enum MessageType
    {
        normal,
        chat,
        groupchat,
        headline,
        error,
    }

    public enum PresenceType
    {
        available,
        unavailable,
        subscribe,
        subscribed,
        unsubscribe,
        unsubscribed,
        probe,
        error,
    }

    public delegate void MessageHandler(object sender, Message msg);
    public delegate void PresenceHandler(object sender, Presence pres);

    public class Message : Element
    {
        public Message() : base("message")
        {
        }

        internal Message(XmlElement node) : base(node)
        {
        }

        public string Body
        {
            get
            {
                XmlElement body = node["body", "jabber:client"];
                return body == null ? null : body.InnerText;
            }
            set
            {
                XmlElement body = node["body", "jabber:client"];
                if (body == null)
                {
                    body = (XmlElement)node.AppendChild(node.OwnerDocument.CreateElement("body", "jabber:client"));
                }
                body.InnerText = value;
            }
        }

        public MessageType Type
        {
            get
            {
                return GetTypeAttribute(MessageType.normal);
            }
            set
            {
                node.SetAttribute("type", value.ToString());
            }
        }

        public Jid To
        {
            get
            {
                return GetJid("to");
            }
            set
            {
                node.SetAttribute("to", value.ToString());
            }
        }

        public Jid From
        {
            get
            {
                return GetJid("from");
            }
        }
    }

    public class Presence : Element
    {
        internal Presence(XmlElement node) : base(node)
        {
        }

        public PresenceType Type
        {
            get
            {
                return GetTypeAttribute(PresenceType.available);
            }
        }

        public Jid From
        {
            get
            {
                return GetJid("from");
            }
        }
    }
}

namespace XMPP.protocol.iq.register
{
    public delegate void RegisterEventHandler(object sender, RegisterEventArgs args);

    /// <summary>
    /// Raised when the server's registration form arrives; the connection fills it in itself.
    /// </summary>
    public class RegisterEventArgs : EventArgs
    {
    }
}

namespace XMPP.protocol.iq.disco
{
}

namespace XMPP.protocol.x.muc
{
    /// <summary>
    /// Enters and leaves multi-user chat rooms (XEP-0045) by sending presence to room/nickname.
    /// </summary>
    public class MucManager
    {
        private readonly XmppClientConnection connection;

        public MucManager(XmppClientConnection connection)
        {
            this.connection = connection;
        }

        public void JoinRoom(Jid room, string nickname)
        {
            Element presence = RoomPresence(room, nickname);
            presence.node.AppendChild(presence.node.OwnerDocument.CreateElement("x", "http://jabber.org/protocol/muc"));
            connection.Send(presence);
        }

        public void LeaveRoom(Jid room, string nickname)
        {
            Element presence = RoomPresence(room, nickname);
            presence.node.SetAttribute("type", "unavailable");
            connection.Send(presence);
        }

        private static Element RoomPresence(Jid room, string nickname)
        {
            Element presence = new Element("presence");
            presence.node.SetAttribute("to", room.User + "@" + room.Server + "/" + nickname);
            return presence;
        }
    }
}
