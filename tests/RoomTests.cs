/*
 * Integration tests of XMPPRoom through two peers: room messages are routed by room name and stop
 * after leaving, a room is rejoined after a connection cut (at once, or deferred through
 * roomWillJoinCallback), and a reconnect that fails releases its rooms before reporting the
 * disconnect. Each test checks the exact order of events on a peer's queue.
 */
using Xunit;

namespace XMPP.Tests
{
    public class RoomTests
    {
        [Fact]
        public void RoomMessagesReachMembersUntilTheyLeave()
        {
            string roomname = Peer.NewName("room");
            using (Peer alice = new Peer("alice").Connected())
            using (Peer bob = new Peer("bob").Connected())
            {
                string othername = Peer.NewName("other");
                XMPPRoom aliceRoom = alice.Join(roomname);
                // A second room checks that messages are labelled with the room they came from.
                alice.Join(othername);
                // The server handles alice's stanzas in order: once bob has this, she is in both rooms.
                alice.client.sendMessage("bob", "joined");
                bob.Expect("Chat from alice: joined");
                XMPPRoom bobRoom = bob.Join(roomname);
                XMPPRoom otherRoom = bob.Join(othername);
                // Sent first, so alice must see "elsewhere" before "hi alice".
                otherRoom.sendMessage("elsewhere");
                bobRoom.sendMessage("hi alice");
                alice.Expect(othername + " bob: elsewhere");
                alice.Expect(roomname + " bob: hi alice");
                aliceRoom.leave();
                alice.Expect("leave " + roomname);
                bobRoom.sendMessage("gone?");
                // No event within 1500 ms shows the left room no longer delivers to alice.
                Assert.Equal("nothing", alice.Next(1500));
            }
        }

        [Fact]
        public void RoomIsRejoinedAfterACut()
        {
            string roomname = Peer.NewName("room");
            // Only alice goes through the relay, so a cut drops her connection and leaves bob's.
            using (Relay relay = new Relay())
            using (Peer alice = new Peer("alice", relay.Port).Connected())
            using (Peer bob = new Peer("bob").Connected())
            {
                XMPPRoom aliceRoom = alice.Join(roomname);
                XMPPRoom bobRoom = bob.Join(roomname);
                relay.Cut();
                // The client reconnects by itself, and the test waits for that second connect.
                alice.Expect("connect");
                bobRoom.sendMessage("one");
                // Arriving without a new Join shows the room was rejoined on reconnect.
                alice.Expect(roomname + " bob: one");

                // With roomWillJoinCallback, the room is entered only when the game calls the handle;
                // the room's history then brings "two", sent before that.
                XMPPRoom.XMPPRoomJoinHandle joinHandle = null;
                aliceRoom.roomWillJoinCallback = (room, handle) =>
                {
                    Assert.Same(aliceRoom, room);
                    // The handle is stored, not called, so the join stays pending.
                    joinHandle = handle;
                };
                relay.Cut();
                alice.Expect("connect");
                bobRoom.sendMessage("two");
                // Silence confirms alice is not back in the room yet.
                Assert.Equal("nothing", alice.Next(1500));
                joinHandle(aliceRoom);
                // "one" arrives again because the history replays earlier messages too.
                alice.Expect(roomname + " bob: one");
                alice.Expect(roomname + " bob: two");
                bobRoom.sendMessage("three");
                alice.Expect(roomname + " bob: three");
            }
        }

        [Fact]
        public void FailedReconnectReleasesRoomsThenReportsReConnectFail()
        {
            using (Relay relay = new Relay())
            using (Peer alice = new Peer("alice", relay.Port).Connected())
            {
                string roomname = Peer.NewName("room");
                alice.Join(roomname);
                // Set before the cut so every reconnect attempt is closed at once.
                relay.refusing = true;
                relay.Cut();
                // The leave event must come before the disconnect report.
                alice.Expect("leave " + roomname);
                alice.Expect("disconnect ReConnectFail");
            }
        }
    }
}
