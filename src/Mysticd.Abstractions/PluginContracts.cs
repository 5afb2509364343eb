/*
 * Declares the add-on contract and the context passed to RunAsync, which carries settings, a log
 * sink and path resolution against the root.
 */
namespace Mysticd;

public interface IMysticdPlugin
{
    const int ContractVersion = 1;
    string Name { get; }
    string? DefaultLogFile => null;
    int PluginContractVersion => ContractVersion;
    Task RunAsync(PluginContext context, CancellationToken stop);
}

public sealed class PluginContext
{
    public PluginContext(string mysticRoot, IReadOnlyDictionary<string, string> settings, IPluginLog log)
    {
        MysticRoot = mysticRoot;
        Settings = settings;
        Log = log;
    }

    public string MysticRoot { get; }
    public IReadOnlyDictionary<string, string> Settings { get; }
    public IPluginLog Log { get; }
    /// <summary>
    /// Relative paths are combined with MysticRoot; absolute ones come back normalized but
    /// otherwise unchanged.
    /// </summary>
    public string ResolvePath(string path) => Path.GetFullPath(path, MysticRoot);
    /// <summary>
    /// Lowercases only the key, so stored keys must be lowercase to match.
    /// </summary>
    public string GetSetting(string key, string defaultValue)
        => Settings.TryGetValue(key.ToLowerInvariant(), out var value) ? value : defaultValue;
}

public interface IPluginLog { void Write(string text); }
