/*
 * Parses INI text into maps from section to key to value, failing with FormatException on any line
 * it cannot place instead of skipping it. Read loads a file as UTF-8 and hands its lines to Parse,
 * while ParseBoolean converts a single value afterwards.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Mysticd;

public static partial class IniDocument
{
    [GeneratedRegex(@"^\[[A-Za-z0-9_.-]+\]$")] private static partial Regex SectionPattern();
    [GeneratedRegex(@"^([A-Za-z0-9_.-]+)\s*=\s*(.*)$")] private static partial Regex EntryPattern();

    public static Dictionary<string, Dictionary<string, string>> Read(string path)
        => Parse(File.ReadAllLines(path, Encoding.UTF8));

    public static Dictionary<string, Dictionary<string, string>> Parse(IEnumerable<string> lines)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        Dictionary<string, string>? current = null;
        foreach (var raw in lines)
        {
            // Removes a leading byte-order mark, which Trim keeps because it is not whitespace.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            if (SectionPattern().IsMatch(line))
            {
                var name = line[1..^1].ToLowerInvariant();
                // Section names are lowercased before the duplicate check, so [Main] and [main]
                // collide; the new section becomes current for the entries that follow.
                if (!sections.TryAdd(name, current = new(StringComparer.Ordinal))) throw new FormatException("Duplicate INI section [" + name + "]");
                continue;
            }
            var match = EntryPattern().Match(line);
            // An entry before any section header, or a line matching neither pattern, is rejected.
            if (current is null || !match.Success) throw new FormatException("Invalid INI entry");
            var key = match.Groups[1].Value.ToLowerInvariant();
            if (!current.TryAdd(key, match.Groups[2].Value.Trim())) throw new FormatException("Duplicate INI key " + key);
        }
        return sections;
    }

    public static bool ParseBoolean(string value, string name)
    {
        if (value.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
        if (value.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
        throw new FormatException(name + " must be true or false");
    }
}
