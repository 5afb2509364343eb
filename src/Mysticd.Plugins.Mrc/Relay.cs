/*
 * Routes chat packets among linked systems. Accept registers a connection, Read consumes its
 * greeting and hands each framed line to Handle, Tick drops silent links and sends periodic pings,
 * and Drop removes a peer with every user it owned. Handle checks the eight-field packet, charges
 * a token bucket, answers server-directed commands, claims the sender's nick through Claim, then
 * fans the packet out to a room, to all users or to one recipient. Users from all peers share one
 * dictionary keyed by lower-cased nick, and room membership is recorded only in each user's Room.
 * Output goes through Queue, which drops a peer whose pending bytes would pass MaxPending.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Mysticd.Plugins.Mrc;

/// <summary>Endpoint and certificate source on which the MRC relay listens.</summary>
public sealed record RelayListener(IPEndPoint Endpoint, CertificateSource? Certificate);

/// <summary>
/// Loads the PEM certificate and key once, when the listener is set up, so a bad file fails there
/// rather than in each handshake; Get gives the certificate SslStream serves.
/// </summary>
public sealed class CertificateSource(string certificatePath, string keyPath)
{
    private readonly X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(certificatePath, keyPath);

    public X509Certificate2 Get() => certificate;
}

/// <summary>Pure MRC 1.2.9/1.3 switching host; connection handling lives in the network owner.</summary>
public sealed partial class RelayHost(Action<string> log)
{
    /// <summary>
    /// Cap on bytes waiting in a peer's Output; Queue drops the peer rather than exceed it.
    /// </summary>
    public const int MaxPending = 65536;
    public const int MaxConnections = 100;
    public const int MaxUsers = 1024;
    public const int MaxUsersPerPeer = 64;
    /// <summary>
    /// Token bucket: refills at PacketRate per unit of now up to PacketBurst, and each accepted
    /// line costs one token; a peer idle for 4 units regains the full 80.
    /// </summary>
    public const double PacketRate = 20;
    public const double PacketBurst = 80;
    /// <summary>
    /// Timeouts are in the same units as the now values passed in.
    /// </summary>
    public const double GreetingTimeout = 2;
    public const double IdleTimeout = 180;
    public const double PingInterval = 30;
    /// <summary>
    /// Compared upper-cased, so "server" or "All" are refused as nicks too.
    /// </summary>
    private static readonly string[] Reserved = ["SERVER", "CLIENT", "ALL", "NOTME"];
    /// <summary>
    /// Server-addressed commands consumed with no reply; only CAPABILITIES changes any state.
    /// </summary>
    private static readonly string[] SilentCommands = ["IMALIVE", "CAPABILITIES", "INFOWEB", "INFOTEL", "INFOSSH", "INFOSYS", "INFODSC", "TERMSIZE", "USERIP", "BBSMETA"];
    /// <summary>
    /// Answered with a fixed refusal by the default branch of ServerCommand.
    /// </summary>
    private static readonly string[] TrustCommands = ["IDENTIFY", "REGISTER", "UPDATE", "ROOMPASS", "ROOMCONFIG"];
    private readonly List<RelayPeer> peers = [];
    /// <summary>
    /// Keyed by lower-cased nick; each value holds the display nick, the owning peer and the room.
    /// </summary>
    private readonly OrderedDictionary<string, RelayUser> users = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> topics = new(StringComparer.Ordinal);
    /// <summary>
    /// Timestamps of routed messages, trimmed to the last 60 units; Stats turns the count into
    /// Pulse.
    /// </summary>
    private readonly Queue<double> activity = new();
    /// <summary>
    /// NaN until the first Tick, which sets it to that tick's time, so the first ping follows one
    /// full PingInterval later.
    /// </summary>
    private double heartbeat = double.NaN;
    public IReadOnlyList<RelayPeer> Peers => peers;
    public int UserCount => users.Count;
    public long RoutedPackets { get; private set; }

    /// <summary>
    /// One to thirty printable, non-space ASCII characters with no tilde, comma, pipe or colon;
    /// used for nicks and NEWROOM targets.
    /// </summary>
    [GeneratedRegex("^(?!.*[~,|:])[!-~]{1,30}$")]
    private static partial Regex Identity();
    /// <summary>
    /// Anchored only at the start, so bytes after the version tag stay in the buffer and are framed
    /// as packets.
    /// </summary>
    [GeneratedRegex(@"^([^~\r\n]{1,140})~([^~\r\n]{1,140}/(?:1\.2\.9|1\.3\.[0-9]{3}))")]
    private static partial Regex Greeting();
    [GeneratedRegex(@"\|[0-9]{2}")]
    private static partial Regex PipeCode();

    /// <summary>
    /// Refuses once MaxConnections peers are held.
    /// </summary>
    public bool Accept(RelayPeer peer)
    {
        if (peers.Count >= MaxConnections) return false;
        peers.Add(peer);
        return true;
    }

    /// <summary>
    /// Repeated calls return early because Remove fails; clearing Output and setting Closed makes
    /// later Queue calls ignore the peer.
    /// </summary>
    public void Drop(RelayPeer peer)
    {
        if (!peers.Remove(peer)) return;
        peer.Closed = true;
        peer.Output.Clear();
        var rooms = new HashSet<string>(StringComparer.Ordinal);
        // Iterates a copy because owned users are removed during the loop.
        foreach (var entry in users.ToList()) if (ReferenceEquals(entry.Value.Owner, peer)) { rooms.Add(entry.Value.Room); users.Remove(entry.Key); }
        if (peer.Site != null) log($"Client ({peer.Site}) disconnected");
        // Runs after the removals, so members see lists without the departed users, and rooms left
        // empty lose their topic.
        foreach (var room in rooms) Roster(room);
    }

    public void Read(RelayPeer peer, ReadOnlySpan<byte> data, double now)
    {
        peer.Last = now;
        if (peer.Site == null)
        {
            peer.Greeting.AddRange(data);
            // The whole buffer is decoded each call, so a greeting split across several reads
            // still matches.
            var text = Wire.Latin1.GetString(peer.Greeting.ToArray());
            var match = Greeting().Match(text);
            // No match yet: keep waiting unless more than 300 bytes have piled up.
            if (!match.Success) { if (peer.Greeting.Count > 300) Drop(peer); return; }
            // Example: "|09Cool BBS" loses the pipe code and becomes "Cool_BBS".
            var site = PipeCode().Replace(match.Groups[1].Value, string.Empty).Replace(' ', '_');
            // Site names are unique ignoring case; a second "cool_bbs" is refused.
            if (site is { Length: 0 or > 40 } || peers.Any(p => p.Site?.Equals(site, StringComparison.OrdinalIgnoreCase) == true)) { Drop(peer); return; }
            peer.Site = site;
            // A 1.3 version tag marks the peer modern, which lets Claim rename it on a nick clash
            // instead of refusing.
            peer.Modern = match.Groups[2].Value.Contains("/1.3.", StringComparison.Ordinal);
            data = peer.Greeting.Skip(match.Length).ToArray();
            peer.Greeting.Clear();
            log($"Client ({site}) connected (plain TCP)");
            Reply(peer, "CLIENT", "HELLO");
        }
        foreach (var frame in peer.Frames.Feed(data))
        {
            Handle(peer, frame, now);
            // A frame can drop the peer (rate limit, SHUTDOWN, full output), so the remaining
            // frames are skipped.
            if (peer.Closed) return;
        }
    }

    public void Tick(double now)
    {
        heartbeat = double.IsNaN(heartbeat) ? now : heartbeat;
        foreach (var peer in peers.ToList()) if ((peer.Site == null && now - peer.Created > GreetingTimeout) || now - peer.Last > IdleTimeout) Drop(peer);
        // With heartbeat 100, a tick at 130 sends nothing and one at 130.5 pings every greeted
        // peer.
        if (now - heartbeat <= PingInterval) return;
        foreach (var peer in peers.ToList()) if (peer.Site != null) Reply(peer, "CLIENT", "ping");
        heartbeat = now;
    }

    public (int BBSes, int Rooms, int Chatters, int Pulse) Stats(double now)
    {
        ExpireActivity(now);
        // Pulse is routed messages in the last 60 units divided by 10 and capped at 3: 25 gives 2,
        // 45 gives 3.
        return (peers.Count(p => p.Site != null), users.Values.Select(u => u.Room.ToLowerInvariant()).Distinct().Count(), users.Count, Math.Min(3, activity.Count / 10));
    }

    private void Handle(RelayPeer peer, string line, double now)
    {
        if (line.Contains('\0')) return;
        var fields = line.Split('~');
        // A valid line ends with a tilde, leaving an empty eighth field; the sender's site field
        // is ignored and peer.Site is stamped instead.
        if (fields.Length != 8 || fields[7].Length != 0) return;
        var nick = fields[0]; var fromRoom = fields[2]; var target = fields[3]; var sequence = fields[4]; var toRoom = fields[5]; var body = fields[6];
        // Oversized or malformed lines are discarded before the token charge, so they cost
        // nothing.
        if (body.Length > Wire.MaxBody || new[] { nick, fromRoom, target, toRoom }.Any(x => x.Length > 30)) return;
        if (nick.Equals("SERVER", StringComparison.OrdinalIgnoreCase)) return;
        // Example: 10 tokens and 0.5 units elapsed give 20, then one is spent; falling below zero
        // drops the peer.
        peer.Tokens = Math.Min(PacketBurst, peer.Tokens + (now - peer.TokenTime) * PacketRate); peer.TokenTime = now;
        if (--peer.Tokens < 0) { Drop(peer); return; }
        var command = body.Split(':', 2)[0].ToUpperInvariant();
        if (target.Equals("SERVER", StringComparison.OrdinalIgnoreCase) && SilentCommands.Contains(command))
        {
            // The token list after the first colon replaces the set; with no colon the set is
            // emptied.
            if (command == "CAPABILITIES") { peer.Capabilities.Clear(); foreach (var token in (body.Contains(':') ? body.Split(':', 2)[1] : string.Empty).ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) peer.Capabilities.Add(token); }
            return;
        }
        if (target.Equals("SERVER", StringComparison.OrdinalIgnoreCase) && command == "SHUTDOWN") { Drop(peer); return; }
        // CONNECTED and STATS are answered before any nick check, so an empty nick is replied to
        // as CLIENT.
        var responseNick = nick.Length > 0 ? nick : "CLIENT";
        if (target.Equals("SERVER", StringComparison.OrdinalIgnoreCase) && command == "CONNECTED")
        {
            Reply(peer, responseNick, "BBSes:");
            foreach (var site in SortedSites()) Reply(peer, responseNick, site);
            return;
        }
        if (target.Equals("SERVER", StringComparison.OrdinalIgnoreCase) && command == "STATS")
        {
            var stats = Stats(now);
            Reply(peer, responseNick, $"STATS:{stats.BBSes} {stats.Rooms} {stats.Chatters} {stats.Pulse}");
            return;
        }
        if (Reserved.Contains(nick.ToUpperInvariant())) return;
        // Maps a nick this peer asked for earlier to the renamed nick Claim gave it.
        nick = peer.Aliases.GetValueOrDefault(nick.ToLowerInvariant(), nick);
        var user = Claim(peer, nick, fromRoom);
        if (user == null) return;
        nick = user.Nick;
        // The stored room governs routing; for an existing user the packet's from-room is not
        // used.
        var room = user.Room;
        if (target.Equals("SERVER", StringComparison.OrdinalIgnoreCase)) { ServerCommand(peer, user, command, body); return; }
        if (target.Equals("CLIENT", StringComparison.OrdinalIgnoreCase)) return;
        var notMe = target.Equals("NOTME", StringComparison.OrdinalIgnoreCase);
        // Room or global broadcast. A non-empty to-room must be the sender's room; an empty one
        // without NOTME reaches every peer holding any user.
        if (notMe || target.Equals("ALL", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(target))
        {
            if (toRoom.Length > 0 && !toRoom.Equals(room, StringComparison.OrdinalIgnoreCase)) return;
            var global = toRoom.Length == 0 && !notMe;
            // Targets are peers, deduplicated, so a peer gets one copy however many of its users
            // match, and the sender's own peer is included.
            var targets = users.Values.Where(u => global || u.Room.Equals(room, StringComparison.OrdinalIgnoreCase)).Select(u => u.Owner).ToHashSet();
            var packet = Wire.Packet(nick, peer.Site!, room, notMe ? "NOTME" : string.Empty, sequence, global ? string.Empty : room, body);
            // activity counts one entry per message, while RoutedPackets counts each queued copy.
            activity.Enqueue(now); ExpireActivity(now);
            foreach (var item in targets) { Queue(item, packet); RoutedPackets++; }
            return;
        }
        if (!users.TryGetValue(target.ToLowerInvariant(), out var destination)) { Reply(peer, nick, "User is not online."); return; }
        var recipients = new HashSet<RelayPeer> { peer, destination.Owner };
        // Only a CTCP body with both rooms set to ctcp_echo_channel keeps that room; other private
        // messages carry the sender's room and an empty to-room.
        var echo = fromRoom == "ctcp_echo_channel" && toRoom == "ctcp_echo_channel" && (body.StartsWith("[CTCP]", StringComparison.Ordinal) || body.StartsWith("[CTCP-REPLY]", StringComparison.Ordinal));
        var response = Wire.Packet(nick, peer.Site!, echo ? "ctcp_echo_channel" : room, destination.Nick, sequence, echo ? "ctcp_echo_channel" : string.Empty, body);
        activity.Enqueue(now); ExpireActivity(now);
        foreach (var item in recipients) { Queue(item, response); RoutedPackets++; }
    }

    private void ServerCommand(RelayPeer peer, RelayUser user, string command, string body)
    {
        var nick = user.Nick; var room = user.Room;
        switch (command)
        {
            case "IAMHERE": Roster(room); break;
            case "NEWROOM":
                var fields = body.Split(':', 3);
                if (fields.Length != 3 || !Identity().IsMatch(fields[2])) break;
                var destination = fields[2].ToLowerInvariant();
                // Predicts the destination roster with this nick added and refuses if it would
                // exceed 280 bytes.
                if (Wire.Encode(RosterBody(destination, nick)).Length > Wire.MaxBody) { Reply(peer, nick, "Room user list is full."); break; }
                users[nick.ToLowerInvariant()] = user with { Room = destination };
                if (peer.Capabilities.Contains("USERROOM")) Reply(peer, nick, $"USERROOM:{destination}");
                Reply(peer, nick, $"ROOMTOPIC:{destination}:{topics.GetValueOrDefault(destination, string.Empty)}", destination);
                // The old room is refreshed too, which also removes its topic when it has emptied.
                Roster(room); Roster(destination);
                break;
            case "CHANNEL": case "USERLIST": Reply(peer, nick, RosterBody(room), room); break;
            // Removes only the user; the peer stays linked and keeps its aliases.
            case "LOGOFF": users.Remove(nick.ToLowerInvariant()); Roster(room); break;
            case "NEWTOPIC":
                var topicFields = body.Split(':', 3);
                // Expects "NEWTOPIC:room:text" where room is the sender's current room.
                if (topicFields.Length != 3 || !topicFields[1].Equals(room, StringComparison.OrdinalIgnoreCase)) break;
                var response = $"ROOMTOPIC:{room}:{topicFields[2]}";
                if (Wire.Encode(response).Length > Wire.MaxBody) break;
                topics[room.ToLowerInvariant()] = topicFields[2];
                foreach (var member in users.Values.ToList()) if (member.Room.Equals(room, StringComparison.OrdinalIgnoreCase)) Reply(member.Owner, member.Nick, response, room);
                break;
            case "CHATTERS": case "LIST": case "WHOON": case "USERS": case "CONNECTED":
                var lines = command switch
                {
                    "LIST" => users.Values.Select(u => u.Room).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal),
                    "CONNECTED" => SortedSites(),
                    _ => users.Values.Select(u => $"{u.Nick}@{u.Owner.Site}#{u.Room}").Order(StringComparer.Ordinal)
                };
                // A header line naming the command, then one reply per entry.
                Reply(peer, nick, $"{command}:");
                foreach (var line in lines.ToList()) Reply(peer, nick, line);
                break;
            case "VERSION": Reply(peer, nick, "mysticd MRC plain TCP host (1.2.9 / 1.3)"); break;
            case "HELP": case "MOTD": Reply(peer, nick, "MRC plain TCP: /join /rooms /topic /msg /who /quit"); break;
            // The first token is cut at a colon or a space.
            default: if (TrustCommands.Contains(body.Split([':', ' '], 2)[0].ToUpperInvariant())) Reply(peer, nick, "This host has no MRC trust accounts."); break;
        }
    }

    /// <summary>
    /// Returns the sender's user: an existing one owned by this peer, a new one if the nick is
    /// free, or for a modern peer a renamed one; null means the packet is dropped.
    /// </summary>
    private RelayUser? Claim(RelayPeer peer, string nick, string room)
    {
        room = room.ToLowerInvariant();
        if (!Identity().IsMatch(nick) || Reserved.Contains(nick.ToUpperInvariant())) return null;
        var key = nick.ToLowerInvariant();
        users.TryGetValue(key, out var existing);
        // The total and per-peer limits apply only when a new user would be created, including a
        // modern peer's renamed one.
        if ((existing is null || peer.Modern && !ReferenceEquals(existing.Owner, peer)) && (users.Count >= MaxUsers || users.Values.Count(u => ReferenceEquals(u.Owner, peer)) >= MaxUsersPerPeer)) { Reply(peer, nick, "Host user limit reached."); return null; }
        if (existing is not null && !ReferenceEquals(existing.Owner, peer))
        {
            if (!peer.Modern) { Reply(peer, nick, "Nickname already in use; choose another name."); return null; }
            var requested = nick;
            string? alternate = null;
            for (var suffix = 2; suffix < 1000; suffix++)
            {
                // Example: "Alice" taken gives "Alice_2"; a 30-character nick is cut to 25 before
                // the suffix so the result stays within 30.
                var candidate = $"{nick[..Math.Min(25, nick.Length)]}_{suffix}";
                if (!users.ContainsKey(candidate.ToLowerInvariant())) { alternate = candidate; break; }
            }
            // All suffixes from 2 to 999 taken: the packet is dropped with no reply.
            if (alternate is null) return null;
            if (Wire.Encode(RosterBody(room, alternate)).Length > Wire.MaxBody) { Reply(peer, requested, "Room user list is full."); return null; }
            peer.Aliases[requested.ToLowerInvariant()] = alternate;
            var renamed = new RelayUser(alternate, peer, room);
            users[alternate.ToLowerInvariant()] = renamed;
            Reply(peer, requested, $"USERNICK:{alternate}");
            return renamed;
        }
        if (existing is null)
        {
            if (Wire.Encode(RosterBody(room, nick)).Length > Wire.MaxBody) { Reply(peer, nick, "Room user list is full."); return null; }
            existing = new RelayUser(nick, peer, room);
            users[key] = existing;
        }
        return existing;
    }

    private string RosterBody(string room, string? extra = null)
    {
        var names = users.Values.Where(u => u.Room.Equals(room, StringComparison.OrdinalIgnoreCase)).Select(u => u.Nick).ToList();
        if (extra is not null && !names.Any(n => n.Equals(extra, StringComparison.OrdinalIgnoreCase))) names.Add(extra);
        // Sorted by lower-cased nick and comma-joined; extra lets callers size a roster before the
        // user is actually added.
        return "USERLIST:" + string.Join(',', names.OrderBy(n => n.ToLowerInvariant(), StringComparer.Ordinal));
    }

    private void Roster(string room)
    {
        // An emptied room loses its topic; otherwise each member gets the current list.
        if (!users.Values.Any(u => u.Room.Equals(room, StringComparison.OrdinalIgnoreCase))) topics.Remove(room.ToLowerInvariant());
        foreach (var member in users.Values.ToList()) if (member.Room.Equals(room, StringComparison.OrdinalIgnoreCase)) Reply(member.Owner, member.Nick, RosterBody(room), room);
    }

    private IEnumerable<string> SortedSites() => peers.Where(p => p.Site != null).Select(p => p.Site!).Order(StringComparer.Ordinal).ToList();
    /// <summary>
    /// Server replies carry SERVER as nick with empty site and from-room.
    /// </summary>
    private void Reply(RelayPeer peer, string target, string body, string room = "") => Queue(peer, Wire.Packet("SERVER", string.Empty, string.Empty, target, string.Empty, room, body));

    private void Queue(RelayPeer peer, byte[] wire)
    {
        if (peer.Closed || !peers.Contains(peer)) return;
        // Dropping here can run Roster, which queues to other peers in turn.
        if (peer.Output.Count + wire.Length > MaxPending) { Drop(peer); return; }
        peer.Output.AddRange(wire);
    }

    private void ExpireActivity(double now)
    {
        while (activity.Count > 0 && now - activity.Peek() > 60) activity.Dequeue();
    }
}
