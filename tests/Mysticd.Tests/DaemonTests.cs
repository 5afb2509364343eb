/*
 * Runs the built mysticd as a process: its command line, its settings errors, and the supervisor
 * with the MRC plugin, systemd notification, logging, restart and signals.
 */
using System.Net.Sockets;
using System.Text;

namespace Mysticd.Tests;

/// <summary>
/// Every instance gets its own fresh temporary folder as root, so each test's settings, log and
/// socket files live apart and paths in the daemon's output can be compared against root.
/// </summary>
public class DaemonTests
{
    /// <summary>
    /// POSIX signal numbers, passed straight to kill through Daemon.Signal.
    /// </summary>
    private const int SigInt = 2;
    private const int SigTerm = 15;
    private readonly string root = Directory.CreateTempSubdirectory("mysticd").FullName;

    /// <summary>
    /// Creates any parent folders first, so names such as "logs/core.log" work; the full path it
    /// returns is what goes after --config or is read back later.
    /// </summary>
    private string Write(string name, string text)
    {
        var path = Path.Combine(root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task VersionPrintsAssemblyVersion()
    {
        // The expected text is the program name plus the version of the assembly that holds
        // PluginSupervisor.
        using var daemon = new Daemon("--version");
        Assert.Equal(0, await daemon.ExitAsync());
        Assert.Equal("mysticd " + typeof(PluginSupervisor).Assembly.GetName().Version, daemon.Output);
    }

    /// <summary>
    /// "--verbose" is an unknown switch and a bare "--config" has no value; both are expected to
    /// exit with code 2 and print only the usage line.
    /// </summary>
    [Theory]
    [InlineData("--verbose")]
    [InlineData("--config")]
    public async Task OtherArgumentsPrintUsage(string arguments)
    {
        using var daemon = new Daemon(arguments);
        Assert.Equal(2, await daemon.ExitAsync());
        Assert.Equal("Usage: mysticd [--config <mysticd.ini>] [--version]", daemon.Output);
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("[mysticd]\nnot an entry\n", "Invalid INI entry")]
    [InlineData("[mysticd]\nMysticRoot=missing\n", "does not exist")]
    public async Task UnloadableSettingsExitWithOne(string? text, string reason)
    {
        var path = Path.Combine(root, "mysticd.ini");
        // With null no file is written, so that case fails on a missing settings file.
        if (text != null) File.WriteAllText(path, text);
        using var daemon = new Daemon("--config " + path);
        Assert.Equal(1, await daemon.ExitAsync());
        // Every load failure is expected to start with this prefix naming the file; the reason
        // follows it.
        Assert.StartsWith("mysticd: cannot load " + path + ": ", daemon.Output);
        Assert.Contains(reason, daemon.Output);
    }

    [Fact]
    public async Task RunsRelayWithMetricsAndStopsOnSigterm()
    {
        // FreePort releases both ports again, so the daemon can bind them itself.
        int port = Support.FreePort(), metricsPort = Support.FreePort();
        // LogFile is relative to the Mystic root, and [mrc] names its own settings file; [chat]
        // has no installed plugin and is expected to give only a warning line.
        var config = Write("mysticd.ini", "[mysticd]\nLogFile=logs/core.log\n[mrc]\nEnabled=true\nSettings=mrc.ini\n[chat]\nEnabled=true\n");
        Write("mrc.ini", $"[server]\nHost=127.0.0.1\nPort={port}\n[metrics]\nEnabled=true\nHost=127.0.0.1\nServerPort={metricsPort}\n");
        // Creates logs/core.log and its folder up front; the test reads this file after the daemon
        // exits.
        var log = Write("logs/core.log", "");
        // A Unix datagram socket bound at socketPath, which Daemon passes as NOTIFY_SOCKET, so the
        // test receives the daemon's READY=1 and STOPPING=1 messages.
        using var notify = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
        var socketPath = Path.Combine(root, "notify.sock");
        notify.Bind(new UnixDomainSocketEndPoint(socketPath));
        // 20000 ms, so Receive throws instead of blocking the test forever when no message
        // arrives.
        notify.ReceiveTimeout = 20000;
        var datagram = new byte[64];

        using var daemon = new Daemon("--config " + config, socketPath);
        // Receive blocks until the first datagram, which must be exactly READY=1.
        Assert.Equal("READY=1", Encoding.ASCII.GetString(datagram, 0, notify.Receive(datagram)));
        await daemon.WaitForAsync($"MRC host started on 127.0.0.1:{port} (plain TCP) [MRC]");
        Assert.Contains("mysticd started, Mystic root " + root, daemon.Output);
        Assert.Contains("mysticd.ini section [chat] belongs to no installed plugin", daemon.Output);
        using (var client = await LineClient.ConnectAsync(port))
        {
            client.Send("Test BBS~Soft/1.2.9\n");
            Assert.Equal("SERVER~~~CLIENT~~~HELLO~", await client.ReadAsync());
        }
        var metrics = await Support.HttpAsync(metricsPort, "GET /metrics HTTP/1.1\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 200 OK", metrics);
        // The leading and trailing newlines make this match the whole sample line, so exactly one
        // accepted connection is expected.
        Assert.Contains("\nmrc_accepted_connections_total 1\n", metrics);

        // SIGTERM is expected to send STOPPING=1, then exit with code 0 after "mysticd stopped" is
        // the last line written to the log file.
        daemon.Signal(SigTerm);
        Assert.Equal("STOPPING=1", Encoding.ASCII.GetString(datagram, 0, notify.Receive(datagram)));
        Assert.Equal(0, await daemon.ExitAsync());
        Assert.Contains("mysticd stopped", daemon.Output);
        var written = File.ReadAllText(log);
        Assert.Contains("Plugin MRC starting", written);
        Assert.Contains("Client (Test_BBS) connected", written);
        Assert.EndsWith("mysticd stopped\n", written);
    }

    [Fact]
    public async Task DisabledPluginIsSkippedAndSigintStops()
    {
        // No [mysticd] section and MRC turned off, so no plugin runs.
        var config = Write("mysticd.ini", "[mrc]\nEnabled=false\n");
        using var daemon = new Daemon("--config " + config);
        await daemon.WaitForAsync("mysticd stopped");
        Assert.Contains("Plugin MRC is disabled", daemon.Output);
        daemon.Signal(SigInt);
        Assert.Equal(0, await daemon.ExitAsync());
        // With no LogFile set, no logs/mysticd.log is expected under root.
        Assert.False(File.Exists(Path.Combine(root, "logs", "mysticd.log")));
    }

    [Fact]
    public async Task FailingPluginRestartsWithDoublingPause()
    {
        // No Settings key, so the plugin falls back to mrcserver.ini; Port=0 fails the settings
        // check on every run.
        var config = Write("mysticd.ini", "[mrc]\nEnabled=true\n");
        Write("mrcserver.ini", "[server]\nHost=127.0.0.1\nPort=0\n");
        using var daemon = new Daemon("--config " + config);
        // The pause doubles after each failure: 5 seconds, then 10. When the 10-second notice
        // appears, exactly two starts have been logged, so this test runs for at least about five
        // seconds.
        await daemon.WaitForAsync("Plugin MRC restarts in 5 seconds");
        Assert.Contains("Plugin MRC failed: FormatException: [server] Port must be between 1 and 65535", daemon.Output);
        await daemon.WaitForAsync("Plugin MRC restarts in 10 seconds");
        Assert.Equal(2, daemon.CountOf("Plugin MRC starting"));
        daemon.Signal(SigTerm);
        Assert.Equal(0, await daemon.ExitAsync());
    }
}
