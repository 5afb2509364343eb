/*
 * The MRC relay: TcpRelayServer on loopback in plain and TLS mode, then RelayHost's rules driven
 * with chosen times, and the wire format's errors.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Mysticd.Plugins.Mrc;

namespace Mysticd.Tests;

/// <summary>
/// TcpRelayServer tests bind loopback port 0 and read the real port from LocalEndpoint once Started
/// completes. RelayHost tests feed bytes and times directly, with no sockets and no clock.
/// </summary>
public class RelayTests
{
    /// <summary>
    /// The lock guards Lines, since the server can write to the log from several connection tasks
    /// at once.
    /// </summary>
    private sealed class ListLog : IPluginLog
    {
        public List<string> Lines { get; } = [];
        public void Write(string text) { lock (Lines) Lines.Add(text); }
    }

    [Fact]
    public async Task PlainTcpRelaysRoomAndPrivateChat()
    {
        var log = new ListLog();
        var server = new TcpRelayServer(log);
        using var stop = new CancellationTokenSource();
        // Port 0 lets the system choose a port; Started has to complete before LocalEndpoint is
        // read.
        var running = server.RunAsync(new IPEndPoint(IPAddress.Loopback, 0), stop.Token);
        await server.Started.Task;
        using var alpha = await LineClient.ConnectAsync(server.LocalEndpoint!.Port);
        using var beta = await LineClient.ConnectAsync(server.LocalEndpoint!.Port);
        // The first packet rides in the same write as the greeting.
        alpha.Send("Alpha~Soft/1.2.9\nalice~x~lobby~~~lobby~hi all~\n");
        Assert.Equal("SERVER~~~CLIENT~~~HELLO~", await alpha.ReadAsync());
        // A room packet comes back to its own sender too, with the second field, sent as "x",
        // replaced by the site name.
        Assert.Equal("alice~Alpha~lobby~~~lobby~hi all~", await alpha.ReadAsync());
        beta.Send("Beta~Soft/1.3.001\n");
        Assert.Equal("SERVER~~~CLIENT~~~HELLO~", await beta.ReadAsync());
        // A private packet to alice goes to alice's site and back to the sender, so both peers
        // read the same line.
        beta.Send("bob~x~lobby~alice~~~psst~\n");
        Assert.Equal("bob~Beta~lobby~alice~~~psst~", await alpha.ReadAsync());
        Assert.Equal("bob~Beta~lobby~alice~~~psst~", await beta.ReadAsync());

        // Cancelling ends RunAsync. Awaiting it before the reads below means the server has
        // finished, so alpha's next read sees the end of the stream.
        stop.Cancel();
        await running;
        // Stopping closes every connection.
        Assert.Null(await alpha.ReadAsync());
        // The first log line is the start notice, carrying the bound endpoint and the plain TCP
        // tag.
        Assert.Equal("MRC host started on " + server.LocalEndpoint + " (plain TCP)", log.Lines[0]);
        Assert.Contains("Client (Beta) connected (plain TCP)", log.Lines);
    }

    [Fact]
    public async Task TlsRelayGreetsAndCountsFailedHandshakes()
    {
        // A self-signed P-256 certificate, valid from a day ago to a day ahead, is written as PEM
        // along with its private key.
        var folder = Directory.CreateTempSubdirectory("mrc-tls").FullName;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var certificatePath = Path.Combine(folder, "cert.pem");
        var keyPath = Path.Combine(folder, "key.pem");
        File.WriteAllText(certificatePath, made.ExportCertificatePem());
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        // A wrong key file fails when the listener is set up, not in a handshake.
        Assert.ThrowsAny<CryptographicException>(() => new CertificateSource(certificatePath, certificatePath));

        var server = new TcpRelayServer(new ListLog());
        using var stop = new CancellationTokenSource();
        // A listener with a CertificateSource is a TLS listener, so this server has no plain port.
        var running = server.RunAsync([new RelayListener(new IPEndPoint(IPAddress.Loopback, 0), new CertificateSource(certificatePath, keyPath))], stop.Token);
        await server.Started.Task;
        var port = server.LocalEndpoint!.Port;
        // A clear-text greeting sent to the TLS port, after which the connection is closed. It is
        // expected to be counted as one accepted connection and one failed handshake, and never to
        // become a site.
        using (var plain = new TcpClient())
        {
            await plain.ConnectAsync(IPAddress.Loopback, port);
            await plain.GetStream().WriteAsync(Encoding.ASCII.GetBytes("Site~Soft/1.2.9\n"));
        }
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        // Accepts the server certificate only if its hash matches the one made above, because a
        // self-signed certificate would fail the normal chain check.
        var tls = new SslStream(tcp.GetStream(), false, (_, certificate, _, _) => certificate!.GetCertHashString() == made.GetCertHashString());
        await tls.AuthenticateAsClientAsync("localhost");
        using var client = new LineClient(tls);
        client.Send("Secure~Soft/1.2.9\n");
        Assert.Equal("SERVER~~~CLIENT~~~HELLO~", await client.ReadAsync());
        var counters = server.Counters();
        // One TLS connection, one site (Secure), two accepted connections (the plain attempt and
        // this one), and one failed handshake.
        Assert.Equal((1, 1, 2, 1L), (counters.TlsConnections, counters.Sites, counters.AcceptedConnections, counters.TlsHandshakeFailures));
        stop.Cancel();
        await running;
    }

    /// <summary>
    /// Accepts a new peer at time now and feeds its greeting line. The HELLO reply stays in
    /// peer.Output until Taken drains it.
    /// </summary>
    private static RelayPeer Greet(RelayHost host, string greeting, double now = 0)
    {
        var peer = new RelayPeer(now);
        Assert.True(host.Accept(peer));
        host.Read(peer, Encoding.Latin1.GetBytes(greeting + "\n"), now);
        return peer;
    }

    /// <summary>
    /// Adds the newline that ends each frame and encodes as Latin-1, so each char becomes one byte.
    /// </summary>
    private static void Send(RelayHost host, RelayPeer peer, string packet, double now = 0)
        => host.Read(peer, Encoding.Latin1.GetBytes(packet + "\n"), now);

    /// <summary>
    /// Drains peer.Output, so each call returns only what arrived since the last call; empty
    /// entries are dropped.
    /// </summary>
    private static string[] Taken(RelayPeer peer)
    {
        var text = Encoding.Latin1.GetString(peer.Output.ToArray());
        peer.Output.Clear();
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void GreetingNamesSiteOnceAndRefusesOthers()
    {
        var host = new RelayHost(_ => { });
        var peer = new RelayPeer(0);
        host.Accept(peer);
        // The greeting arrives across two reads, and Site stays null until the newline. The
        // leading "|09" is dropped and the space becomes an underscore, giving "Cool_BBS"; version
        // 1.3.042 sets Modern.
        host.Read(peer, Encoding.Latin1.GetBytes("|09Cool BBS~Mys"), 0);
        Assert.Null(peer.Site);
        host.Read(peer, Encoding.Latin1.GetBytes("tic/1.3.042\n"), 0);
        Assert.Equal(("Cool_BBS", true), (peer.Site, peer.Modern));
        Assert.Equal(["SERVER~~~CLIENT~~~HELLO~"], Taken(peer));

        // Site names clash regardless of case, so "cool_bbs" is refused. Version 1.2.8 with a long
        // tail is refused too; both peers are closed and removed from Peers.
        var twin = Greet(host, "cool_bbs~Soft/1.2.9");
        var wrongVersion = Greet(host, "Other~Soft/1.2.8" + new string('x', 300));
        Assert.True(twin.Closed && wrongVersion.Closed);
        Assert.Equal([peer], host.Peers);
    }

    [Fact]
    public void NickClashRefusesLegacyAndRenamesModernPeers()
    {
        var host = new RelayHost(_ => { });
        var owner = Greet(host, "Owner~Soft/1.2.9");
        var legacy = Greet(host, "Legacy~Soft/1.2.9");
        var modern = Greet(host, "Modern~Soft/1.3.001");
        Send(host, owner, "Alice~x~lobby~~~lobby~hi~");
        Send(host, legacy, "alice~x~lobby~~~lobby~me too~");
        // The legacy site (1.2.9) gets an error for the nick that clashes regardless of case.
        Assert.Contains("SERVER~~~alice~~~Nickname already in use; choose another name.~", Taken(legacy));
        Send(host, modern, "alice~x~lobby~~~lobby~me too~");
        Send(host, modern, "alice~x~lobby~~~lobby~again~");
        var seen = Taken(modern);
        // Nothing drained modern's output after its greeting, so seen[0] is still HELLO and
        // seen[1] is the rename to alice_2.
        Assert.Equal("SERVER~~~alice~~~USERNICK:alice_2~", seen[1]);
        Assert.Contains("alice_2~Modern~lobby~~~lobby~again~", seen);
        Send(host, legacy, "Server~x~lobby~~~lobby~spoof~");
        Send(host, legacy, "ALL~x~lobby~~~lobby~spoof~");
        // "Server" and "ALL" are refused as nicks, so only Alice and alice_2 count as users.
        Assert.Equal(2, host.UserCount);
        // A rename makes a new user, so it counts against the per-peer limit like any other.
        Send(host, owner, "Carol~x~lobby~~~lobby~hi~");
        // modern already holds alice_2; this loop adds MaxUsersPerPeer - 1 more users (m1, m2,
        // ...), each in its own room, which fills the limit. Renaming to carol_2 would need one
        // user too many.
        for (var i = 1; i < RelayHost.MaxUsersPerPeer; i++) Send(host, modern, $"m{i}~x~r{i}~~~r{i}~hi~");
        Taken(modern);
        Send(host, modern, "carol~x~lobby~~~lobby~me~");
        Assert.Equal(["SERVER~~~carol~~~Host user limit reached.~"], Taken(modern));
    }

    [Fact]
    public void RoutesRoomNotMeGlobalAndPrivatePackets()
    {
        var host = new RelayHost(_ => { });
        var one = Greet(host, "One~Soft/1.2.9");
        var two = Greet(host, "Two~Soft/1.2.9");
        var three = Greet(host, "Three~Soft/1.2.9");
        // IAMHERE sent to SERVER places each user in a room: ann and ben in lobby, cat in games.
        Send(host, one, "ann~x~lobby~SERVER~~~IAMHERE~");
        Send(host, two, "ben~x~lobby~SERVER~~~IAMHERE~");
        Send(host, three, "cat~x~games~SERVER~~~IAMHERE~");
        Taken(one); Taken(two); Taken(three);

        // NOTME reaches the other lobby users but not the sender. The next packet targets games
        // while ann sits in lobby, and it reaches no one: three stays empty.
        Send(host, one, "ann~x~lobby~NOTME~~lobby~room~");
        Send(host, one, "ann~x~lobby~~~games~wrong room~");
        Assert.Equal(["ann~One~lobby~NOTME~~lobby~room~"], Taken(two));
        Assert.Empty(Taken(three));
        // ALL reaches every site, the sender included, and the ALL target is blanked in the
        // forwarded copy.
        Send(host, two, "ben~x~lobby~ALL~~~everyone~");
        Assert.Equal(["ben~Two~lobby~~~~everyone~"], Taken(three));
        // "BEN" finds ben regardless of case, and the copy carries the stored spelling; the field
        // holding 7 passes through unchanged.
        Send(host, three, "cat~x~games~BEN~7~~whisper~");
        Assert.Equal(["ben~Two~lobby~~~~everyone~", "cat~Three~games~ben~7~~whisper~"], Taken(two));
        Assert.Equal(["ann~One~lobby~NOTME~~lobby~room~", "ben~Two~lobby~~~~everyone~"], Taken(one));
        // An unknown target gets a SERVER reply to the sender only.
        Send(host, three, "cat~x~games~nobody~~~hello?~");
        Assert.Equal(["cat~Three~games~ben~7~~whisper~", "SERVER~~~cat~~~User is not online.~"], Taken(three));
    }

    [Fact]
    public void ServerCommandsMoveRoomsSetTopicsAndList()
    {
        var host = new RelayHost(_ => { });
        var peer = Greet(host, "Site~Soft/1.2.9");
        var other = Greet(host, "Other~Soft/1.2.9");
        Send(host, other, "zed~x~lobby~SERVER~~~IAMHERE~");
        // Sending CAPABILITIES before IAMHERE is what makes amy receive the USERROOM line below.
        // zed in lobby gets a USERLIST that now includes amy.
        Send(host, peer, "amy~x~lobby~SERVER~~~CAPABILITIES: userroom~");
        Send(host, peer, "amy~x~lobby~SERVER~~~IAMHERE~");
        Assert.Equal("SERVER~~~zed~~lobby~USERLIST:amy,zed~", Taken(other)[^1]);
        Taken(peer);
        // The room name is lowercased to den. amy gets the move, den's empty topic and den's user
        // list, and lobby's remaining user gets its reduced list.
        Send(host, peer, "amy~x~lobby~SERVER~~~NEWROOM:lobby:Den~");
        Assert.Equal(["SERVER~~~amy~~~USERROOM:den~", "SERVER~~~amy~~den~ROOMTOPIC:den:~", "SERVER~~~amy~~den~USERLIST:amy~"], Taken(peer));
        Assert.Equal(["SERVER~~~zed~~lobby~USERLIST:zed~"], Taken(other));
        Send(host, peer, "amy~x~den~SERVER~~~NEWTOPIC:den:Quiet please~");
        Send(host, peer, "amy~x~den~SERVER~~~LIST~");
        Send(host, peer, "amy~x~den~SERVER~~~IDENTIFY secret~");
        // LIST answers with a header and then one line per room; IDENTIFY answers that no trust
        // accounts exist.
        Assert.Equal(["SERVER~~~amy~~den~ROOMTOPIC:den:Quiet please~", "SERVER~~~amy~~~LIST:~", "SERVER~~~amy~~~den~",
            "SERVER~~~amy~~~lobby~", "SERVER~~~amy~~~This host has no MRC trust accounts.~"], Taken(peer));
        // STATS is answered even with empty user and room fields, addressed to CLIENT.
        Send(host, peer, "~x~~SERVER~~~STATS~");
        Assert.Equal(["SERVER~~~CLIENT~~~STATS:2 2 2 0~"], Taken(peer));
        // SHUTDOWN from a user closes that user's site and removes its user.
        Send(host, other, "zed~x~lobby~SERVER~~~SHUTDOWN~");
        Assert.Equal((true, 1), (other.Closed, host.UserCount));
    }

    [Fact]
    public void RateLimitDropsFloodingPeerAndDropRemovesItsUsers()
    {
        var host = new RelayHost(_ => { });
        var watcher = Greet(host, "Watcher~Soft/1.2.9");
        Send(host, watcher, "wat~x~lobby~SERVER~~~IAMHERE~");
        var peer = Greet(host, "Flood~Soft/1.2.9");
        // 80 packets at time 0 plus one at 0.05 are tolerated; the 82nd, also at 0.05, closes the
        // peer.
        for (var i = 0; i < 80; i++) Send(host, peer, "fay~x~lobby~NOTME~~lobby~spam~");
        Send(host, peer, "fay~x~lobby~NOTME~~lobby~spam~", 0.05);
        Assert.False(peer.Closed);
        // Drained here, so the only line left for watcher is the list sent when fay's site drops.
        Taken(watcher);
        Send(host, peer, "fay~x~lobby~NOTME~~lobby~spam~", 0.05);
        Assert.True(peer.Closed);
        Assert.Equal(1, host.UserCount);
        Assert.Equal(["SERVER~~~wat~~lobby~USERLIST:wat~"], Taken(watcher));
    }

    [Fact]
    public void TickDropsSilentPeersAndPings()
    {
        var host = new RelayHost(_ => { });
        // Both peers start at time 100; silent never sends a greeting.
        var greeted = Greet(host, "Site~Soft/1.2.9", 100);
        var silent = new RelayPeer(100);
        host.Accept(silent);
        Taken(greeted);
        // The ungreeted peer survives 2 units past its accept and is closed by 2.5.
        host.Tick(102);
        Assert.False(silent.Closed);
        host.Tick(102.5);
        Assert.True(silent.Closed);
        // No ping after 32 units of silence, one after 32.1, and the greeted peer is closed by
        // 280.1, that is 180.1 after its greeting.
        host.Tick(132);
        Assert.Empty(Taken(greeted));
        host.Tick(132.1);
        Assert.Equal(["SERVER~~~CLIENT~~~ping~"], Taken(greeted));
        host.Tick(280.1);
        Assert.True(greeted.Closed);
    }

    [Fact]
    public void WireRejectsSeparatorsAndOversizedFrames()
    {
        // A "~" inside a field throws, and so does a 281-char body.
        Assert.Throws<ProtocolException>(() => Wire.Packet("a~b", "", "", "", "", "", "body"));
        Assert.Throws<ProtocolException>(() => Wire.Packet("a", "", "", "", "", "", new string('x', 281)));
        var decoder = new FrameDecoder();
        // The trailing "C" is kept across calls and joined with "D"; "\r\n" ends a frame like
        // "\n".
        Assert.Equal(["AB"], decoder.Feed("AB\r\nC"u8));
        // A 511-byte line passes, a 512-byte one throws, and 512 bytes with no newline at all
        // throws before any newline arrives.
        Assert.Equal(["CD", new string('x', 511)], decoder.Feed(Encoding.ASCII.GetBytes("D\n" + new string('x', 511) + "\n")));
        Assert.Throws<ProtocolException>(() => decoder.Feed(Encoding.ASCII.GetBytes(new string('x', 512) + "\n")));
        Assert.Throws<ProtocolException>(() => new FrameDecoder().Feed(new byte[512]));
    }
}
