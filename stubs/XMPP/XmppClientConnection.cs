// A small replacement, written for this project, for the XMPP client library that
// src/XMPPClient.cs was written against, which no package registry here serves. It talks real XMPP
// (RFC 6120/6121) over TCP: in-band registration (XEP-0077), SASL PLAIN, resource binding, the
// roster request and initial presence, then messages and presences. Each connection runs on a
// thread of its own, and every event is raised there.
using System;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using UnityEngine;
using XMPP.Xml.Dom;
using XMPP.protocol.client;
using XMPP.protocol.iq.register;

namespace XMPP
{
    public delegate void ObjectHandler(object sender);
    public delegate void ErrorHandler(object sender, Exception ex);
    public delegate void XmppElementHandler(object sender, Element e);
    public delegate void XmppConnectionStateHandler(object sender, XmppConnectionState state);

    public enum XmppConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Registering,
        Authenticating,
        Binding,
        SessionStarted,
    }

    /// <summary>
    /// user@server/resource. User and server are kept in lower case, as XMPP compares them
    /// without case.
    /// </summary>
    public class Jid
    {
        public Jid(string jid)
        {
            int slash = jid.IndexOf('/');
            if (slash >= 0)
            {
                Resource = jid.Substring(slash + 1);
                jid = jid.Substring(0, slash);
            }
            int at = jid.IndexOf('@');
            if (at >= 0)
            {
                User = jid.Substring(0, at).ToLower();
            }
            Server = jid.Substring(at + 1).ToLower();
        }

        public string User { get; private set; }
        public string Server { get; private set; }
        public string Resource { get; private set; }

        public override string ToString()
        {
            return (User == null ? "" : User + "@") + Server + (Resource == null ? "" : "/" + Resource);
        }
    }

    public class XmppClientConnection
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string Resource { get; set; }
        public bool RegisterAccount { get; set; }
        public bool debug;

        public event ObjectHandler OnLogin;
        public event ObjectHandler OnClose;
        public event ObjectHandler OnRosterEnd;
        public event ObjectHandler OnBinded;
        public event ObjectHandler OnRegistered;
        public event RegisterEventHandler OnRegisterInformation;
        public event XmppConnectionStateHandler OnXmppConnectionStateChanged;
        public event MessageHandler OnMessage;
        public event PresenceHandler OnPresence;
        public event ErrorHandler OnError;
        public event XmppElementHandler OnAuthError;
        public event XmppElementHandler OnBindError;
        public event ErrorHandler OnSocketError;
        public event XmppElementHandler OnStreamError;
        public event XmppElementHandler OnRegisterError;

        /// <summary>
        /// One TCP stream. Close() or a new Open() replaces it, and a replaced one raises nothing
        /// more.
        /// </summary>
        private class Session
        {
            public readonly TcpClient tcp = new TcpClient();
            public NetworkStream stream;
            public XmlReader reader;
            public bool authenticated;
        }

        private readonly object sync = new object();
        private Session current;

        /// <summary>
        /// Does nothing unless disconnected; otherwise returns at once and connects on a new thread.
        /// </summary>
        public void Open()
        {
            Session session;
            lock (sync)
            {
                if (current != null)
                {
                    return;
                }
                session = current = new Session();
            }
            SetState(session, XmppConnectionState.Connecting);
            Thread thread = new Thread(delegate() { Run(session); });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Ends the stream, closes the socket and raises OnClose before it returns; does nothing on
        /// a closed connection.
        /// </summary>
        public void Close()
        {
            Session session = current;
            if (session != null && End(session))
            {
                OnClose?.Invoke(this);
            }
        }

        public void Send(Element element)
        {
            Session session = current;
            if (session == null || session.stream == null)
            {
                return;
            }
            try
            {
                Write(session, element.ToString());
            }
            catch (Exception ex)
            {
                if (End(session))
                {
                    OnSocketError?.Invoke(this, ex);
                }
            }
        }

        private bool Live(Session session)
        {
            lock (sync)
            {
                return current == session;
            }
        }

        private void SetState(Session session, XmppConnectionState state)
        {
            if (Live(session))
            {
                OnXmppConnectionStateChanged?.Invoke(this, state);
            }
        }

        /// <summary>
        /// Ends the session once, sending the end of stream when it can: false when it had ended or
        /// been replaced already.
        /// </summary>
        private bool End(Session session)
        {
            lock (sync)
            {
                if (current != session)
                {
                    return false;
                }
                current = null;
            }
            try
            {
                Write(session, "</stream:stream>");
            }
            catch (Exception)
            {
            }
            session.tcp.Close();
            OnXmppConnectionStateChanged?.Invoke(this, XmppConnectionState.Disconnected);
            return true;
        }

        private void Write(Session session, string xml)
        {
            if (debug) Debug.Log("SEND: " + xml);
            byte[] bytes = Encoding.UTF8.GetBytes(xml);
            lock (session)
            {
                session.stream.Write(bytes, 0, bytes.Length);
            }
        }

        private void Run(Session session)
        {
            try
            {
                session.tcp.Connect(Server, Port);
                session.stream = session.tcp.GetStream();
                SetState(session, XmppConnectionState.Connected);
                OpenStream(session);
                XmlElement node;
                while ((node = ReadStanza(session.reader)) != null)
                {
                    Handle(session, node);
                }
                if (End(session))
                {
                    OnClose?.Invoke(this);
                }
            }
            catch (XmlException ex)
            {
                // The socket's end mid-stream also throws XmlException: only XML that could still
                // be read after it is reported as unreadable.
                bool ended = false;
                try
                {
                    ended = session.tcp.Client.Poll(0, SelectMode.SelectRead) && session.tcp.Client.Available == 0;
                }
                catch (Exception)
                {
                }
                if (!ended && Live(session))
                {
                    OnError?.Invoke(this, ex);
                }
                if (End(session))
                {
                    OnClose?.Invoke(this);
                }
            }
            catch (Exception ex)
            {
                if (End(session))
                {
                    OnSocketError?.Invoke(this, ex);
                }
            }
        }

        /// <summary>
        /// Sends a stream header and reads the server's stream with a new reader: at the start and
        /// after authentication.
        /// </summary>
        private void OpenStream(Session session)
        {
            Write(session, "<?xml version='1.0'?><stream:stream to='" + SecurityElement.Escape(Server)
                + "' version='1.0' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams'>");
            session.reader = XmlReader.Create(session.stream);
        }

        /// <summary>
        /// Reads the next child of the stream as a whole element, returning as soon as its end
        /// arrives; null at the end of the stream.
        /// </summary>
        private XmlElement ReadStanza(XmlReader reader)
        {
            XmlDocument document = new XmlDocument();
            XmlNode parent = document;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Depth > 0)
                {
                    XmlElement element = document.CreateElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                    bool empty = reader.IsEmptyElement;
                    while (reader.MoveToNextAttribute())
                    {
                        if (reader.NamespaceURI != "http://www.w3.org/2000/xmlns/")
                        {
                            element.SetAttribute(reader.LocalName, reader.NamespaceURI, reader.Value);
                        }
                    }
                    parent.AppendChild(element);
                    if (!empty)
                    {
                        parent = element;
                    }
                    else if (parent == document)
                    {
                        break;
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (parent == document)
                    {
                        return null;
                    }
                    parent = parent.ParentNode;
                    if (parent == document)
                    {
                        break;
                    }
                }
                else if (parent != document && (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA
                    || reader.NodeType == XmlNodeType.Whitespace || reader.NodeType == XmlNodeType.SignificantWhitespace))
                {
                    parent.AppendChild(document.CreateTextNode(reader.Value));
                }
            }
            if (debug) Debug.Log("RECV: " + document.OuterXml);
            return document.DocumentElement;
        }

        private void Handle(Session session, XmlElement node)
        {
            switch (node.LocalName)
            {
                case "features":
                    if (session.authenticated)
                    {
                        SetState(session, XmppConnectionState.Binding);
                        Write(session, "<iq type='set' id='bind'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'>"
                            + (string.IsNullOrEmpty(Resource) ? "" : "<resource>" + SecurityElement.Escape(Resource) + "</resource>")
                            + "</bind></iq>");
                    }
                    else if (RegisterAccount)
                    {
                        SetState(session, XmppConnectionState.Registering);
                        Write(session, "<iq type='get' id='register'><query xmlns='jabber:iq:register'/></iq>");
                    }
                    else
                    {
                        SetState(session, XmppConnectionState.Authenticating);
                        string plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + Username + "\0" + Password));
                        Write(session, "<auth xmlns='urn:ietf:params:xml:ns:xmpp-sasl' mechanism='PLAIN'>" + plain + "</auth>");
                    }
                    break;
                case "success":
                    session.authenticated = true;
                    OpenStream(session);
                    break;
                case "failure":
                    Raise(session, OnAuthError, node);
                    break;
                case "error":
                    Raise(session, OnStreamError, node);
                    break;
                case "message":
                    if (Live(session)) OnMessage?.Invoke(this, new Message(node));
                    break;
                case "presence":
                    if (Live(session)) OnPresence?.Invoke(this, new Presence(node));
                    break;
                case "iq":
                    HandleResult(session, node);
                    break;
            }
        }

        /// <summary>
        /// Answers to the requests that Handle sent, told apart by their ids.
        /// </summary>
        private void HandleResult(Session session, XmlElement iq)
        {
            if (iq.GetAttribute("type") == "error")
            {
                XmlElement error = iq["error", "jabber:client"] ?? iq;
                if (iq.GetAttribute("id") == "bind")
                {
                    Raise(session, OnBindError, error);
                }
                else if (iq.GetAttribute("id").StartsWith("register"))
                {
                    Raise(session, OnRegisterError, error);
                }
                return;
            }
            switch (iq.GetAttribute("id"))
            {
                case "register":
                    if (Live(session)) OnRegisterInformation?.Invoke(this, new RegisterEventArgs());
                    Write(session, "<iq type='set' id='register2'><query xmlns='jabber:iq:register'><username>"
                        + SecurityElement.Escape(Username) + "</username><password>" + SecurityElement.Escape(Password)
                        + "</password></query></iq>");
                    break;
                case "register2":
                    Raise(session, OnRegistered);
                    break;
                case "bind":
                    Raise(session, OnBinded);
                    Raise(session, OnLogin);
                    Write(session, "<iq type='get' id='roster'><query xmlns='jabber:iq:roster'/></iq>");
                    break;
                case "roster":
                    Write(session, "<presence/>");
                    SetState(session, XmppConnectionState.SessionStarted);
                    Raise(session, OnRosterEnd);
                    break;
            }
        }

        private void Raise(Session session, ObjectHandler handler)
        {
            if (handler != null && Live(session))
            {
                handler(this);
            }
        }

        private void Raise(Session session, XmppElementHandler handler, XmlElement node)
        {
            if (handler != null && Live(session))
            {
                handler(this, new Element(node));
            }
        }
    }
}
