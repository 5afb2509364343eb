/*
 * Answers HTTP GET /metrics with text from the snapshot delegate, handling one connection at a
 * time. Start must precede ServeAsync, which accepts until stop is cancelled and stops the
 * listener on exit. Sample and ProcessSamples append exposition lines a snapshot can use.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.Text;

namespace Mysticd;

public sealed class MetricsEndpoint
{
    private readonly Func<string> snapshot;
    private readonly TcpListener listener;

    public MetricsEndpoint(IPEndPoint endpoint, Func<string> snapshot)
    {
        this.snapshot = snapshot;
        listener = new TcpListener(endpoint);
    }

    public IPEndPoint LocalEndpoint => (IPEndPoint)listener.LocalEndpoint;
    public void Start() => listener.Start(16);

    public async Task ServeAsync(CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                using var client = await listener.AcceptTcpClientAsync(stop);
                // Read, write and timeout failures on one client are swallowed so the loop moves
                // to the next connection; once stop is signalled they propagate out of the loop
                // instead.
                try { await RespondAsync(client, stop); }
                catch (Exception exception) when ((exception is IOException or SocketException or OperationCanceledException) && !stop.IsCancellationRequested) { continue; }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
        finally { listener.Stop(); }
    }

    public static void Sample(StringBuilder text, string name, double value, string type = "gauge")
    {
        text.Append("# TYPE ").Append(name).Append(' ').Append(type).Append('\n');
        // Round-trip format with invariant culture keeps a dot as decimal separator and full
        // precision regardless of locale.
        text.Append(name).Append(' ').Append(value.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
    }

    public static void ProcessSamples(StringBuilder text, string prefix)
    {
        using var process = Process.GetCurrentProcess();
        // Clamped at zero in case the local clock reads earlier than the recorded start time.
        Sample(text, prefix + "_uptime_seconds", Math.Max(0, (DateTime.Now - process.StartTime).TotalSeconds));
        Sample(text, prefix + "_cpu_seconds_total", process.TotalProcessorTime.TotalSeconds, "counter");
        Sample(text, prefix + "_resident_bytes", process.WorkingSet64);
        Sample(text, prefix + "_process_up", 1);
    }

    private async Task RespondAsync(TcpClient client, CancellationToken stop)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
        deadline.CancelAfter(TimeSpan.FromSeconds(2));
        var stream = client.GetStream();
        var header = new StringBuilder();
        var one = new byte[1];
        while (header.Length < 4096)
        {
            var read = await stream.ReadAsync(one, deadline.Token);
            // Reading stops at end of stream or at a non-ASCII byte, and the header is capped at
            // 4096 characters.
            if (read == 0 || one[0] > 127) break;
            header.Append((char)one[0]);
            if (header.Length >= 4 && header.ToString(header.Length - 4, 4) == "\r\n\r\n") break;
        }
        var request = header.ToString();
        var status = "400 Bad Request";
        var body = "Bad request\n";
        // Without the blank line that ends the header (truncated, oversized or non-ASCII input),
        // the reply stays 400.
        if (request.EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            var fields = request.Split("\r\n")[0].Split(' ');
            // Only the request line is inspected; e.g. "GET /metrics HTTP/1.1" gives 200, "POST
            // /metrics HTTP/1.1" gives 405, "GET / HTTP/1.0" gives 404.
            if (fields.Length == 3 && fields[2] is "HTTP/1.1" or "HTTP/1.0")
            {
                if (fields[0] != "GET") { status = "405 Method Not Allowed"; body = "GET required\n"; }
                else if (fields[1] != "/metrics") { status = "404 Not Found"; body = "Not found\n"; }
                else { status = "200 OK"; body = snapshot(); }
            }
        }
        var payload = Encoding.UTF8.GetBytes(body);
        // Content-Length is the UTF-8 byte count rather than the character count, and the
        // connection closes after this one reply.
        var response = "HTTP/1.1 " + status + "\r\n" +
            "Content-Type: text/plain; version=0.0.4; charset=utf-8\r\n" +
            "Content-Length: " + payload.Length + "\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(response), deadline.Token);
        await stream.WriteAsync(payload, deadline.Token);
    }
}
