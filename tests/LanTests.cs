/*
 * Tests the LAN path over loopback sockets, first with bare NetworkSession pairs and then with
 * GameWindows given those sessions through the reflection helpers. Connect pairs a host and a
 * joiner, Next polls a session's queue, and Play steps the windows until a condition holds.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GunV1.Tests;

public class LanTests
{
    /// <summary>
    /// Port 0 lets the system pick an unused port, and the probe is stopped so HostAsync can bind
    /// that number.
    /// </summary>
    private static int FreePort()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static (NetworkSession Host, NetworkSession Join) Connect()
    {
        int port = FreePort();
        // HostAsync starts its listener before its first await, so JoinAsync can connect at once;
        // the host task finishes only after that accept, so it is awaited last.
        Task<NetworkSession> host = NetworkSession.HostAsync(port, CancellationToken.None);
        NetworkSession join = NetworkSession.JoinAsync("127.0.0.1", port, CancellationToken.None).GetAwaiter().GetResult();
        return (host.GetAwaiter().GetResult(), join);
    }

    private static NetworkMessage? Next(NetworkSession session)
    {
        // Waits up to 500 × 10 ms; a null result is a line that did not parse, while an empty
        // queue ends in TimeoutException.
        for (int wait = 0; wait < 500; wait++)
        {
            if (session.TryRead(out NetworkMessage? message)) return message;
            Thread.Sleep(10);
        }
        throw new TimeoutException("Nothing arrived.");
    }

    private static void Play(Func<bool> until, params GameWindow[] games)
    {
        // At most 200 frames of 0.05 s each; the sleep gives the reader threads time to queue what
        // the other side sent.
        for (int frame = 0; frame < 200 && !until(); frame++)
        {
            foreach (GameWindow game in games) game.Frames(1);
            Thread.Sleep(5);
        }
        Assert.True(until());
    }

    [Fact]
    public void SessionsExchangeStatesAndReportADroppedPeer()
    {
        var (host, join) = Connect();
        using (host)
        {
            host.Send(new() { Type = "state", X = 1.5, Elapsed = 2, Walls = [new(3, 4, 0.5)] });
            NetworkMessage received = Next(join)!;
            Assert.Equal(("state", 1.5, 2.0), (received.Type, received.X, received.Elapsed));
            Assert.Equal(new WallSnapshot(3, 4, 0.5), Assert.Single(received.Walls!));

            join.Send(new() { Type = "state", Z = -2, Walls = [new(-1, 6, 3.1)] });
            received = Next(host)!;
            Assert.Equal(-2.0, received.Z);
            Assert.Equal(new WallSnapshot(-1, 6, 3.1), Assert.Single(received.Walls!));

            // The host keeps writing so that either its reader hits the end of the stream or a
            // write fails; both paths reach Drop.
            join.Dispose();
            for (int send = 0; send < 20; send++)
            {
                host.Send(new() { Type = "state" });
                Thread.Sleep(5);
            }
            NetworkMessage dropped = Next(host)!;
            Assert.Equal("disconnected", dropped.Type);
            Assert.False(string.IsNullOrEmpty(dropped.Error));
            // Drop queues only on the first failure, so a second path failing must add nothing.
            Thread.Sleep(100);
            Assert.False(host.TryRead(out _));
        }
    }

    [Fact]
    public async Task ALineThatIsNotJsonReadsAsNull()
    {
        int port = FreePort();
        Task<NetworkSession> hosting = NetworkSession.HostAsync(port, CancellationToken.None);
        using TcpClient peer = new("127.0.0.1", port);
        using NetworkSession host = await hosting;
        byte[] line = Encoding.UTF8.GetBytes("not json\n{\"Type\":\"hit\"}\n");
        peer.GetStream().Write(line, 0, line.Length);
        // The two lines come out in order, the bad one as null.
        Assert.Null(Next(host));
        Assert.Equal("hit", Next(host)!.Type);
    }

    [Fact]
    public async Task HostingStopsOnCancelAndJoiningNeedsAListener()
    {
        int port = FreePort();
        using CancellationTokenSource cancellation = new();
        Task<NetworkSession> hosting = NetworkSession.HostAsync(port, cancellation.Token);
        // Cancelling stops the listener through the token registration, and HostAsync turns the
        // failed accept into OperationCanceledException.
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => hosting);

        // The listener was stopped, so this join must fail.
        Exception refused = await Assert.ThrowsAnyAsync<Exception>(() => NetworkSession.JoinAsync("127.0.0.1", port, CancellationToken.None));
        Assert.True(refused is SocketException or IOException, refused.ToString());
    }

    [Fact]
    public void TwoWindowsPlayALanRound()
    {
        var (hostSession, joinSession) = Connect();
        using GameWindow host = new(), join = new();
        host.Call("BeginNetworkGame", hostSession, true);
        join.Call("BeginNetworkGame", joinSession, false);
        object joinerOnHost = host.Get("networkOpponent")!, hostOnJoiner = join.Get("networkOpponent")!;

        join.Set("playerX", 2.0);
        host.Set("playerX", -1.0);
        // Each side must see the other's X, so state travels both ways.
        Play(() => (double)joinerOnHost.Get("X")! == 2.0 && (double)hostOnJoiner.Get("X")! == -1.0, host, join);

        join.Set("playerX", 0.0);
        host.Set("playerX", 0.0);
        Play(() => (double)joinerOnHost.Get("X")! == 0.0, host, join);
        // Both at X 0 puts the joiner straight ahead, as ShootAtChest needs; the hit must show on
        // the joiner's own health.
        host.ShootAtChest(joinerOnHost);
        Play(() => (double)join.Get("health")! == 65, host, join);

        join.Press(Keys.Q);
        Play(() => join.Items("walls").Count == 1, host, join);
        Assert.Equal(10.5, (double)Assert.Single(host.Items("walls")).Get("Z")!, 6);

        join.Set("health", 0.0);
        // Zero health on the joiner ends the round on both windows, with opposite results.
        Play(() => host.Mode() == "Won", host, join);
        Assert.Equal("Lost", join.Mode());
    }

    [Fact]
    public void ADroppedLinkEndsTheRoundWithItsReason()
    {
        var (hostSession, joinSession) = Connect();
        using GameWindow host = new();
        host.Call("BeginNetworkGame", hostSession, true);
        // Only the joiner closes, so the host must notice the drop itself.
        joinSession.Dispose();
        Play(() => host.Mode() == "Lost", host);
        Assert.Equal("LAN CONNECTION LOST", host.Get("toast"));
        Assert.NotEqual("", host.Get("networkStatus"));
    }

    [Theory]
    [InlineData("::1")]
    [InlineData("host.lan")]
    public void JoiningRefusesAnAddressThatIsNotIPv4(string address)
    {
        using GameWindow game = new();
        game.Call("JoinLanGame", address);
        Assert.StartsWith("Enter a valid IPv4 address", (string)game.Get("networkStatus")!);
        Assert.Null(game.Get("network"));
    }
}
