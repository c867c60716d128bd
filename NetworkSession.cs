using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace GunV1;

/// <summary>
/// The TCP link between host and joining player. Each message travels as one line of JSON; a
/// background reader queues what arrives, so TryRead never blocks the frame loop.
/// </summary>
internal sealed class NetworkSession : IDisposable
{
    private readonly TcpClient client;

    private readonly StreamWriter writer;

    private readonly ConcurrentQueue<NetworkMessage?> received = new();

    private int closed;

    private NetworkSession(TcpClient client)
    {
        this.client = client;
        NetworkStream stream = client.GetStream();
        writer = new StreamWriter(stream) { AutoFlush = true };
        StreamReader reader = new(stream);
        _ = Task.Run(() => ReadLines(reader));
    }

    /// <summary>
    /// Listens on every IPv4 address of this machine until one player connects, then stops
    /// listening.
    /// </summary>
    public static async Task<NetworkSession> HostAsync(int port, CancellationToken cancellationToken)
    {
        TcpListener listener = new(IPAddress.Any, port);
        listener.Start();
        try
        {
            using (cancellationToken.Register(listener.Stop))
            {
                return new NetworkSession(await listener.AcceptTcpClientAsync().ConfigureAwait(false));
            }
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        finally
        {
            listener.Stop();
        }
    }

    public static async Task<NetworkSession> JoinAsync(string address, int port, CancellationToken cancellationToken)
    {
        TcpClient client = new();
        try
        {
            await client.ConnectAsync(address, port, cancellationToken).ConfigureAwait(false);
            return new NetworkSession(client);
        }
        catch
        {
            client.Close();
            throw;
        }
    }

    /// <summary>
    /// A failed write ends the session as a failed read does, instead of throwing into the frame
    /// loop.
    /// </summary>
    public void Send(NetworkMessage message)
    {
        try
        {
            writer.WriteLine(JsonSerializer.Serialize(message));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            Drop(ex.Message);
        }
    }

    /// <summary>
    /// Hands out received messages oldest first; a line that does not parse comes out as null.
    /// </summary>
    public bool TryRead(out NetworkMessage? message) => received.TryDequeue(out message);

    public void Dispose()
    {
        Interlocked.Exchange(ref closed, 1);
        client.Close();
    }

    private void ReadLines(StreamReader reader)
    {
        string reason = "The other player left the match.";
        try
        {
            while (reader.ReadLine() is string line)
            {
                received.Enqueue(Parse(line));
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            reason = ex.Message;
        }
        Drop(reason);
    }

    private static NetworkMessage? Parse(string line)
    {
        try
        {
            return JsonSerializer.Deserialize<NetworkMessage>(line);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Queues one "disconnected" message, only for the first failure and never after Dispose.
    /// </summary>
    private void Drop(string reason)
    {
        if (Interlocked.Exchange(ref closed, 1) == 0)
        {
            received.Enqueue(new NetworkMessage { Type = "disconnected", Error = reason });
        }
        client.Close();
    }
}
