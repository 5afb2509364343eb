/*
 * Sends a state string such as READY=1 as one datagram to the socket named by NOTIFY_SOCKET, and
 * does nothing when that variable is unset or on Windows.
 */
using System.Net.Sockets;
using System.Text;

namespace Mysticd;

public static class SystemdNotifier
{
	public static void Notify(string state)
	{
		string? path = Environment.GetEnvironmentVariable("NOTIFY_SOCKET");
		if (string.IsNullOrEmpty(path) || OperatingSystem.IsWindows()) { return; }
		// A leading @ marks an abstract-namespace socket, whose address starts with a NUL byte
		// instead.
		if (path[0] == '@') { path = "\0" + path[1..]; }
		try
		{
			using Socket socket = new(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
			socket.Connect(new UnixDomainSocketEndPoint(path));
			socket.Send(Encoding.ASCII.GetBytes(state));
		}
		catch (SocketException) { }
	}
}
