using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>
	/// A stand-in server of stubs/ (a net10.0 console program), built with dotnet build into a
	/// folder of its own, started with `dotnet name.dll args` and stopped again on Dispose.
	/// </summary>
	sealed class StandIn : IDisposable
	{
		private readonly string _bin = Path.Combine(Path.GetTempPath(), "mailcarrier-stub-" + Guid.NewGuid().ToString("N"));
		private readonly Process _process;

		public StandIn(string name, params string[] args)
		{
			string project = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs", name));
			Process build = Dotnet($"build \"{project}\" -nologo -v q -o \"{_bin}\" -nodeReuse:false -p:UseSharedCompilation=false");
			string output = build.StandardOutput.ReadToEnd();
			build.WaitForExit();
			if (build.ExitCode != 0)
				throw new InvalidOperationException(output);
			_process = Dotnet($"\"{Path.Combine(_bin, name + ".dll")}\" " + string.Join(" ", args));
			string line = _process.StandardOutput.ReadLine();
			if (line == null || !line.Contains("listening"))
				throw new InvalidOperationException(name + " did not start: " + _process.StandardError.ReadToEnd());
		}

		/// <summary>A port on 127.0.0.1 where nothing listens just now.</summary>
		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static Process Dotnet(string arguments)
		{
			return Process.Start(new ProcessStartInfo("dotnet", arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			});
		}

		public void Dispose()
		{
			_process.Kill();
			_process.WaitForExit();
			Directory.Delete(_bin, true);
		}
	}
}
