/*
 * Test helpers: free loopback ports, a line client for the MRC wire format, and the built mysticd
 * started as a process, its console lines collected and signals sent to it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Mysticd.Tests;

static class Support
{
    /// <summary>
    /// Lets the system assign a loopback port, then stops the listener so the caller can bind that
    /// port itself.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Shutting down the send side tells the server the request is complete; ReadToEndAsync then
    /// returns everything up to the server's close.
    /// </summary>
    public static async Task<string> HttpAsync(int port, string request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        client.Client.Shutdown(SocketShutdown.Send);
        return await new StreamReader(stream).ReadToEndAsync();
    }
}

/// <summary>Writes and reads MRC lines over a plain or TLS stream, failing after two seconds.</summary>
sealed class LineClient(Stream stream) : IDisposable
{
    /// <summary>
    /// Latin-1 maps each byte to one char, matching the encoding Send uses.
    /// </summary>
    private readonly StreamReader reader = new(stream, Encoding.Latin1);

    public static async Task<LineClient> ConnectAsync(int port)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        return new LineClient(client.GetStream());
    }

    public void Send(string text) => stream.Write(Encoding.Latin1.GetBytes(text));

    /// <summary>
    /// Returns null at end of stream. WaitAsync throws a TimeoutException after two seconds instead
    /// of waiting forever on a silent server.
    /// </summary>
    public async Task<string?> ReadAsync() => await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(2));

    public void Dispose() => stream.Dispose();
}

/// <summary>The built mysticd program run as its own process, as a user runs it.</summary>
sealed class Daemon : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = [];

    /// <summary>
    /// libc kill sends any POSIX signal; Process.Kill can only force an end.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public Daemon(string arguments, string? notifySocket = null)
    {
        // Runs mysticd.dll from the test output folder with the dotnet host named in
        // DOTNET_HOST_PATH, falling back to "dotnet" on the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            Path.Combine(AppContext.BaseDirectory, "mysticd.dll") + " " + arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Points the daemon at the test's datagram socket when one is given.
        start.Environment["NOTIFY_SOCKET"] = notifySocket;
        process = new Process { StartInfo = start };
        // Both output streams go into one list, so tests find a line wherever it was written. The
        // lock is needed because these events fire on other threads.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (lines) return string.Join('\n', lines); } }

    /// <summary>
    /// Polls every 50 ms until text has appeared on count lines; after 20 seconds it throws with
    /// the whole output.
    /// </summary>
    public async Task WaitForAsync(string text, int count = 1)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (CountOf(text) < count)
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("no \"" + text + "\" in:\n" + Output);
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Counts lines that contain text, not the number of times it occurs.
    /// </summary>
    public int CountOf(string text) { lock (lines) return lines.Count(line => line.Contains(text)); }

    public void Signal(int number) => kill(process.Id, number);

    public async Task<int> ExitAsync()
    {
        // The timed wait bounds a hung daemon. The parameterless WaitForExit then also waits for
        // the redirected output to be fully read, so Output is complete.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        // Kills a daemon still running when the test ends, so it never outlives the test.
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }
}
