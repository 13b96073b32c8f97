/*
 * Test helpers that drive XMPPClient and XMPPRoom against a local server and turn every callback
 * into a string on a per-peer queue, so tests can assert the exact order of events. A Peer wraps
 * one client and its rooms, and Expect blocks until the next event arrives or ten seconds pass. A
 * Relay sits between a client and the server on its own loopback port, so a test can drop that
 * client's TCP connections on purpose and, with refusing set, make reconnects fail.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using XMPP;
using Xunit;

// All tests share one server and the accounts alice and bob.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XMPP.Tests
{
    /// <summary>
    /// One XMPPClient on the test server (localhost:5322, or a relay's port), with every callback
    /// written to one queue of events.
    /// </summary>
    sealed class Peer : IDisposable
    {
        public readonly XMPPClient client;
        /// <summary>
        /// Callbacks may add from the client's threads while the test thread takes, so a
        /// thread-safe blocking queue is used.
        /// </summary>
        public readonly BlockingCollection<string> events = new BlockingCollection<string>();

        public Peer(string username, int port = 5322, string password = "secret", string resource = "test")
        {
            XMPPClient.Config config = new XMPPClient.Config();
            config.host = "localhost";
            config.port = port;
            config.username = username;
            config.password = password;
            config.resource = resource;
            client = new XMPPClient(config);
            client.connectCallback = c => events.Add("connect");
            client.disConnectCallback = (c, type) => events.Add("disconnect " + type);
            // For example, a chat message "joined" from alice gives "Chat from alice: joined", the
            // exact string tests expect.
            client.receivedMessageCallback = (c, message, from, type) => events.Add(type + " from " + from + ": " + message);
        }

        public static string NewName(string prefix)
        {
            // The "N" format is 32 hex digits with no hyphens, so "room" becomes a 14-character
            // name unlikely to collide across runs.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>
        /// A new account, made by a first login.
        /// </summary>
        public static string NewAccount(string prefix)
        {
            string name = NewName(prefix);
            // Disposing right after the connect event logs the new account straight out again.
            using (new Peer(name).Connected())
            {
            }
            return name;
        }

        public Peer Connected()
        {
            client.connect();
            // Blocks until "connect" and fails if any other event, or none within ten seconds,
            // comes first; returning this lets a using block connect inline.
            Expect("connect");
            return this;
        }

        public XMPPRoom Join(string roomname)
        {
            XMPPRoom.Config config = new XMPPRoom.Config();
            config.roomname = roomname;
            config.service = "conference.localhost";
            XMPPRoom room = new XMPPRoom(config);
            room.receivedMessageCallback = (r, nickname, body) => events.Add(r.config.roomname + " " + nickname + ": " + body);
            room.leaveCallback = r => events.Add("leave " + r.config.roomname);
            // Returns without waiting for the join to finish, so callers must sync on some later
            // event.
            room.join(client);
            return room;
        }

        public string Next(int milliseconds = 10000)
        {
            string e;
            // On timeout the sentinel "nothing" is returned rather than throwing, so tests can
            // assert silence.
            return events.TryTake(out e, milliseconds) ? e : "nothing";
        }

        public void Expect(string expected)
        {
            Assert.Equal(expected, Next());
        }

        public void Dispose()
        {
            client.disConnect();
        }
    }

    /// <summary>
    /// A loopback relay between clients and the server: Cut() closes every connection through it,
    /// and while refusing it closes new ones at once.
    /// </summary>
    sealed class Relay : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, which Port then reports for a Peer to
        /// use.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly List<TcpClient> open = new List<TcpClient>();
        /// <summary>
        /// Volatile because the test thread sets it while the accept thread reads it.
        /// </summary>
        public volatile bool refusing;

        public Relay()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    if (refusing)
                    {
                        client.Close();
                        continue;
                    }
                    // Every accepted client gets its own new connection to the real server on
                    // 5322.
                    TcpClient server = new TcpClient("127.0.0.1", 5322);
                    lock (open)
                    {
                        open.Add(client);
                        open.Add(server);
                    }
                    // When either copy ends or fails, the opposite socket is closed, so the other
                    // direction ends too.
                    client.GetStream().CopyToAsync(server.GetStream()).ContinueWith(t => server.Close());
                    server.GetStream().CopyToAsync(client.GetStream()).ContinueWith(t => client.Close());
                }
            }
            catch (SocketException)
            {
            }
        }

        public void Cut()
        {
            // Locked because the accept thread adds to this list concurrently.
            lock (open)
            {
                open.ForEach(c => c.Close());
                open.Clear();
            }
        }

        public void Dispose()
        {
            // The listener is stopped before the cut, which ends the accept loop.
            listener.Stop();
            Cut();
        }
    }
}
