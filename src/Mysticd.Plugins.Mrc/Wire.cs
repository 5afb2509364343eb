/*
 * Defines the line-based wire format: Packet joins seven fields with '~' and ends with "~\n" in
 * Latin-1, rejecting separators inside fields and oversized results, and FrameDecoder splits an
 * incoming byte stream back into lines. Both raise ProtocolException, which the relay reader logs
 * before the connection closes.
 */
namespace Mysticd.Plugins.Mrc;

using System.Text;

public sealed class ProtocolException(string message) : Exception(message);

public static class Wire
{
    /// <summary>
    /// Latin-1 maps each byte to one character, so byte and character lengths match.
    /// </summary>
    public static readonly Encoding Latin1 = Encoding.Latin1;
    public const int MaxFrame = 511;
    public const int MaxBody = 280;

    public static byte[] Encode(string value) => Latin1.GetBytes(value);

    public static byte[] Packet(
        string sender,
        string site,
        string room,
        string target,
        string extension,
        string destination,
        string body)
    {
        // Fields a through g encode as "a~b~c~d~e~f~g~\n".
        string[] fields = [sender, site, room, target, extension, destination, body];
        foreach (string field in fields)
            if (field.IndexOfAny(['~', '\r', '\n']) >= 0)
                throw new ProtocolException("invalid field separator");
        byte[] packet = Encode(string.Join('~', fields) + "~\n");
        if (packet.Length > 512 || body.Length > MaxBody)
            throw new ProtocolException("oversized packet");
        return packet;
    }
}

public sealed class FrameDecoder
{
    private readonly List<byte> pending = [];

    /// <summary>
    /// Either CR or LF ends a frame, so CRLF yields one frame plus an empty one that is dropped.
    /// With pending "AB\nC", "AB" is returned, start becomes 3 and "C" stays for the next call.
    /// </summary>
    public List<string> Feed(ReadOnlySpan<byte> data)
    {
        pending.AddRange(data);
        List<string> frames = [];
        int start = 0;
        for (int index = 0; index < pending.Count; index++)
        {
            byte value = pending[index];
            if (value != '\r' && value != '\n') continue;
            int length = index - start;
            // A 511-byte line is accepted; 512 bytes throws.
            if (length > Wire.MaxFrame) throw new ProtocolException("oversized frame");
            if (length > 0)
                frames.Add(Wire.Latin1.GetString(pending.GetRange(start, length).ToArray()));
            start = index + 1;
        }
        pending.RemoveRange(0, start);
        // Caps an unterminated tail so a sender never ending a line cannot grow the buffer.
        if (pending.Count > Wire.MaxFrame)
            throw new ProtocolException("oversized incomplete frame");
        return frames;
    }
}
