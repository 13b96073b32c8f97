/*
 * Holds one chat room on top of an XMPPClient. The constructor builds the room's address from
 * roomname and service. join attaches the room to a client and sends the join presence.
 * sendMessage posts groupchat messages through that client. OnPresence waits for the room to
 * report this client's own nickname as unavailable or refused; it then detaches the room and
 * raises leaveCallback, on the client's UI context when called off the main thread. leave and
 * OnPresence go through client, so join must come first.
 */
using System;
using System.Threading;
using UnityEngine;
using XMPP.protocol.client;

namespace XMPP
{
    /// <summary>
    /// One multi-user chat room, joined through an XMPPClient under the client's username as
    /// nickname. The client delivers the room's messages to it and rejoins it after a reconnect.
    /// </summary>
    public class XMPPRoom
    {
        public struct Config
        {
            private string proomname;
            private string pservice;

            public string roomname
            {
                get
                {
                    return proomname;
                }
                set
                {
                    // Stored lower case because OnPresence compares it with from.User, which Jid
                    // lowercases: "Lobby" is kept and compared as "lobby". A null value throws
                    // here.
                    proomname = value.ToLower();
                }
            }

            public string service
            {
                get
                {
                    return pservice;
                }
                set
                {
                    // Lower case for the same comparison, against from.Server.
                    pservice = value.ToLower();
                }
            }
        }

        public delegate void XMPPRoomReceivedMessageCallback(XMPPRoom room, string resource, string message);
        public delegate void XMPPRoomLeaveCallback(XMPPRoom room);
        public delegate void XMPPRoomJoinHandle(XMPPRoom room);
        public delegate void XMPPRoomWillJoinCallback(XMPPRoom room, XMPPRoomJoinHandle joinHandle);

        public XMPPRoomReceivedMessageCallback receivedMessageCallback;
        public XMPPRoomLeaveCallback leaveCallback;
        public XMPPRoomWillJoinCallback roomWillJoinCallback;

        private Config pconfig;

        public Config config
        {
            get
            {
                return pconfig;
            }
            private set
            {
                pconfig = value;
            }
        }

        private Jid pxlRoom;

        public Jid xlRoom
        {
            get
            {
                return pxlRoom;
            }
            private set
            {
                pxlRoom = value;
            }
        }

        private XMPPClient pclient;

        public XMPPClient client
        {
            get
            {
                return pclient;
            }
            private set
            {
                pclient = value;
            }
        }

        public XMPPRoom(Config config)
        {
            this.config = config;
            xlRoom = new Jid(config.roomname + "@" + config.service);
        }

        /// <summary>
        /// Enters the room; it does not wait for Connected, since OnRosterEnd rejoins rooms while
        /// the client is still ReConnecting.
        /// </summary>
        public void join(XMPPClient client)
        {
            this.client = client;
            // The handler and the message registration are set up before the join presence goes
            // out, because the room's answer can arrive on the connection thread at once.
            client.mConn.OnPresence += OnPresence;
            client.registerRoomMessageCallback(this);
            // The nickname is the client's username, which OnPresence later expects as the
            // resource of the room's presence.
            client.mucManager.JoinRoom(xlRoom, client.config.username);
        }

        /// <summary>
        /// The room's answer, an unavailable presence, brings leaveCallback through OnPresence.
        /// </summary>
        public void leave()
        {
            client.mucManager.LeaveRoom(xlRoom, client.config.username);
        }

        public void sendMessage(string message)
        {
            // Messages are dropped without notice before join, or while the client is reconnecting
            // or disconnected.
            if (client != null && client.connectType == XMPPClient.ConnectType.Connected)
            {
                Message msg = new Message();
                msg.Body = message;
                msg.Type = MessageType.groupchat;
                msg.To = xlRoom;
                client.mConn.Send(msg);
            }
        }

        /// <summary>
        /// Only this room's presence for its own nickname counts: unavailable when the room is left
        /// or the occupant removed, error when the join was refused.
        /// </summary>
        internal void OnPresence(object sender, Presence pres)
        {
            Jid from = pres.From;
            if (from == null || from.User != config.roomname || from.Server != config.service
                || from.Resource != client.config.username
                || (pres.Type != PresenceType.unavailable && pres.Type != PresenceType.error))
            {
                return;
            }
            // Detaching before the callback stops further messages to this room. It also lets
            // leaveCallback call join again without a doubled handler. client itself stays set.
            client.mConn.OnPresence -= OnPresence;
            client.unRegisterRoomMessageCallback(this);
            try{
                if(leaveCallback != null){
                    if (XMPPClient.IsMainThread) {
                        leaveCallback(this);
                    }
                    else if (client.uiContext != null) {
                        // Send runs leaveCallbackUI synchronously on the UI context, so the
                        // connection thread waits until the callback returns.
                        client.uiContext.Send(new SendOrPostCallback(leaveCallbackUI), null);
                    }
                    else{
                        leaveCallback(this);
                    }
                }
            }
            catch(Exception ex){
                // A throwing callback is swallowed and only logged when debug is on.
                if (client.debug) Debug.LogError("leaveCallback:" + ex);
            }
        }

        void leaveCallbackUI(object obj)
        {
            try{
                // Checked again because the callback can be replaced between the post and its run
                // on the UI context.
                if(leaveCallback != null){
                    leaveCallback(this);
                }
            }
            catch(Exception ex){
                if (client.debug) Debug.LogError("leaveCallbackUI:" + ex);
            }
        }
    }
}
