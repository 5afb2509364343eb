/*
 * Accepts TCP connections on one or more listeners, optionally wrapping each in TLS, and hands
 * every admitted socket to a RelayHost that decides what to route. Each connection gets a reader
 * task that feeds incoming bytes to the host, which frames them into lines, and a writer task
 * that drains the peer's output queue whenever Pump signals it. A 250 ms tick lets the host do
 * timed work and pumps output again. One lock, gate, guards the host, peer queues, decoders and
 * the connection table; only the accept and handshake-failure totals use Interlocked instead. On
 * stop, listeners close and each connection's queued output is written with a deadline.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Mysticd.Plugins.Mrc;

/// <summary>
/// Snapshot returned by Counters; AcceptedConnections and TlsHandshakeFailures are running totals
/// kept by this server, while Connections and TlsConnections count entries currently in the
/// connection table.
/// </summary>
public sealed record RelayCounters(
    int Connections,
    int TlsConnections,
    int Sites,
    int Rooms,
    int Users,
    int Activity,
    long RoutedPackets,
    long AcceptedConnections,
    long TlsHandshakeFailures);

public sealed class TcpRelayServer
{
    /// <summary>
    /// Upper bound on any single packet write, both in the writer loop and while flushing at
    /// shutdown.
    /// </summary>
    private static readonly TimeSpan SendDeadline = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A TLS client that has not finished its handshake within this time is dropped and counted as
    /// a failure.
    /// </summary>
    private static readonly TimeSpan HandshakeDeadline = TimeSpan.FromSeconds(10);

    private sealed class Connection(Socket socket, Stream stream, RelayPeer peer, bool tls)
    {
        public Socket Socket { get; } = socket;
        public Stream Stream { get; } = stream;
        public RelayPeer Peer { get; } = peer;
        public bool Tls { get; } = tls;
        /// <summary>
        /// Created with count zero and maximum one, so it acts as a wake-up flag; Pump checks
        /// CurrentCount before releasing because a release past the maximum throws.
        /// </summary>
        public SemaphoreSlim Signal { get; } = new(0, 1);
        public CancellationTokenSource Closing { get; } = new();
        public Task Reader { get; set; } = null!;
        public Task Writer { get; set; } = null!;

        /// <summary>
        /// Cancelling first ends the pending read and signal waits; the reader, the writer, Pump
        /// and shutdown can all reach this for the same connection.
        /// </summary>
        public void Close()
        {
            Closing.Cancel();
            Stream.Dispose();
            Socket.Dispose();
        }
    }

    /// <summary>
    /// Also serialises each connection's FrameDecoder use and every peer's Output queue and Closed
    /// flag.
    /// </summary>
    private readonly object gate = new();
    private readonly RelayHost host;
    private readonly IPluginLog log;
    private readonly Dictionary<RelayPeer, Connection> connections = new();
    private long acceptedConnections;
    private long tlsHandshakeFailures;

    public TcpRelayServer(IPluginLog log)
    {
        this.log = log;
        host = new RelayHost(log.Write);
    }

    /// <summary>
    /// Filled as each listener binds, so a caller that asked for port 0 can read the assigned port
    /// once Started completes.
    /// </summary>
    public List<IPEndPoint> LocalEndpoints { get; } = [];

    public IPEndPoint? LocalEndpoint => LocalEndpoints.FirstOrDefault();

    public TaskCompletionSource Started { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Monotonic seconds as a double: 30,000,000 ticks at a frequency of 10,000,000 gives 3.0.
    /// Every time value passed to the host comes from here.
    /// </summary>
    public static double Now() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    public (int Sites, int Rooms, int Users, int Activity) Stats()
    {
        lock (gate) return host.Stats(Now());
    }

    public RelayCounters Counters()
    {
        lock (gate)
        {
            // Host stats and table counts are read under the same lock, so they describe one
            // moment.
            var (sites, rooms, users, activity) = host.Stats(Now());
            return new RelayCounters(
                connections.Count,
                connections.Values.Count(c => c.Tls),
                sites,
                rooms,
                users,
                activity,
                host.RoutedPackets,
                Interlocked.Read(ref acceptedConnections),
                Interlocked.Read(ref tlsHandshakeFailures));
        }
    }

    /// <summary>
    /// Single plain-TCP listener; a null certificate selects plain mode.
    /// </summary>
    public Task RunAsync(IPEndPoint endpoint, CancellationToken stop) =>
        RunAsync([new RelayListener(endpoint, null)], stop);

    public async Task RunAsync(
        IReadOnlyList<RelayListener> listeners,
        CancellationToken stop)
    {
        var bound = new List<(TcpListener Listener, RelayListener Definition)>();
        try
        {
            foreach (var definition in listeners)
            {
                var listener = new TcpListener(definition.Endpoint);
                listener.Server.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.ReuseAddress,
                    true);
                // Backlog of 20 pending connections per listener.
                listener.Start(20);
                bound.Add((listener, definition));
                LocalEndpoints.Add((IPEndPoint)listener.LocalEndpoint);
                var mode = definition.Certificate is null ? "plain TCP" : "TLS";
                log.Write($"MRC host started on {listener.LocalEndpoint} ({mode})");
            }

            // Signalled only after every listener has bound and its endpoint is recorded.
            Started.TrySetResult();
            var tasks = new List<Task> { TickAsync(stop) };
            foreach (var (listener, definition) in bound)
                tasks.Add(AcceptLoopAsync(listener, definition, stop));
            // The tick loop ends by throwing OperationCanceledException on stop, which WhenAll
            // rethrows and the filter below absorbs.
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // A bind failure faults Started, so a caller awaiting it is not left waiting.
            Started.TrySetException(error);
            throw;
        }
        finally
        {
            // Runs even when a bind fails partway, stopping only the listeners already bound.
            foreach (var (listener, _) in bound) listener.Stop();
            await ShutdownAsync();
            log.Write("MRC host stopped");
        }
    }

    private async Task AcceptLoopAsync(
        TcpListener listener,
        RelayListener definition,
        CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var socket = await listener.AcceptSocketAsync(stop);
                // Disables Nagle so short line packets are sent immediately.
                socket.NoDelay = true;
                Interlocked.Increment(ref acceptedConnections);
                // Plain sockets are admitted inline; TLS handshakes run unawaited so a slow client
                // does not hold up the accept loop.
                if (definition.Certificate is null)
                    Accept(socket, new NetworkStream(socket, ownsSocket: true), false);
                else
                    _ = HandshakeAsync(socket, definition.Certificate, stop);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }

    private async Task HandshakeAsync(
        Socket socket,
        CertificateSource certificate,
        CancellationToken stop)
    {
        // The SslStream owns the NetworkStream, which owns the socket, so disposing it on failure
        // also closes the socket.
        SslStream stream = new(
            new NetworkStream(socket, ownsSocket: true),
            leaveInnerStreamOpen: false);
        try
        {
            // Linked to stop so a shutdown also aborts handshakes in progress.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
            deadline.CancelAfter(HandshakeDeadline);
            SslServerAuthenticationOptions options = new()
            {
                ServerCertificate = certificate.Get(),
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            };
            await stream.AuthenticateAsServerAsync(options, deadline.Token);
            Accept(socket, stream, true);
        }
        catch (Exception error) when (
            error is AuthenticationException or IOException or SocketException
                or OperationCanceledException)
        {
            Interlocked.Increment(ref tlsHandshakeFailures);
            await stream.DisposeAsync();
        }
    }

    private void Accept(Socket socket, Stream stream, bool tls)
    {
        RelayPeer peer = new(Now());
        lock (gate)
        {
            // The host may refuse the peer; disposing the stream then closes the socket and no
            // tasks are started.
            if (!host.Accept(peer))
            {
                stream.Dispose();
                return;
            }

            Connection connection = new(socket, stream, peer, tls);
            connections[peer] = connection;
            // Both tasks start inside the lock, so the connection is in the table before either
            // can reach Pump or Drop.
            connection.Reader = ReadAsync(connection);
            connection.Writer = WriteAsync(connection);
        }
    }

    private async Task ReadAsync(Connection connection)
    {
        // A greeting or frame split across reads is held by the host until it is complete.
        byte[] bytes = new byte[2048];
        try
        {
            while (true)
            {
                int count = await connection.Stream.ReadAsync(
                    bytes,
                    connection.Closing.Token);
                // Zero bytes means the remote side closed its end.
                if (count == 0) break;
                lock (gate)
                {
                    host.Read(connection.Peer, bytes.AsSpan(0, count), Now());
                    // Pumping after each read wakes the writers of any peers the host queued
                    // output for.
                    Pump();
                }
            }
        }
        catch (IOException)
        {
        }
        catch (SocketException)
        {
        }
        catch (ProtocolException error)
        {
            log.Write($"MRC protocol error: {error.Message}");
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // However the loop ended, the host learns the peer left before the socket closes;
            // closing also cancels the writer via Closing.
            lock (gate) host.Drop(connection.Peer);
            connection.Close();
        }
    }

    private async Task WriteAsync(Connection connection)
    {
        try
        {
            while (!connection.Closing.IsCancellationRequested)
            {
                await connection.Signal.WaitAsync(connection.Closing.Token);
                // Drains the whole queue per wake-up, since Pump can release the signal only once
                // while the writer is busy.
                while (true)
                {
                    byte[]? packet;
                    lock (gate)
                    {
                        // Closed may be set by the host or by this writer; queued packets are then
                        // abandoned.
                        if (connection.Peer.Closed) break;
                        packet = connection.Peer.Output.Count == 0
                            ? null
                            : connection.Peer.Output.ToArray();
                        connection.Peer.Output.Clear();
                    }

                    if (packet is null) break;
                    using CancellationTokenSource deadline =
                        CancellationTokenSource.CreateLinkedTokenSource(
                            connection.Closing.Token);
                    // A receiver that stops reading holds the writer at most five seconds; the
                    // timeout cancels the write and the finally closes the connection.
                    deadline.CancelAfter(SendDeadline);
                    await connection.Stream.WriteAsync(packet, deadline.Token);
                }
            }
        }
        catch (IOException)
        {
        }
        catch (SocketException)
        {
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Marking the peer closed lets the next Pump remove it from the table.
            lock (gate) connection.Peer.Closed = true;
            connection.Close();
        }
    }

    private async Task TickAsync(CancellationToken stop)
    {
        using PeriodicTimer timer = new(TimeSpan.FromMilliseconds(250));
        while (await timer.WaitForNextTickAsync(stop))
        {
            lock (gate)
            {
                host.Tick(Now());
                Pump();
            }
        }
    }

    private void Pump()
    {
        // Iterates a copy because entries are removed during the loop.
        foreach (Connection connection in connections.Values.ToList())
        {
            if (connection.Peer.Closed)
            {
                connections.Remove(connection.Peer);
                connection.Close();
                continue;
            }

            // Releases only when output is waiting and the flag is not already set.
            if (connection.Peer.Output.Count > 0 && connection.Signal.CurrentCount == 0)
                connection.Signal.Release();
        }
    }

    private async Task ShutdownAsync()
    {
        // Packets are collected under the lock and written outside it, since awaiting inside a
        // lock is not allowed.
        List<(Connection Connection, byte[] Packet)> final = [];
        lock (gate)
        {
            // Every connection is listed, so the loop below also closes those with nothing queued.
            foreach (var connection in connections.Values)
            {
                final.Add((connection, connection.Peer.Output.ToArray()));
                connection.Peer.Output.Clear();
            }
            connections.Clear();
        }

        foreach (var (connection, packet) in final)
        {
            try
            {
                using CancellationTokenSource deadline = new(SendDeadline);
                await connection.Stream.WriteAsync(packet, deadline.Token);
            }
            catch
            {
            }
            finally
            {
                connection.Close();
            }
        }
    }

}
