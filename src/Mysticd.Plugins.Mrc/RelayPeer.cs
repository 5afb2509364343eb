/*
 * Holds the mutable state of one relay connection, stamped with times the caller supplies, and
 * pairs each relay user with the peer that owns it.
 */
namespace Mysticd.Plugins.Mrc;

public sealed class RelayPeer
{
    public RelayPeer(double created)
    {
        Created = created;
        Last = created;
        Greeting = new List<byte>();
        Frames = new FrameDecoder();
        // Ordinal comparers make capability and alias lookups case-sensitive.
        Capabilities = new HashSet<string>(StringComparer.Ordinal);
        Aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        Tokens = RelayHost.PacketBurst;
        TokenTime = created;
        Output = new List<byte>();
    }

    public double Created { get; }
    public double Last { get; set; }
    public string? Site { get; set; }
    public bool Modern { get; set; }
    public bool Closed { get; set; }
    public List<byte> Greeting { get; }
    public FrameDecoder Frames { get; }
    public HashSet<string> Capabilities { get; }
    public Dictionary<string, string> Aliases { get; }
    public double Tokens { get; set; }
    public double TokenTime { get; set; }
    public List<byte> Output { get; }
}

/// <summary>
/// Owner is compared by reference, since RelayPeer does not override equality.
/// </summary>
public sealed record RelayUser(string Nick, RelayPeer Owner, string Room);
