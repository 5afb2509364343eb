/*
 * Loads relay listener settings from an INI file: a required [server] section with Host and Port,
 * an optional TLS port with certificate and key, and an optional [metrics] endpoint. Each value is
 * checked as it is read, and the first failure throws FormatException. ResolveAsync later turns
 * the stored Host into a single address.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Mysticd.Plugins.Mrc;

public sealed partial record MrcServerSettings(
    string Host,
    int Port,
    int TlsPort,
    string TlsCertificate,
    string TlsKey,
    bool MetricsEnabled,
    string MetricsHost,
    int MetricsPort)
{
    /// <summary>
    /// TLS is on only when a TlsPort was given; Load leaves it at 0 otherwise.
    /// </summary>
    public bool TlsEnabled => TlsPort > 0;

    public static MrcServerSettings Load(string path)
    {
        // Relative certificate and key paths are resolved against the settings file's own folder,
        // not the working directory.
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Dictionary<string, Dictionary<string, string>> sections = IniDocument.Read(path);
        if (!sections.TryGetValue("server", out Dictionary<string, string>? server))
            throw new FormatException(path + " has no [server] section");
        if (!server.TryGetValue("host", out string? host) || !server.TryGetValue("port", out string? port))
            throw new FormatException(path + " [server] needs Host and Port");
        // Host must start with a letter or digit and use only letters, digits, dots, colons and
        // hyphens, up to 253 characters. If it has a colon, it must also parse as an IP address,
        // as "fe80::1" does.
        if (!HostPattern().IsMatch(host) || host.Contains(':') && !IPAddress.TryParse(host, out _))
            throw new FormatException("Invalid MRC server host");
        int listenPort = ParsePort(port, "[server] Port");
        // Only false, in any letter case, is allowed; TLS is enabled solely through TlsPort.
        if (server.TryGetValue("tls", out string? tls) &&
            !tls.Equals("false", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("[server] Tls must stay false; use TlsPort for the TLS listener");
        int tlsPort = 0;
        string certificate = string.Empty;
        string key = string.Empty;
        string tlsText = server.GetValueOrDefault("tlsport", string.Empty);
        if (tlsText.Length > 0)
        {
            tlsPort = ParsePort(tlsText, "[server] TlsPort");
            if (tlsPort == listenPort)
                throw new FormatException("[server] TlsPort must differ from Port");
            certificate = Path.GetFullPath(server.GetValueOrDefault("tlscertificate", string.Empty), directory);
            key = Path.GetFullPath(server.GetValueOrDefault("tlskey", string.Empty), directory);
            // Emptiness is checked on the raw entries rather than on the resolved paths.
            if (server.GetValueOrDefault("tlscertificate", string.Empty).Length == 0 ||
                server.GetValueOrDefault("tlskey", string.Empty).Length == 0)
                throw new FormatException("[server] TlsPort needs TlsCertificate and TlsKey");
        }
        bool metricsEnabled = false;
        string metricsHost = string.Empty;
        int metricsPort = 0;
        if (sections.TryGetValue("metrics", out Dictionary<string, string>? metrics))
        {
            metricsEnabled = IniDocument.ParseBoolean(
                metrics.GetValueOrDefault("enabled", "false"), "[metrics] Enabled");
            if (metricsEnabled)
            {
                metricsHost = metrics.GetValueOrDefault("host", string.Empty);
                // Metrics host names are not resolved; only a literal IPv4 or IPv6 address is
                // accepted.
                if (!IPAddress.TryParse(metricsHost, out _))
                    throw new FormatException("[metrics] Host must be a literal IP address");
                metricsPort = ParsePort(metrics.GetValueOrDefault("serverport", string.Empty),
                    "[metrics] ServerPort");
            }
        }
        return new MrcServerSettings(host, listenPort, tlsPort, certificate, key,
            metricsEnabled, metricsHost, metricsPort);
    }

    public static async Task<IPAddress> ResolveAsync(string host, CancellationToken stop)
    {
        if (IPAddress.TryParse(host, out IPAddress? literal)) return literal;
        IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, stop);
        // IPv4 is preferred; another family is used only when no IPv4 address came back, and an
        // empty result throws.
        IPAddress? selected = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ??
            addresses.FirstOrDefault();
        if (selected is null)
            throw new FormatException("MRC server host " + host + " does not resolve");
        return selected;
    }

    private static int ParsePort(string text, string name)
    {
        // Non-numeric text and values outside 1 to 65535 both throw, so "0" or "70000" is
        // rejected.
        if (!int.TryParse(text, out int value) || value is < 1 or > 65535)
            throw new FormatException(name + " must be between 1 and 65535");
        return value;
    }

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9.:-]{0,252}$")]
    private static partial Regex HostPattern();
}
