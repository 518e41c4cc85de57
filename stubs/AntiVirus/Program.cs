// Stand-in for the local anti-virus daemon that AuxLib.AntiVirus talks to, which cannot be had
// here: a TCP server on 127.0.0.1 speaking the client's line protocol. It greets with
// "OK 100 <text>", answers "version" with "OK 100 <version>" and `check "<file>"` by really
// scanning the file: "OK 111 <virus name>" when it holds the EICAR test signature, "OK 110 <text>"
// when not, "ERR 201 <text>" when the file cannot be read; any other line gets "ERR 200 <text>".
// The callers build file names with '\' (as Mono's MONO_IOMAP does, it is taken as '/').
//   usage: AntiVirus [port]   (default 19980)
using System.Net;
using System.Net.Sockets;
using System.Text;

int port = args.Length > 0 ? int.Parse(args[0]) : 19980;
// The EICAR test signature, put together here so that no file of the repository holds it whole.
byte[] eicar = Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-" + "TEST-FILE!$H+H*");
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"AntiVirus stand-in listening on 127.0.0.1:{port}");
while (true)
{
	TcpClient client = listener.AcceptTcpClient();
	new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

// One reply per line, each in one write: the client takes a single read as the whole line.
void Serve(TcpClient client)
{
	using (client)
	{
		NetworkStream stream = client.GetStream();
		var reader = new StreamReader(stream, Encoding.ASCII);
		void Reply(string line) => stream.Write(Encoding.ASCII.GetBytes(line + "\r\n"));
		try
		{
			Reply("OK 100 anti-virus stand-in ready");
			for (string? line; (line = reader.ReadLine()) != null;)
			{
				if (line == "version")
					Reply("OK 100 AntiVirus stand-in 1.0");
				else if (line.Length >= 8 && line.StartsWith("check \"") && line.EndsWith('"'))
					Reply(Check(line[7..^1].Replace('\\', '/')));
				else
					Reply("ERR 200 unknown command");
			}
		}
		catch (IOException)
		{
		}
	}
}

string Check(string path)
{
	byte[] data;
	try
	{
		data = File.ReadAllBytes(path);
	}
	catch (Exception)
	{
		return "ERR 201 cannot read the file";
	}
	return data.AsSpan().IndexOf(eicar) >= 0 ? "OK 111 EICAR-Test-File" : "OK 110 no virus";
}
