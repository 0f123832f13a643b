using System.Net;
using LiteNetLib;
using LiteNetLib.Utils;
using So.Link;

namespace So.Tests.Link;

public class LinkTests
{
    /// <summary>
    /// Accepts every request and records the token sent with it, then answers each message with
    /// "welcome " in front.
    /// </summary>
    sealed class Host : IDisposable
    {
        public readonly NetManager Net;
        public string? Token;
        public string? Received;

        public Host(LinkKeyPair key)
        {
            var listener = new EventBasedNetListener();
            listener.ConnectionRequestEvent += request =>
            {
                Token = request.Data.GetString();
                request.Accept();
            };
            listener.NetworkReceiveEvent += (peer, reader, _, _) =>
            {
                Received = reader.GetString();
                var reply = new NetDataWriter();
                reply.Put("welcome " + Received);
                peer.Send(reply, DeliveryMethod.ReliableOrdered);
            };
            // Every packet passes through a link layer holding the key pair. A client built with
            // another public key never gets through.
            Net = new NetManager(listener, new ServerLinkLayer(key));
            // Port 0 lets the system pick a free port, which the client reads from LocalPort.
            Net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0);
        }

        public void Dispose() => Net.Stop();
    }

    sealed class Client : IDisposable
    {
        public readonly NetManager Net;
        public NetPeer? Connected;
        public string? Received;

        public Client(LinkPublicKey hostKey, int port, string token)
        {
            var listener = new EventBasedNetListener();
            listener.PeerConnectedEvent += peer => Connected = peer;
            listener.NetworkReceiveEvent += (_, reader, _, _) => Received = reader.GetString();
            Net = new NetManager(listener, new ClientLinkLayer(hostKey));
            Net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0);
            var connect = new NetDataWriter();
            connect.Put(token);
            // The token rides in the connection request's data, which is where the host reads it.
            Net.Connect("127.0.0.1", port, connect);
        }

        public void Dispose() => Net.Stop();
    }

    /// <summary>
    /// Events fire only inside PollEvents, so both sides are polled on this thread. The loop stops
    /// when done is true or the time runs out, without failing, and leaves the assertion to the
    /// caller.
    /// </summary>
    static void Pump(Func<bool> done, Host host, Client client, int ms = 5000)
    {
        var until = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < until)
        {
            host.Net.PollEvents();
            client.Net.PollEvents();
            Thread.Sleep(5);
        }
    }

    [Fact]
    public void ClientHoldingTheHostKeyConnectsAndMessagesGoBothWays()
    {
        using var key = LinkKeyPair.Generate();
        using var host = new Host(key);
        using var client = new Client(key.Public, host.Net.LocalPort, "token-123");

        Pump(() => client.Connected != null, host, client);
        Assert.NotNull(client.Connected);
        Assert.Equal("token-123", host.Token);

        var hello = new NetDataWriter();
        hello.Put("hello");
        client.Connected!.Send(hello, DeliveryMethod.ReliableOrdered);
        Pump(() => client.Received != null, host, client);

        Assert.Equal("hello", host.Received);
        Assert.Equal("welcome hello", client.Received);
    }

    [Fact]
    public void ClientHoldingAnotherKeyNeverConnects()
    {
        using var key = LinkKeyPair.Generate();
        using var other = LinkKeyPair.Generate();
        using var host = new Host(key);
        using var client = new Client(other.Public, host.Net.LocalPort, "token-123");

        // Nothing should connect here, so a shorter wait is enough.
        Pump(() => client.Connected != null, host, client, 1500);

        Assert.Null(client.Connected);
        // The host never saw a request, so no token was recorded.
        Assert.Null(host.Token);
    }
}
