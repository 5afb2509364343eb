/*
 * Parses the command line, loads the settings file and runs the plugin supervisor until SIGTERM or
 * SIGINT cancels a shared token. The service manager gets READY=1 once supervision has started and
 * STOPPING=1 once the token fires. The process then waits for the supervised plugins to finish
 * before it returns 0; exit code 1 means the settings failed to load and 2 means bad arguments.
 */
using Mysticd;
using Mysticd.Plugins.Mrc;
using System.Runtime.InteropServices;

string config = "mysticd.ini";
for (int i = 0; i < args.Length; i++)
{
	// Any other argument, including --config with no value after it, falls through to the usage
	// message and exit code 2.
	if (args[i] == "--config" && i + 1 < args.Length) { config = args[++i]; }
	else if (args[i] == "--version")
	{
		Console.WriteLine($"mysticd {typeof(PluginSupervisor).Assembly.GetName().Version}");
		return 0;
	}
	else
	{
		Console.Error.WriteLine("Usage: mysticd [--config <mysticd.ini>] [--version]");
		return 2;
	}
}

MysticdConfiguration configuration;
try { configuration = MysticdConfiguration.Load(config); }
catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException)
{
	Console.Error.WriteLine("mysticd: cannot load " + config + ": " + exception.Message);
	return 1;
}

using CancellationTokenSource stop = new();
using PosixSignalRegistration terminate = PosixSignalRegistration.Create(
	PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Cancel(); });
using PosixSignalRegistration interrupt = PosixSignalRegistration.Create(
	PosixSignal.SIGINT, context => { context.Cancel = true; stop.Cancel(); });

var supervisor = new PluginSupervisor(configuration, [new MrcServerPlugin()], Console.Out);
var running = supervisor.RunAsync(stop.Token);
SystemdNotifier.Notify("READY=1");
// The signal handlers set Cancel, which suppresses default termination, so control reaches this
// line and the plugins wind down through the token.
await stop.Token.WaitHandle.WaitOneAsync();
SystemdNotifier.Notify("STOPPING=1");
await running;
return 0;

static class WaitHandleExtensions
{
	public static Task WaitOneAsync(this WaitHandle handle)
	{
		var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		ThreadPool.RegisterWaitForSingleObject(
			handle,
			(_, _) => completion.TrySetResult(),
			null,
			Timeout.Infinite,
			executeOnlyOnce: true);
		return completion.Task;
	}
}
