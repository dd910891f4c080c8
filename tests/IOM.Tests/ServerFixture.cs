using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Aras.IOM;
using Xunit;

/// <summary>Starts the stand-in item server on a free port with a fresh data file.</summary>
public class ServerFixture : IDisposable
{
	public readonly string Url;
	public readonly string Folder = Path.Combine(Path.GetTempPath(), "itemserver-" + Guid.NewGuid().ToString("N"));
	private readonly Process process;

	public ServerFixture()
	{
		Directory.CreateDirectory(Folder);
		// Binding to port 0 makes the OS pick a free port; the probe is then stopped so the server
		// can bind that port.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		Url = "http://127.0.0.1:" + port + "/";
		string dir = AppDomain.CurrentDomain.BaseDirectory;
		// Walks up from the test's base directory until it finds the server's built exe.
		while (!File.Exists(Path.Combine(dir, "stubs/ItemServer/bin/ItemServer.exe")))
			dir = Path.GetDirectoryName(dir.TrimEnd('/'));
		process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" url={1} data=\"{2}\" outbox=\"{3}\" winauth_login=admin",
			Path.Combine(dir, "stubs/ItemServer/bin/ItemServer.exe"), Url, Path.Combine(Folder, "items.db"), Path.Combine(Folder, "outbox")))
			{ UseShellExecute = false, RedirectStandardOutput = true });
		// Waits for the server's first line of output before any test connects.
		process.StandardOutput.ReadLine();
	}

	public HttpServerConnection Connect(string user = "admin", string password = "admin")
	{
		HttpServerConnection connection = IomFactory.CreateHttpServerConnection(Url, "main", user, password);
		Assert.False(connection.Login().isError());
		return connection;
	}

	public Innovator Login(string user = "admin", string password = "admin")
	{
		return IomFactory.CreateInnovator(Connect(user, password));
	}

	public void Dispose()
	{
		process.Kill();
		process.WaitForExit();
		Directory.Delete(Folder, true);
	}
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }
