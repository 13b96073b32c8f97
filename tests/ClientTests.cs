/*
 * Tests XMPPClient end to end through Peer objects, each disposed by its using block. Each test
 * checks the event strings a peer records, with Expect for a required event and Next for the next
 * one or "nothing". They cover registering a new account and logging in again after disconnect, a
 * refused registration, and chat and broadcast delivery. They also cover a second login ending the
 * first, and reconnecting or not after a Relay cuts the connection.
 */
using Xunit;

namespace XMPP.Tests
{
    public class ClientTests
    {
        [Fact]
        public void NewUserRegistersLogsInDisconnectsAndLogsInAgain()
        {
            using (Peer peer = new Peer(Peer.NewName("new")))
            {
                // The closes that the failed login and the registration make are not drops.
                peer.client.reConnectingCallback = c => peer.events.Add("reconnecting");
                // Connected is called twice around disConnect, so the same client must be able to
                // connect again after a user disconnect.
                peer.Connected();
                Assert.Equal(XMPPClient.ConnectType.Connected, peer.client.connectType);
                peer.client.disConnect();
                peer.Expect("disconnect UserDisConnect");
                Assert.Equal(XMPPClient.ConnectType.None, peer.client.connectType);
                peer.Connected();
            }
        }

        [Fact]
        public void WrongPasswordForAnExistingAccountIsARegisterError()
        {
            // The account already exists, so with the wrong password the failed login leads to
            // registration, which is refused; the reported type is RegisterError, not an
            // authentication error.
            using (Peer wrong = new Peer(Peer.NewAccount("pw"), password: "wrong"))
            {
                wrong.client.connect();
                wrong.Expect("disconnect RegisterError");
            }
        }

        [Fact]
        public void ChatMessagesReachTheUserAndTheResource()
        {
            string to = Peer.NewName("to");
            using (Peer sender = new Peer(Peer.NewName("from")))
            using (Peer receiver = new Peer(to, resource: "phone").Connected())
            {
                string from = sender.client.config.username;
                // Sent before the sender is connected; the receiver is next expected to see hello,
                // so this message is not meant to arrive.
                sender.client.sendMessage(to, "before connect");
                sender.Connected();
                sender.client.sendMessage(to, "hello");
                receiver.Expect("Chat from " + from + ": hello");
                // The third argument names the resource, matching the receiver's "phone".
                sender.client.sendMessage(to, "to the phone", "phone");
                receiver.Expect("Chat from " + from + ": to the phone");
            }
        }

        [Fact]
        public void BroadcastFromAliceReachesEveryOnlineUser()
        {
            // The sender keeps the fixed name alice, while the receivers use generated names, and
            // each receiver must see alice as the sender.
            using (Peer alice = new Peer("alice").Connected())
            using (Peer one = new Peer(Peer.NewName("one")).Connected())
            using (Peer two = new Peer(Peer.NewName("two")).Connected())
            {
                alice.client.sendBroadcastMessage("to all");
                one.Expect("Chat from alice: to all");
                two.Expect("Chat from alice: to all");
            }
        }

        [Fact]
        public void ConflictingLoginEndsTheFirstWithoutReconnect()
        {
            string name = Peer.NewAccount("twin");
            using (Peer first = new Peer(name).Connected())
            using (Peer second = new Peer(name).Connected())
            {
                // Logging in with the same account ends the first session with Conflict.
                // Next(1500) then requires that no reconnect or other event follows within 1.5
                // seconds.
                first.Expect("disconnect Conflict");
                Assert.Equal("nothing", first.Next(1500));
            }
        }

        [Fact]
        public void CutConnectionReconnectsByItself()
        {
            using (Relay relay = new Relay())
            using (Peer peer = new Peer(Peer.NewName("drop"), relay.Port).Connected())
            {
                // Set after Connected, so only the reconnect caused by the cut is recorded.
                peer.client.reConnectingCallback = c => peer.events.Add("reconnecting");
                relay.Cut();
                peer.Expect("reconnecting");
                peer.Expect("connect");
                Assert.Equal(XMPPClient.ConnectType.Connected, peer.client.connectType);
                // After reconnecting and connect, nothing else may be left, such as a disconnect
                // event.
                Assert.Empty(peer.events);
            }
        }

        [Fact]
        public void CutWithoutAutoReconnectDisconnectsAtOnce()
        {
            using (Relay relay = new Relay())
            using (Peer peer = new Peer(Peer.NewName("noretry"), relay.Port).Connected())
            {
                // With autoReconnect off, the cut must produce a disconnect as the next event,
                // with no reconnect, and leave connectType at None.
                peer.client.autoReconnect = false;
                relay.Cut();
                Assert.StartsWith("disconnect", peer.Next());
                Assert.Equal("nothing", peer.Next(1500));
                Assert.Equal(XMPPClient.ConnectType.None, peer.client.connectType);
            }
        }
    }
}
