/*
 * The MRC plugin the supervisor runs for the [mrc] section: loads the settings file it names, runs
 * the relay on the plain and, when configured, the TLS listener, and serves the relay's counters
 * on the metrics endpoint when that is enabled. Any failure ends the run with its exception.
 */
using System.Net;
using System.Text;

namespace Mysticd.Plugins.Mrc;

public sealed class MrcServerPlugin : IMysticdPlugin
{
    public string Name => "MRC";

    public async Task RunAsync(PluginContext context, CancellationToken stop)
    {
        var settings = MrcServerSettings.Load(context.ResolvePath(context.GetSetting("Settings", "mrcserver.ini")));
        var address = await MrcServerSettings.ResolveAsync(settings.Host, stop);
        List<RelayListener> listeners = [new(new IPEndPoint(address, settings.Port), null)];
        if (settings.TlsEnabled)
            listeners.Add(new(new IPEndPoint(address, settings.TlsPort), new CertificateSource(settings.TlsCertificate, settings.TlsKey)));
        var server = new TcpRelayServer(context.Log);
        MetricsEndpoint? metrics = null;
        if (settings.MetricsEnabled)
        {
            metrics = new MetricsEndpoint(new IPEndPoint(IPAddress.Parse(settings.MetricsHost), settings.MetricsPort), () => Snapshot(server));
            metrics.Start();
        }
        // Whichever task ends first, by stop or by failure, stops the other; WhenAll then rethrows
        // the failure.
        using var running = CancellationTokenSource.CreateLinkedTokenSource(stop);
        List<Task> tasks = [server.RunAsync(listeners, running.Token)];
        if (metrics is not null) tasks.Add(metrics.ServeAsync(running.Token));
        await Task.WhenAny(tasks);
        running.Cancel();
        await Task.WhenAll(tasks);
    }

    private static string Snapshot(TcpRelayServer server)
    {
        var counters = server.Counters();
        var text = new StringBuilder();
        MetricsEndpoint.Sample(text, "mrc_connections", counters.Connections);
        MetricsEndpoint.Sample(text, "mrc_tls_connections", counters.TlsConnections);
        MetricsEndpoint.Sample(text, "mrc_sites", counters.Sites);
        MetricsEndpoint.Sample(text, "mrc_rooms", counters.Rooms);
        MetricsEndpoint.Sample(text, "mrc_users", counters.Users);
        MetricsEndpoint.Sample(text, "mrc_activity", counters.Activity);
        MetricsEndpoint.Sample(text, "mrc_routed_packets_total", counters.RoutedPackets, "counter");
        MetricsEndpoint.Sample(text, "mrc_accepted_connections_total", counters.AcceptedConnections, "counter");
        MetricsEndpoint.Sample(text, "mrc_tls_handshake_failures_total", counters.TlsHandshakeFailures, "counter");
        MetricsEndpoint.ProcessSamples(text, "mrc");
        return text.ToString();
    }
}
