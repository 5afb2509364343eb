/*
 * The rules under the jobs: INI parsing, the MRC settings checks, the metrics endpoint's answers,
 * and the MRC plugin ending its run when a listener cannot bind.
 */
using System.Net;
using System.Net.Sockets;
using Mysticd.Plugins.Mrc;

namespace Mysticd.Tests;

/// <summary>
/// Each instance gets its own temporary folder, and tests write mrcserver.ini into it.
/// </summary>
public class SettingsTests
{
    private readonly string folder = Directory.CreateTempSubdirectory("mrc-settings").FullName;

    /// <summary>
    /// A key before any section, a section repeated with different case, a key repeated with
    /// different case, and a line with no "=".
    /// </summary>
    [Theory]
    [InlineData("Key=1")]
    [InlineData("[a]\n[A]")]
    [InlineData("[a]\nKey=1\nKEY=2")]
    [InlineData("[a]\nno equals sign")]
    public void IniRejectsLinesItCannotPlace(string text)
        => Assert.Throws<FormatException>(() => IniDocument.Parse(text.Split('\n')));

    [Fact]
    public void IniLowercasesNamesAndSkipsComments()
    {
        // The byte-order mark on the first line and the "#" and ";" comment lines are skipped.
        // Names are lowercased, values trimmed, and an empty value is kept as "".
        var sections = IniDocument.Parse(["\uFEFF# comment", "[Server]", "; note", "Host = bbs.example ", "Empty="]);
        Assert.Equal(new Dictionary<string, string> { ["host"] = "bbs.example", ["empty"] = "" }, sections["server"]);
        // Only recognised boolean words are accepted; "yes" throws.
        Assert.Throws<FormatException>(() => IniDocument.ParseBoolean("yes", "Enabled"));
    }

    /// <summary>
    /// Each case breaks one rule and names a fragment of the expected message.
    /// </summary>
    [Theory]
    [InlineData("[metrics]\nEnabled=false", "no [server] section")]
    [InlineData("[server]\nHost=bbs", "needs Host and Port")]
    [InlineData("[server]\nHost=-bbs\nPort=5000", "Invalid MRC server host")]
    [InlineData("[server]\nHost=bbs:1\nPort=5000", "Invalid MRC server host")]
    [InlineData("[server]\nHost=bbs\nPort=70000", "Port must be between 1 and 65535")]
    [InlineData("[server]\nHost=bbs\nPort=5000\nTls=true", "Tls must stay false")]
    [InlineData("[server]\nHost=bbs\nPort=5000\nTlsPort=5000", "TlsPort must differ from Port")]
    [InlineData("[server]\nHost=bbs\nPort=5000\nTlsPort=5001\nTlsCertificate=c.pem", "needs TlsCertificate and TlsKey")]
    [InlineData("[server]\nHost=bbs\nPort=5000\n[metrics]\nEnabled=true\nHost=localhost\nServerPort=9400", "literal IP address")]
    [InlineData("[server]\nHost=bbs\nPort=5000\n[metrics]\nEnabled=true\nHost=::1", "ServerPort must be between")]
    public void MrcSettingsRejectBadValues(string text, string message)
    {
        var path = Path.Combine(folder, "mrcserver.ini");
        File.WriteAllText(path, text);
        Assert.Contains(message, Assert.Throws<FormatException>(() => MrcServerSettings.Load(path)).Message);
    }

    [Fact]
    public void MrcSettingsResolveTlsFilesBesideTheSettingsFile()
    {
        var path = Path.Combine(folder, "mrcserver.ini");
        File.WriteAllText(path, "[server]\nHost=fe80::1\nPort=5000\nTls=FALSE\nTlsPort=5001\nTlsCertificate=tls/c.pem\nTlsKey=/etc/k.pem\n");
        // "FALSE" parses regardless of case. A relative certificate path resolves against the
        // settings file's folder, while the absolute key path stays as written; metrics left off
        // gives "" and 0.
        Assert.Equal(new MrcServerSettings("fe80::1", 5000, 5001, Path.Combine(folder, "tls", "c.pem"), "/etc/k.pem", false, "", 0),
            MrcServerSettings.Load(path));
    }

    /// <summary>
    /// The last case never sends the blank line that ends the headers, so it is expected to get
    /// 400.
    /// </summary>
    [Theory]
    [InlineData("GET /metrics HTTP/1.1\r\nHost: x\r\n\r\n", "HTTP/1.1 200 OK")]
    [InlineData("GET / HTTP/1.0\r\n\r\n", "HTTP/1.1 404 Not Found")]
    [InlineData("POST /metrics HTTP/1.1\r\n\r\n", "HTTP/1.1 405 Method Not Allowed")]
    [InlineData("GET /metrics HTTP/2\r\n\r\n", "HTTP/1.1 400 Bad Request")]
    [InlineData("GET /metrics HTTP/1.1\r\n", "HTTP/1.1 400 Bad Request")]
    public async Task MetricsAnswersOnlyGetOfMetrics(string request, string status)
    {
        // A fixed snapshot and port 0; LocalEndpoint gives the real port after Start.
        var endpoint = new MetricsEndpoint(new IPEndPoint(IPAddress.Loopback, 0), () => "up 1\n");
        endpoint.Start();
        using var stop = new CancellationTokenSource();
        var serving = endpoint.ServeAsync(stop.Token);
        var response = await Support.HttpAsync(endpoint.LocalEndpoint.Port, request);
        Assert.StartsWith(status + "\r\n", response);
        // Only the 200 answer ends with the snapshot after the blank line.
        Assert.Equal(status.EndsWith("OK"), response.EndsWith("\r\n\r\nup 1\n"));
        stop.Cancel();
        await serving;
    }

    [Fact]
    public async Task PluginRunEndsWithBindFailureWhileMetricsServe()
    {
        // Holding this port open makes the plugin's relay bind fail.
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        File.WriteAllText(Path.Combine(folder, "mrcserver.ini"),
            $"[server]\nHost=127.0.0.1\nPort={((IPEndPoint)taken.LocalEndpoint).Port}\n[metrics]\nEnabled=true\nHost=127.0.0.1\nServerPort={Support.FreePort()}\n");
        // An empty settings dictionary makes the plugin load the default mrcserver.ini from
        // folder.
        var context = new PluginContext(folder, new Dictionary<string, string>(), new FileLog(null, null, null));
        // The relay's failure cancels the linked token that the metrics task serves on, so
        // RunAsync ends with the SocketException. The 10-second limit turns a hang into a failure.
        await Assert.ThrowsAsync<SocketException>(() => new MrcServerPlugin().RunAsync(context, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10)));
        // The failure also reaches a caller waiting for the relay to start.
        var server = new TcpRelayServer(context.Log);
        // The single-endpoint overload of RunAsync.
        var running = server.RunAsync((IPEndPoint)taken.LocalEndpoint, CancellationToken.None);
        // Started faults with the same bind exception instead of staying pending.
        await Assert.ThrowsAsync<SocketException>(() => server.Started.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await Assert.ThrowsAsync<SocketException>(() => running);
    }
}
