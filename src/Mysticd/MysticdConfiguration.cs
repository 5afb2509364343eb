/*
 * Loads the settings file into per-section key/value maps and resolves the Mystic root and core
 * log paths from them. The supervisor then skips plugins with the wrong contract version or
 * without Enabled, and runs the rest at once, each in its own restart loop with doubling pauses.
 * Each plugin's settings, log and context are built once, before its loop, and are reused on every
 * restart.
 */
namespace Mysticd;

public sealed class MysticdConfiguration
{
	private MysticdConfiguration(
		string path,
		string mysticRoot,
		string logFile,
		Dictionary<string, Dictionary<string, string>> sections)
	{
		Path = path;
		MysticRoot = mysticRoot;
		LogFile = logFile;
		Sections = sections;
	}

	public string Path { get; }
	public string MysticRoot { get; }
	public string LogFile { get; }
	public Dictionary<string, Dictionary<string, string>> Sections { get; }

	public static MysticdConfiguration Load(string path)
	{
		string full = System.IO.Path.GetFullPath(path);
		var sections = IniDocument.Read(full);
		Dictionary<string, string> settings = sections.GetValueOrDefault("mysticd") ?? [];
		string directory = System.IO.Path.GetDirectoryName(full)!;
		// A relative MysticRoot resolves against the settings file's folder, which is also the
		// default; for /etc/mysticd/mysticd.ini with MysticRoot=bbs the root is /etc/mysticd/bbs.
		string root = System.IO.Path.GetFullPath(settings.GetValueOrDefault("mysticroot", directory), directory);
		if (!Directory.Exists(root)) { throw new FormatException("MysticRoot " + root + " does not exist"); }
		// LogFile resolves against the Mystic root, not the settings folder, so the default
		// becomes <root>/logs/mysticd.log.
		string log = System.IO.Path.GetFullPath(settings.GetValueOrDefault("logfile", "logs/mysticd.log"), root);
		return new MysticdConfiguration(full, root, log, sections);
	}

	/// <summary>
	/// Looks up the section by the lowercased plugin name and gives an empty map when there is
	/// none.
	/// </summary>
	public IReadOnlyDictionary<string, string> PluginSettings(string name) =>
		Sections.GetValueOrDefault(name.ToLowerInvariant()) ?? [];

	public bool IsEnabled(string name)
	{
		// A missing Enabled key, or a missing section, means the plugin is disabled.
		if (!PluginSettings(name).TryGetValue("enabled", out string? value) || value is null) { return false; }
		return IniDocument.ParseBoolean(value, "[" + name + "] Enabled");
	}
}

public sealed class PluginSupervisor
{
	internal static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(5);
	internal static readonly TimeSpan MaximumDelay = TimeSpan.FromMinutes(5);
	internal static readonly TimeSpan StableRun = TimeSpan.FromMinutes(10);
	private MysticdConfiguration configuration;
	private IEnumerable<IMysticdPlugin> plugins;
	private TextWriter console;
	private readonly FileLog coreLog;

	public PluginSupervisor(MysticdConfiguration configuration, IEnumerable<IMysticdPlugin> plugins, TextWriter console)
	{
		this.configuration = configuration;
		this.plugins = plugins;
		this.console = console;
		coreLog = new FileLog(this.configuration.LogFile, null, this.console);
	}

	public async Task RunAsync(CancellationToken stop)
	{
		coreLog.Write("mysticd started, Mystic root " + configuration.MysticRoot);
		// Holds the lowercased names of every plugin, whether it runs or not, plus the core
		// section, so only sections that match none of them are reported.
		var known = new HashSet<string>(StringComparer.Ordinal) { "mysticd" };
		var tasks = new List<Task>();
		foreach (IMysticdPlugin plugin in plugins)
		{
			known.Add(plugin.Name.ToLowerInvariant());
			if (plugin.PluginContractVersion != IMysticdPlugin.ContractVersion)
			{
				coreLog.Write("Plugin " + plugin.Name + " uses contract "
							  + plugin.PluginContractVersion + ", expected " + IMysticdPlugin.ContractVersion + "; skipped");
				continue;
			}
			if (!configuration.IsEnabled(plugin.Name))
			{
				coreLog.Write("Plugin " + plugin.Name + " is disabled");
				continue;
			}
			tasks.Add(SuperviseAsync(plugin, stop));
		}
		foreach (string section in configuration.Sections.Keys.Where(section => !known.Contains(section)))
		{
			coreLog.Write("mysticd.ini section [" + section + "] belongs to no installed plugin");
		}
		// The loops end only once stop is signalled, so this returns during shutdown.
		await Task.WhenAll(tasks);
		coreLog.Write("mysticd stopped");
	}

	private async Task SuperviseAsync(IMysticdPlugin plugin, CancellationToken stop)
	{
		IReadOnlyDictionary<string, string> settings = configuration.PluginSettings(plugin.Name);
		string? logFile = settings.GetValueOrDefault("logfile") ?? plugin.DefaultLogFile;
		// A LogFile setting, or else the plugin's default, resolves against the Mystic root; with
		// neither, the plugin shares the core log file and its console lines carry its name.
		var log = new FileLog(
			logFile is null ? configuration.LogFile : System.IO.Path.GetFullPath(logFile, configuration.MysticRoot),
			plugin.Name, console);
		var context = new PluginContext(configuration.MysticRoot, settings, log);
		TimeSpan delay = FirstDelay;
		while (!stop.IsCancellationRequested)
		{
			DateTime started = DateTime.UtcNow;
			try
			{
				coreLog.Write("Plugin " + plugin.Name + " starting");
				await plugin.RunAsync(context, stop);
				// A return after stop was requested ends the loop quietly; any other return is
				// treated like a failure and restarted.
				if (stop.IsCancellationRequested) { break; }
				coreLog.Write("Plugin " + plugin.Name + " returned unexpectedly");
			}
			catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
			catch (Exception exception)
			{
				coreLog.Write($"Plugin {plugin.Name} failed: {exception.GetType().Name}: {exception.Message}");
			}
			// A run that lasted at least ten minutes counts as stable, so the next pause starts
			// over at five seconds.
			if (DateTime.UtcNow - started >= StableRun) { delay = FirstDelay; }
			coreLog.Write($"Plugin {plugin.Name} restarts in {delay.TotalSeconds:0} seconds");
			// A stop during the pause ends the loop at once instead of waiting out the delay.
			try { await Task.Delay(delay, stop); }
			catch (OperationCanceledException) { break; }
			// Pauses double up to a five-minute cap: 5, 10, 20, 40, 80, 160, then 300 seconds for
			// each later failure.
			delay = TimeSpan.FromTicks(Math.Min(MaximumDelay.Ticks, delay.Ticks * 2));
		}
	}
}
