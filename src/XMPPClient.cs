/*
 * Wraps one XMPP connection for a Unity client. The constructor copies a Config into the
 * connection object and subscribes private handlers to its events, and connect, disConnect and the
 * send methods then drive it. The handlers share two fields: currentDisConnType, the reason the
 * link went down, and connectType, where the client is in its life cycle. OnClose reads both to
 * choose between a final disconnect and a reconnect loop run by System.Timers timers. A login
 * counts as done only when the roster ends, which is also when registered rooms are rejoined after
 * a reconnect. Callbacks into user code run directly on the main thread, else through a blocking
 * Send on the SynchronizationContext captured in connect, else directly on the current thread.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using UnityEngine;
using System.Timers;
using XMPP;
using XMPP.protocol.iq.disco;
using XMPP.protocol.x.muc;
using Timer = System.Timers.Timer;

namespace XMPP
{
    public class XMPPClient
    {
        /// <summary>
        /// Host, username and resource are lower-cased when assigned, so setting username to
        /// "User01" stores "user01". Assigning null to one of them throws from ToLower. Port and
        /// password are stored as given. Because this is a struct, the client keeps its own copy,
        /// and changing the caller's variable later does not reach the connection.
        /// </summary>
        public struct Config
        {
            private string phost;
            public int port;
            private string pusername;
            public string password;
            private string presource;

            public string host
            {
                get
                {
                    return phost;
                }
                set
                {
                    phost = value.ToLower();
                }
            }

            public string username
            {
                get
                {
                    return pusername;
                }
                set
                {
                    pusername = value.ToLower();
                }
            }

            public string resource
            {
                get
                {
                    return presource;
                }
                set
                {
                    presource = value.ToLower();
                }
            }
        }
        
        /// <summary>
        /// OnMessage maps the library's message type onto one of these values and uses Invalid for
        /// any type it does not match.
        /// </summary>
        public enum MessageType
        {
            Chat = 1,
            Error = 2,
            Groupchat = 4, // 聊天室专有
            Headline = 8, 
            Normal = 16,
            Invalid = 32,
        }
        
        /// <summary>
        /// connect sets Connecting and OnRosterEnd sets Connected. OnClose sets ReConnecting at the
        /// start of a retry cycle. disConnect and a retry that is called off set DisConnecting, and
        /// OnDisConnect resets the state to None.
        /// </summary>
        public enum ConnectType
        {
            None = 0,
            Connecting,
            Connected,
            DisConnecting,
            ReConnecting,
        }

        /// <summary>
        /// Stored in currentDisConnType and passed to disConnectCallback. UserDisConnect, Conflict
        /// and ReConnectFail stop OnClose from retrying. Any other value, None included, lets it
        /// retry while autoReconnect is on.
        /// </summary>
        public enum DisConnType
        {
            None = 0,
            AuthError,
            BindError,
            SocketError,
            StreamError,
            RegisterError,
            UserDisConnect,
            ReConnectFail,
            Conflict, // 冲突下线
        }

        /// <summary>
        /// The static constructor runs on whichever thread first uses the class, and IsMainThread
        /// compares against that thread's id. The class must first be touched from Unity's main
        /// thread for IsMainThread to mean the main thread.
        /// </summary>
        static int mainThreadId;
        internal static bool IsMainThread { get { return Thread.CurrentThread.ManagedThreadId == mainThreadId; } }
        static XMPPClient()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Set by the error handlers, disConnect and OnReConnectFail. Cleared by connect,
        /// OnRegistered and OnRosterEnd. OnClose and its retry timer read it to decide whether
        /// another attempt is allowed.
        /// </summary>
        private DisConnType currentDisConnType = DisConnType.None;

        internal XmppClientConnection mConn;

        private MucManager pmucManager;

        /// <summary>
        /// Created on first read over mConn, so it always wraps the same connection object this
        /// client built.
        /// </summary>
        internal MucManager mucManager{
            get
            {
                if(pmucManager == null)
                {
                    pmucManager = new MucManager(mConn);
                }
                return pmucManager;
            }
            private set{
                pmucManager = value;
            }
        }
        
        private ConnectType pconnectType;

        /// <summary>
        /// The setter is private, so only the connection handlers and connect/disConnect move the
        /// state. The send methods do nothing unless it is Connected.
        /// </summary>
        public ConnectType connectType 
        {
            get
            {
                return pconnectType;
            }
            private set
            {
                pconnectType = value;    
            }
        }
        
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

        private bool pdebug;

        /// <summary>
        /// Also switches the connection's own logging. The constructor copies the default false to
        /// mConn, so logging stays off until this is set.
        /// </summary>
        public bool debug
        {
            get
            {
                return pdebug;
            }
            set
            {
                pdebug = value;
                mConn.debug = value;
            }
        }

        public delegate void XMPPClientConnectCallback(XMPPClient client);
        public delegate void XMPPClientReConnectingCallback(XMPPClient client);
        public delegate void XMPPClientReceivedMessageCallback(XMPPClient client, string message, string username, MessageType type);
        public delegate void XMPPClientDisConnectCallback(XMPPClient client, DisConnType disConnType);
        
        /// <summary>
        /// Called from OnRosterEnd whenever the roster ends while the client is not already
        /// Connected, and that includes the end of a successful reconnect.
        /// </summary>
        public XMPPClientConnectCallback     connectCallback;
        /// <summary>
        /// Captured in connect, so it belongs to the thread that called connect. It is null if that
        /// thread has no context, and then callbacks from pool threads run on those threads.
        /// </summary>
        internal System.Threading.SynchronizationContext uiContext;

        public XMPPClientReConnectingCallback    reConnectingCallback;
        public XMPPClientReceivedMessageCallback receivedMessageCallback;
        public XMPPClientDisConnectCallback disConnectCallback;

        /// <summary>
        /// The 5 second deadline for a reconnect cycle. It is non-null only while a cycle runs, and
        /// it is cleared on success, on timeout and when the cycle is called off.
        /// </summary>
        private Timer currentReconnectTimer;
        
        /// <summary>
        /// When false, every close goes straight to OnDisConnect with the current reason.
        /// </summary>
        public bool autoReconnect = true;
        
        /// <summary>
        /// Rooms that receive groupchat messages and are rejoined after a reconnect.
        /// registerRoomMessageCallback keeps at most one entry for each roomname and service pair.
        /// </summary>
        private List<XMPPRoom> roomMessageFilter = new List<XMPPRoom>();
        
        /// <summary>
        /// The constructor does not open the socket; connect must be called. Each handler is
        /// subscribed once here. Only OnRegistered and OnAuthError later detach and reattach
        /// OnClose, around a close they start themselves.
        /// </summary>
        public XMPPClient(Config config)
        {
            this.config = config;
            mConn = new XmppClientConnection();
            mConn.Resource = config.resource;
            mConn.Username = config.username;
            mConn.Server = config.host;
            mConn.Port = config.port;
            mConn.Password = config.password;
            mConn.OnLogin += new ObjectHandler(OnLogin);
            mConn.OnClose += new ObjectHandler(OnClose);
            mConn.OnRosterEnd += new ObjectHandler(OnRosterEnd);
            mConn.OnBinded += new ObjectHandler(OnBinded);
            mConn.OnRegistered += new ObjectHandler(OnRegistered);
            mConn.OnRegisterInformation += new XMPP.protocol.iq.register.RegisterEventHandler(OnRegisterInformation);
            mConn.OnXmppConnectionStateChanged += new XmppConnectionStateHandler(OnXmppConnectionStateChanged);
            mConn.OnMessage += new XMPP.protocol.client.MessageHandler(OnMessage);
            mConn.OnError += new ErrorHandler(OnError);
            mConn.OnAuthError += new XmppElementHandler(OnAuthError);
            mConn.OnBindError += new XmppElementHandler(OnBindError);
            mConn.OnSocketError += new ErrorHandler(OnSocketError);
            mConn.OnStreamError += new XmppElementHandler(OnStreamError);
            mConn.OnRegisterError += new XmppElementHandler(OnRegisterError);
            mConn.debug = debug;
        }

        /// <summary>
        /// Only logs; the client is not treated as connected until OnRosterEnd.
        /// </summary>
        void OnLogin(object sender)
        {
            if (debug) Debug.Log("OnLogin");
        }
        
        void OnError(object sender, Exception ex)
        {
            if (debug) Debug.Log("OnError:" + ex);
        }

        /// <summary>
        /// Decides what a close means. It runs from the connection's close event and is also called
        /// directly by OnSocketError and by its own retry timer, so it can run on a pool thread.
        /// </summary>
        void OnClose(object sender)
        {
            if (debug) Debug.Log("OnClose");
            if (debug) Debug.Log("autoReconnect:" + autoReconnect);
            if (debug) Debug.Log("currentDisConnType:" + currentDisConnType);
            if (debug) Debug.Log("connectType:" + connectType);
            if (!this.autoReconnect)
            {
                OnDisConnect();
                return;
            }
            // Any reason other than these three is treated as a drop to retry.
            if (currentDisConnType != DisConnType.UserDisConnect
                && currentDisConnType != DisConnType.Conflict
                && currentDisConnType != DisConnType.ReConnectFail)
            {
                // Only the first close of a cycle starts the 5 s deadline and fires
                // reConnectingCallback. Later closes inside the same cycle only schedule another
                // attempt.
                if (connectType != XMPPClient.ConnectType.ReConnecting)
                {
                    connectType = XMPPClient.ConnectType.ReConnecting;
                    
                    currentReconnectTimer = new Timer();
                    currentReconnectTimer.Interval = 5 * 1000;
                    currentReconnectTimer.Elapsed += new ElapsedEventHandler(reConnectTimeout);
                    currentReconnectTimer.AutoReset = false;
                    currentReconnectTimer.Enabled = true;
                    currentReconnectTimer.Start();
                    OnReConnecting();
                }
                
                // Each pass through here schedules one reopen 0.5 s later. If every attempt closes
                // again, tries repeat about every 0.5 s until reConnectTimeout ends the cycle
                // after 5 s.
                Timer t = new Timer();
                t.Interval = 0.5 * 1000;
                t.Elapsed += delegate(object source, ElapsedEventArgs e) 
                {
                    // The reason is checked again because disConnect or reConnectTimeout may have
                    // changed it during the 0.5 s wait.
                    if (currentDisConnType != DisConnType.UserDisConnect
                        && currentDisConnType != DisConnType.Conflict
                        && currentDisConnType != DisConnType.ReConnectFail)
                    {
                        mConn.Open();
                    }
                    else
                    {
                        // The cycle is called off: the deadline is stopped so reConnectTimeout
                        // cannot fire later. Calling OnClose again then takes the branch that ends
                        // in OnDisConnect, since the reason now blocks retries.
                        if (currentReconnectTimer != null)
                        {
                            currentReconnectTimer.Elapsed -= new ElapsedEventHandler(reConnectTimeout);
                            currentReconnectTimer.Stop();
                            currentReconnectTimer.Dispose();
                            currentReconnectTimer = null;
                        }
                        
                        connectType = XMPPClient.ConnectType.DisConnecting;                        
                        OnClose(sender);
                    }   
                };
                t.AutoReset = false;
                t.Enabled = true;
                t.Start();
            } else
            {
                OnDisConnect();
            }
        }

        /// <summary>
        /// Runs on a pool thread 5 s after a cycle starts. OnRosterEnd unhooks it on success, so in
        /// normal use it only acts when no roster arrived in time.
        /// </summary>
        void reConnectTimeout(object source, ElapsedEventArgs e)
        {
            if (debug) Debug.Log("reConnectTimeout:");
            if(connectType == ConnectType.ReConnecting)
            {
                // OnReConnectFail closes the connection and runs room callbacks, so it is moved
                // onto the captured context when it can be.
                if(IsMainThread){
                    OnReConnectFail(this);
                }
                else if(uiContext != null){
                    uiContext.Send(new SendOrPostCallback(OnReConnectFail), null);
                }
                else{
                    OnReConnectFail(this);
                }
            }
            // Cleared in every case so the next cycle in OnClose creates a fresh timer.
            currentReconnectTimer = null;
        }
        
        /// <summary>
        /// Takes an object so it can serve as a SendOrPostCallback. Each registered room is told it
        /// has left and loses its presence handler before the list is emptied. Setting
        /// ReConnectFail before Close means the close that follows is not retried, and
        /// OnSocketError will not overwrite that reason.
        /// </summary>
        void OnReConnectFail(object obj)
        {
            if (debug) Debug.Log("roomMessageFilter : " + roomMessageFilter);
            for(int i = 0; i < roomMessageFilter.Count; i++)
            {
                XMPPRoom room = roomMessageFilter[i];
                if (debug) Debug.Log("room : " + room);
                // Exceptions from one room's leaveCallback are caught so the remaining rooms are
                // still handled.
                try{
                    room.leaveCallback(room);
                }
                catch(Exception ex){
                    if (debug) Debug.LogError("room.leaveCallback:" + ex);
                }
                mConn.OnPresence -= room.OnPresence;
            }
            roomMessageFilter.Clear();
            currentDisConnType = DisConnType.ReConnectFail;
            if (debug) Debug.Log("mConn : " + mConn);
            mConn.Close();
        }
        
        /// <summary>
        /// Final teardown. Emptying the room list means a later connect starts without rejoining
        /// old rooms. The field is written directly and gets the same result as the private setter.
        /// </summary>
        void OnDisConnect()
        {
            foreach (XMPPRoom room in roomMessageFilter)
            {
                mConn.OnPresence -= new XMPP.protocol.client.PresenceHandler(room.OnPresence);
            }
            roomMessageFilter.Clear();
            pconnectType = XMPPClient.ConnectType.None;          
            try{
                if(this.disConnectCallback != null){
                    if (IsMainThread) {
                        this.disConnectCallback(this, currentDisConnType);
                    }
                    else if (uiContext != null) {
                        uiContext.Send(new SendOrPostCallback(disConnectCallbackUI), null);
                    }
                    else{
                        this.disConnectCallback(this, currentDisConnType);
                    }
                }
            }
            catch(Exception ex){
                if (debug) Debug.LogError("disConnectCallback:" + ex);
            }
        }
        
        /// <summary>
        /// Runs on the captured context. Send blocks the calling thread until this returns, so the
        /// reason it reads is the one set before the Send.
        /// </summary>
        void disConnectCallbackUI(object obj)
        {
            try{
                if(this.disConnectCallback != null){
                    this.disConnectCallback(this, currentDisConnType);
                }
            }
            catch(Exception ex){
                if (debug) Debug.LogError("disConnectCallbackUI:" + ex);
            }
        }

        /// <summary>
        /// The point where a login counts as complete. During a reconnect it first cancels the 5 s
        /// deadline, then rejoins every registered room.
        /// </summary>
        void OnRosterEnd(object sender)
        {
            if (connectType == XMPPClient.ConnectType.ReConnecting)
            {
                if (currentReconnectTimer != null)
                {
                    currentReconnectTimer.Elapsed -= new ElapsedEventHandler(reConnectTimeout);
                    currentReconnectTimer.Stop();
                    currentReconnectTimer.Dispose();
                    currentReconnectTimer = null;
                }
                
                for (int i = 0; i < roomMessageFilter.Count; i++)
                {
                    XMPPRoom room = roomMessageFilter[i];
                    mConn.OnPresence -= new XMPP.protocol.client.PresenceHandler(room.OnPresence);
                    try{
                        // If the room has a will-join hook, user code decides, and it triggers the
                        // rejoin through HandleRoomJoinHandle. Otherwise the room rejoins at once.
                        // A failure in one room is logged and the loop moves on.
                        if(room.roomWillJoinCallback != null)
                        {
                            WillJoinCallback(room);
                        }
                        else
                        {
                            room.join(this);
                        }   
                    }
                    catch(Exception ex){
                        if (room.client.debug) Debug.LogError("room.roomWillJoinCallback:" + ex);
                    }
                }
            }
            
            // Clearing the reason here means a later drop is retried again, even after an earlier
            // AuthError or SocketError.
            currentDisConnType = DisConnType.None;
            if (debug) Debug.Log("OnRosterEnd");
            // pconnectType is set before the check below, so the check reads Connected and
            // connectCallback fires after reconnects as well as first connects.
            if (!(pconnectType == ConnectType.Connected))
            {
                pconnectType = ConnectType.Connected;
                if(connectType != ConnectType.ReConnecting)
                {
                    OnConnect();
                }
            }
        }
        
        /// <summary>
        /// Handed to user code by WillJoinCallback. Passing null back skips the rejoin for that
        /// room.
        /// </summary>
        void HandleRoomJoinHandle(XMPPRoom room)
        {
            if (room != null)
            {
                room.join(this);
            }
        }

        /// <summary>
        /// On the main thread and on the direct path, exceptions from the hook reach the try in
        /// OnRosterEnd. On the context path they are caught and logged here.
        /// </summary>
        void WillJoinCallback(XMPPRoom room)
        {
            if(IsMainThread) {
                room.roomWillJoinCallback.Invoke(room, HandleRoomJoinHandle);
            }
            else if(uiContext != null){
                uiContext.Send(delegate(object state){
                    try{
                        room.roomWillJoinCallback.Invoke(room, HandleRoomJoinHandle);
                    }
                    catch(Exception ex){
                        if (debug) Debug.LogError("roomWillJoinCallbackUI:" + ex);
                    }
                }, null);
            }
            else{
                room.roomWillJoinCallback.Invoke(room, HandleRoomJoinHandle);
            }
        }
        
        /// <summary>
        /// Exceptions thrown by the user's callback are caught here and only logged, and only when
        /// debug is on. The UI variant checks the delegate again because it runs later on the
        /// context thread.
        /// </summary>
        void OnConnect()
        {
            try{
                if(this.connectCallback != null){
                    if (IsMainThread) {
                        connectCallback(this);
                    }
                    else if (uiContext != null) {
                        uiContext.Send(new SendOrPostCallback(connectCallbackUI), null);
                    }
                    else{
                        this.connectCallback(this);
                    }
                }
            }
            catch(Exception ex){
                if (debug) Debug.LogError("connectCallback:" + ex);
            }
        }
        
        void connectCallbackUI(object obj)
        {
            try{
                if(this.connectCallback != null){
                    this.connectCallback(this);
                }
            }
            catch(Exception ex){
                if (debug) Debug.LogError("connectCallbackUI:" + ex);
            }
        }

        /// <summary>
        /// Fired once per reconnect cycle, from the branch in OnClose that starts the 5 s deadline.
        /// </summary>
        void OnReConnecting()
        {
            try{
                if(this.reConnectingCallback != null){
                    if (IsMainThread) {
                        reConnectingCallback(this);
                    }
                    else if (uiContext != null) {
                        uiContext.Send(new SendOrPostCallback(reConnectingCallbackUI), null);
                    }
                    else{
                        this.reConnectingCallback(this);
                    }
                }
            }
            catch(Exception ex){
                if (debug) Debug.LogError("reConnectingCallback:" + ex);
            }
        }

        void reConnectingCallbackUI(object obj)
        {
            try{
                if(this.reConnectingCallback != null){
                    this.reConnectingCallback(this);
                }
            }
            catch(Exception ex){
                if (debug) Debug.LogError("reConnectingCallbackUI:" + ex);
            }
        }

        /// <summary>
        /// Only logs; binding alone does not change connectType.
        /// </summary>
        void OnBinded(object sender)
        {
            if (debug) Debug.Log("OnBinded");
        }

        /// <summary>
        /// After a registration succeeds, the client reconnects with RegisterAccount turned off, so
        /// the next attempt is a plain login with the new account. OnClose is detached for that
        /// close, as it is a step of the login and not a drop to retry.
        /// </summary>
        void OnRegistered(object sender)
        {
            currentDisConnType = DisConnType.None;
            mConn.OnClose -= new ObjectHandler(OnClose);
            mConn.Close();
            mConn.OnClose += new ObjectHandler(OnClose);
            mConn.RegisterAccount = false;
            mConn.Open();
        }

        /// <summary>
        /// A failed login is taken to mean the account does not exist yet: the client reopens with
        /// registration turned on, with OnClose detached for that close as in OnRegistered. Once
        /// registration itself has failed, the check stops this from looping between login and
        /// registration.
        /// </summary>
        void OnAuthError(object sender, XMPP.Xml.Dom.Element ex)
        {
            if (debug) Debug.Log("OnAuthError:" + ex);
            if (debug) Debug.Log("OnAuthError:" + ex.Value);
            if (debug) Debug.Log("OnAuthError:" + ex.InnerXml);
            if (debug) Debug.Log("OnAuthError:" + ex.Namespace);
            if (debug) Debug.Log("OnAuthError:" + ex.ChildNodes.Item(0));
            if (debug) Debug.Log("OnAuthError:" + ex.ChildNodes.Item(0).Value);
            if (debug) Debug.Log("OnAuthError:" + ex.ChildNodes.Item(0).NodeType);
            if (currentDisConnType != DisConnType.RegisterError)
            {
                currentDisConnType = DisConnType.AuthError;
                mConn.OnClose -= new ObjectHandler(OnClose);
                mConn.Close();
                mConn.OnClose += new ObjectHandler(OnClose);
                mConn.RegisterAccount = true;
                mConn.Open();
            }
        }

        /// <summary>
        /// Only records the reason. Whether a retry happens is decided later in OnClose.
        /// </summary>
        void OnBindError(object sender, XMPP.Xml.Dom.Element ex)
        {
            if (debug) Debug.Log("OnBindError:" + ex);
            currentDisConnType = DisConnType.BindError;
        }

        /// <summary>
        /// ReConnectFail is kept so a socket error after giving up cannot restart retries. OnClose
        /// is then called here directly, not left for the connection's close event.
        /// </summary>
        void OnSocketError(object sender, Exception ex)
        {
            if (debug) Debug.Log("OnSocketError:" + ex);
            if (debug) Debug.Log("pconnectType:" + pconnectType);
            if (currentDisConnType != DisConnType.ReConnectFail)
            {
                currentDisConnType = DisConnType.SocketError;
            }
            OnClose(sender);
        }

        /// <summary>
        /// Matches by text on the serialized element, so any stream error whose XML contains a
        /// conflict element is taken as another session taking over this login. It then becomes
        /// Conflict, which ends with no retry.
        /// </summary>
        void OnStreamError(object sender, XMPP.Xml.Dom.Element ex)
        {
            if (debug) Debug.Log("OnStreamError:" + ex);
            if (ex.ToString().Contains("<conflict"))
            {
                currentDisConnType = DisConnType.Conflict;
            }
            else
            {
                currentDisConnType = DisConnType.StreamError;
            }
            
        }

        /// <summary>
        /// Reports the failure through disConnectCallback at once, without going through OnClose.
        /// RegisterError also stops OnAuthError from switching to registration again.
        /// </summary>
        void OnRegisterError(object sender, XMPP.Xml.Dom.Element ex)
        {
            if (debug) Debug.Log("OnRegisterError:" + ex);
            currentDisConnType = DisConnType.RegisterError;
            try{
                if(this.disConnectCallback != null){
                    if (IsMainThread) {
                        this.disConnectCallback(this, currentDisConnType);
                    }
                    else if (uiContext != null) {
                        uiContext.Send(new SendOrPostCallback(disConnectCallbackUI), null);
                    }
                    else{
                        this.disConnectCallback(this, currentDisConnType);
                    }
                }
            }
            catch(Exception ex1)
            {
                if (debug) Debug.LogError("disConnectCallback:" + ex1);
            }
        }

        /// <summary>
        /// Only logs the registration fields the server sent.
        /// </summary>
        void OnRegisterInformation(object sender, XMPP.protocol.iq.register.RegisterEventArgs registerEventArgs)
        {
            if (debug) Debug.Log("OnRegisterInformation:" + registerEventArgs);
        }

        /// <summary>
        /// Only logs; connectType is driven by the other handlers, not by this event.
        /// </summary>
        void OnXmppConnectionStateChanged(object sender, XmppConnectionState state)
        {
            if (debug) Debug.Log("OnXmppConnectionStateChanged:" + state);
        }

        /// <summary>
        /// Sorts incoming messages three ways. Groupchat goes to the matching registered room,
        /// error is only logged, and all other types go to receivedMessageCallback with the type
        /// mapped to this class's enum.
        /// </summary>
        void OnMessage(object sender, XMPP.protocol.client.Message message)
        {
            if (debug) Debug.Log("OnMessage:" + message);
            
            if(message.Type == XMPP.protocol.client.MessageType.groupchat)
            {
                // A groupchat message with no body is dropped before room matching.
                if (message.Body == null)
                {
                    return;
                }
                if(roomMessageFilter != null && roomMessageFilter.Count > 0)
                {
                    string username = message.From.User;
                    string service = message.From.Server;
                    for(int i = 0; i < roomMessageFilter.Count; i++)
                    {
                        XMPPRoom room = roomMessageFilter[i];
                        // A room matches when the sender's user part equals its roomname and the
                        // sender's domain equals the room's server. For room@service/nick, "room"
                        // and "service" are compared, and "nick" is passed on as the resource.
                        if(username.Equals(room.config.roomname) && service.Equals(room.xlRoom.Server))
                        {
                            try{
                                if(room.receivedMessageCallback != null)
                                {
                                    string resource = message.From.Resource;
                                    if(IsMainThread) {
                                        room.receivedMessageCallback(room, resource, message.Body);
                                    }
                                    else if(uiContext != null){
                                        // SendOrPostCallback takes a single object, so the
                                        // arguments are packed in the order
                                        // roomReceivedMessageCallbackUI casts them back: room,
                                        // resource, body.
                                        List<object> param = new List<object>();
                                        param.Add(room);
                                        param.Add(resource);
                                        param.Add(message.Body);
                                        uiContext.Send(new SendOrPostCallback(roomReceivedMessageCallbackUI), param);
                                    }
                                    else{
                                        room.receivedMessageCallback(room, resource, message.Body);
                                    }
                                }
                            }
                            catch(Exception ex){
                                if (room.client.debug) Debug.LogError("room.receivedMessageCallback:" + ex);
                            }
                            // Only the first matching room gets the message.
                            break;
                        }
                    }
                }
            }
            else if(message.Type == XMPP.protocol.client.MessageType.error)
            {
                if (debug) Debug.Log("OnMessageError:" + message);
            }
            else
            {
                    try{
                        if (receivedMessageCallback != null) {
                            MessageType type;
                            // Example: a message of library type chat reaches the callback as
                            // MessageType.Chat (1). Any type not listed becomes Invalid (32).
                            switch(message.Type)
                            {
                                case XMPP.protocol.client.MessageType.chat:
                                {
                                    type = MessageType.Chat;
                                    break;
                                }
                                case XMPP.protocol.client.MessageType.error:
                                {
                                    type = MessageType.Error;
                                    break;
                                }
                                case XMPP.protocol.client.MessageType.normal:
                                {
                                    type = MessageType.Normal;
                                    break;
                                }
                                case XMPP.protocol.client.MessageType.groupchat:
                                {
                                    type = MessageType.Groupchat;
                                    break;
                                }
                                case XMPP.protocol.client.MessageType.headline:
                                {
                                    type = MessageType.Headline;
                                    break;
                                }
                                default:{
                                    type = MessageType.Invalid;
                                    break;
                                }
                            }
                            if(IsMainThread) {
                                receivedMessageCallback(this, message.Body, message.From.User, type);
                            }
                            else if(uiContext != null){
                                // The whole Message is packed; receivedMessageCallbackUI takes
                                // Body and From.User from it on the context thread.
                                List<object> param = new List<object>();
                                param.Add(this);
                                param.Add(message);
                                param.Add(type);
                                uiContext.Send(new SendOrPostCallback(receivedMessageCallbackUI), param);
                            }
                            else{
                                receivedMessageCallback(this, message.Body, message.From.User, type);
                            }
                        }
                    }
                    catch(Exception ex1)
                    {
                        if (debug) Debug.LogError("receivedMessageCallback:" + ex1);
                    }
            }
        }
        
        /// <summary>
        /// Casts must follow the order packed in OnMessage: client, Message, MessageType.
        /// </summary>
        void receivedMessageCallbackUI(object obj)
        {
            try{
                List<object> param = (List<object>)obj;
                XMPPClient client = (XMPPClient)param[0];
                XMPP.protocol.client.Message message = (XMPP.protocol.client.Message)param[1];
                MessageType type = (MessageType)param[2];
                if (receivedMessageCallback != null)
                {
                    receivedMessageCallback(client, message.Body, message.From.User, type);
                }
            }
            catch(Exception ex){
                if (debug) Debug.LogError("receivedMessageCallbackUI:" + ex);
            }
        }
        
        void roomReceivedMessageCallbackUI(object obj)
        {
            try{
                List<object> param = (List<object>)obj;
                XMPPRoom room = (XMPPRoom)param[0];
                string resource = (string)param[1];
                string body = (string)param[2];
                if(room.receivedMessageCallback != null)
                {
                    room.receivedMessageCallback(room, resource, body);
                }
            }
            catch(Exception ex){
                if (debug) Debug.LogError("roomReceivedMessageCallbackUI:" + ex);
            }
        }

        /// <summary>
        /// Must be called on the thread whose context should run the callbacks. Clearing the reason
        /// stops an earlier UserDisConnect or ReConnectFail from blocking retries on this new
        /// session.
        /// </summary>
        public void connect()
        {
            uiContext = SynchronizationContext.Current;
            currentDisConnType = DisConnType.None;
            connectType = XMPPClient.ConnectType.Connecting;
            mConn.Open();
        }
        
        /// <summary>
        /// UserDisConnect makes the following OnClose end without retrying. A reopen already
        /// waiting on its 0.5 s timer checks the reason again and stands down.
        /// </summary>
        public void disConnect()
        {
            currentDisConnType = DisConnType.UserDisConnect;
            connectType = XMPPClient.ConnectType.DisConnecting;
            mConn.Close();
        }
        
        /// <summary>
        /// The same instance is never added twice. A different instance with the same roomname and
        /// service replaces the old one: registering room B for "lobby" on service S removes an
        /// earlier room A for "lobby" on S.
        /// </summary>
        internal void registerRoomMessageCallback(XMPPRoom room)
        {
            if(!roomMessageFilter.Contains(room))
            {
                roomMessageFilter.RemoveAll(delegate(XMPPRoom r) {
                    return room.config.roomname.Equals(r.config.roomname) && room.config.service.Equals(r.config.service);
                });
                roomMessageFilter.Add(room);
            }
        }
        
        /// <summary>
        /// Removes only this exact instance; another instance for the same room stays registered.
        /// </summary>
        internal void unRegisterRoomMessageCallback(XMPPRoom room)
        {
            if(roomMessageFilter.Contains(room))
            {
                roomMessageFilter.Remove(room);
            }
        }

        /// <summary>
        /// Silently dropped unless Connected. The message goes as chat to "all@broadcast." followed
        /// by the server name taken from the connection.
        /// </summary>
        public void sendBroadcastMessage(string message)
        {
            if (connectType == ConnectType.Connected)
            {
                XMPP.protocol.client.Message msg = new XMPP.protocol.client.Message();
                msg.Body = message;
                msg.Type = XMPP.protocol.client.MessageType.chat;
                msg.To = new Jid("all" + "@broadcast." + mConn.Server);
                mConn.Send(msg);
            }
        }

        /// <summary>
        /// Sent as chat to the bare address username@server on the client's own server, so the
        /// server picks which session receives it. username is used as given and not lower-cased.
        /// </summary>
        public void sendMessage(string username, string message)
        {
            if (connectType == ConnectType.Connected)
            {
                XMPP.protocol.client.Message msg = new XMPP.protocol.client.Message();
                msg.Body = message;
                msg.Type = XMPP.protocol.client.MessageType.chat;
                msg.To = new Jid(username + "@" + mConn.Server);
                mConn.Send(msg);
            }
        }

        /// <summary>
        /// Adds "/resource" to the address so the message goes to one session of that user;
        /// otherwise the same as the two-argument overload.
        /// </summary>
        public void sendMessage(string username, string message, string resource)
        {
            if (connectType == ConnectType.Connected)
            {
                XMPP.protocol.client.Message msg = new XMPP.protocol.client.Message();
                msg.Body = message;
                msg.Type = XMPP.protocol.client.MessageType.chat;
                msg.To = new Jid(username + "@" + mConn.Server + "/" + resource);
                mConn.Send(msg);
            }
        }

    }
}
