/*
 * Writes single-line entries stamped with local time to the console and to a log file. One lock is
 * shared by all instances, so writes from different plugins do not interleave.
 */
namespace Mysticd;

public sealed class FileLog : IPluginLog
{
	private static readonly object Gate = new();
	private string? path;
	private string? prefix;
	private TextWriter? console;

	public FileLog(string? path, string? prefix, TextWriter? console)
	{
		this.path = path;
		this.prefix = prefix;
		this.console = console;
	}

	public void Write(string text)
	{
		string clean = text.Replace("\r", string.Empty).Replace("\n", " ");
		string line = $"{DateTime.Now:yyyy.MM.dd HH:mm:ss} : {clean}";
		lock (Gate)
		{
			try
			{
				console?.WriteLine(prefix is null ? line : (line + " [" + prefix + "]"));
				console?.Flush();
			}
			catch (IOException) { }
			// Entries reach the file only when it already exists, and I/O failures are ignored so
			// a logging error never reaches the caller.
			if (path is null || !File.Exists(path)) { return; }
			try { File.AppendAllText(path, line + "\n"); }
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
		}
	}
}
