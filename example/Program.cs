// Does a game's part with XMPPClient: logs in, joins a room, prints every message that arrives and
// sends each line typed: "@user text" to a user, "!text" to everyone online, anything else to the room.
// Usage: dotnet run --project example -- HOST PORT USERNAME PASSWORD ROOM
using System;
using XMPP;

XMPPClient.Config config = new XMPPClient.Config();
config.host = args[0];
config.port = int.Parse(args[1]);
config.username = args[2];
config.password = args[3];
config.resource = "example";
XMPPClient client = new XMPPClient(config);

XMPPRoom.Config roomConfig = new XMPPRoom.Config();
roomConfig.roomname = args[4];
roomConfig.service = "conference." + config.host;
XMPPRoom room = new XMPPRoom(roomConfig);
room.receivedMessageCallback = (r, nickname, message) => Console.WriteLine(r.config.roomname + "/" + nickname + ": " + message);
room.leaveCallback = r => Console.WriteLine("left " + r.config.roomname);

client.connectCallback = c =>
{
    Console.WriteLine("connected as " + c.config.username);
    // After a reconnect the client rejoins the room itself.
    if (room.client == null)
    {
        room.join(c);
    }
};
client.receivedMessageCallback = (c, message, username, type) => Console.WriteLine(username + ": " + message);
client.disConnectCallback = (c, type) =>
{
    Console.WriteLine("disconnected: " + type);
    Environment.Exit(0);
};
client.connect();

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.StartsWith("@"))
    {
        string[] userAndText = line.Substring(1).Split(new[] { ' ' }, 2);
        client.sendMessage(userAndText[0], userAndText.Length > 1 ? userAndText[1] : "");
    }
    else if (line.StartsWith("!"))
    {
        client.sendBroadcastMessage(line.Substring(1));
    }
    else
    {
        room.sendMessage(line);
    }
}
client.disConnect();
