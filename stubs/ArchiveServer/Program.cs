// Stand-in for the mail archive server that AuxLib.ArchiveClient talks to, which cannot be had
// here: a TCP server on 127.0.0.1 speaking the client's protocol, one request per connection:
// "Name: value" header lines, a blank line, a body of Length bytes; the reply has the same form
// with Return (0 OK, 1 unknown command, 2 invalid request, 3 invalid parameter). The archive is the
// folder of .eml files named on the command line, read at each request (a message's id is its
// file name where that is a GUID, else one made from the name).
//   search   body <search><query><gt|lt|exact|substr field value/>...</query><options maxcount/></search>;
//            fields from, to (To and Cc), subject, body (text, or HTML without tags), date
//            ("yyyy-MM-dd HH:mm:ss" UTC; gt/lt compare that text); all items must hold; a Mailbox
//            (an address) keeps messages from or to it. Reply <records><record msgid from to
//            subject date size/>...</records>, newest first, at most maxcount.
//   getmsg   Msgid: the .eml as the body.
//   loglist  the search and getmsg requests taken, newest first, page Pageindex (from 0) of
//            Pagesize: <loglist total><log time command mailbox duid msgid .../></loglist>.
//   stat     headers DBAvailable (unused bytes: 0, a folder has none), DBDiskfree and DBDisktotal
//            (the folder's disk), DBFilesize and DBDatasize (bytes of the messages), DBVersion 1.
//   usage: ArchiveServer <port> <folder>
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MimeKit;

int port = int.Parse(args[0]);
string folder = Path.GetFullPath(args[1]);
Directory.CreateDirectory(folder);
var log = new List<XElement>();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"ArchiveServer stand-in listening on 127.0.0.1:{port}");
while (true)
{
	TcpClient client = listener.AcceptTcpClient();
	new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

void Serve(TcpClient client)
{
	using (client)
	{
		try
		{
			NetworkStream stream = client.GetStream();
			var (head, body) = ReadRequest(stream);
			var reply = new Dictionary<string, string> { ["Return"] = "0" };
			byte[] data = Answer(head, body, reply);
			// The client finds the first "Length" of the header and wants exactly one space after ':'.
			string header = $"Return: {reply["Return"]}\r\nLength: {data.Length}\r\n" +
				string.Concat(reply.Skip(1).Select(h => $"{h.Key}: {h.Value}\r\n")) + "\r\n";
			stream.Write(Encoding.ASCII.GetBytes(header));
			stream.Write(data);
		}
		catch (IOException)
		{
		}
	}
}

byte[] Answer(Dictionary<string, string> head, byte[] body, Dictionary<string, string> reply)
{
	string command = head.GetValueOrDefault("Command", "");
	try
	{
		if (command is "search" or "getmsg")
			lock (log)
				log.Add(new XElement("log", new XAttribute("time", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")),
					head.Where(h => h.Key != "Length").Select(h => new XAttribute(h.Key.ToLowerInvariant(), h.Value))));
		switch (command)
		{
		case "search":
			return Encoding.UTF8.GetBytes(Search(XElement.Parse(Encoding.UTF8.GetString(body)), head.GetValueOrDefault("Mailbox", "")).ToString());
		case "getmsg":
			return File.ReadAllBytes(Messages().First(m => m.Id == Guid.Parse(head["Msgid"])).Path);
		case "loglist":
			int index = int.Parse(head["Pageindex"]), size = int.Parse(head["Pagesize"]);
			lock (log)
				return Encoding.UTF8.GetBytes(new XElement("loglist", new XAttribute("total", log.Count),
					Enumerable.Reverse(log).Skip(index * size).Take(size)).ToString());
		case "stat":
			var drive = new DriveInfo(folder);
			long bytes = Messages().Sum(m => new FileInfo(m.Path).Length);
			reply["DBAvailable"] = "0";
			reply["DBDiskfree"] = drive.AvailableFreeSpace.ToString();
			reply["DBDisktotal"] = drive.TotalSize.ToString();
			reply["DBFilesize"] = bytes.ToString();
			reply["DBVersion"] = "1";
			reply["DBDatasize"] = bytes.ToString();
			return [];
		default:
			reply["Return"] = "1";
			return [];
		}
	}
	catch (Exception e) when (e is FormatException or System.Xml.XmlException)
	{
		reply["Return"] = "2";
	}
	catch (Exception e) when (e is ArgumentException or KeyNotFoundException or InvalidOperationException)
	{
		// An unknown field or operator, a missing header, a message not in the archive.
		reply["Return"] = "3";
	}
	return [];
}

(Dictionary<string, string>, byte[]) ReadRequest(Stream stream)
{
	var head = new List<byte>();
	while (head.Count < 4 || !head.TakeLast(4).SequenceEqual(new byte[] { 13, 10, 13, 10 }))
	{
		int b = stream.ReadByte();
		if (b < 0)
			throw new IOException("connection closed in the header");
		head.Add((byte)b);
	}
	var fields = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries)
		.Select(line => line.Split(':', 2)).ToDictionary(f => f[0].Trim(), f => f[1].Trim());
	byte[] body = new byte[int.Parse(fields.GetValueOrDefault("Length", "0"))];
	stream.ReadExactly(body);
	return (fields, body);
}

IEnumerable<(Guid Id, string Path)> Messages() => Directory.GetFiles(folder, "*.eml").Select(path =>
	(Guid.TryParse(Path.GetFileNameWithoutExtension(path), out Guid id) ? id : new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Path.GetFileName(path)))), path));

XElement Search(XElement request, string mailbox)
{
	var items = request.Element("query")?.Elements().ToList() ?? [];
	int max = (int?)request.Element("options")?.Attribute("maxcount") ?? int.MaxValue;
	var found = new List<(DateTimeOffset Date, XElement Record)>();
	foreach (var (id, path) in Messages())
	{
		MimeMessage m = MimeMessage.Load(path);
		var from = m.From.Mailboxes.ToList();
		var to = m.To.Mailboxes.Concat(m.Cc.Mailboxes).ToList();
		string date = m.Date.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss");
		var fields = new Dictionary<string, string[]>
		{
			["from"] = from.SelectMany(a => new[] { a.Name ?? "", a.Address }).ToArray(),
			["to"] = to.SelectMany(a => new[] { a.Name ?? "", a.Address }).ToArray(),
			["subject"] = [m.Subject ?? ""],
			["body"] = [m.TextBody ?? Regex.Replace(m.HtmlBody ?? "", "<[^>]*>", "")],
			["date"] = [date],
		};
		if (mailbox != "" && !from.Concat(to).Any(a => a.Address.Equals(mailbox, StringComparison.OrdinalIgnoreCase)))
			continue;
		if (!items.All(item => Holds(item.Name.LocalName, fields[(string?)item.Attribute("field") ?? ""], (string?)item.Attribute("value") ?? "")))
			continue;
		found.Add((m.Date, new XElement("record", new XAttribute("msgid", id.ToString("B")), new XAttribute("from", m.From.ToString()),
			new XAttribute("to", string.Join(", ", to)), new XAttribute("subject", m.Subject ?? ""), new XAttribute("date", date),
			new XAttribute("size", new FileInfo(path).Length))));
	}
	return new XElement("records", found.OrderByDescending(f => f.Date).Take(max).Select(f => f.Record));
}

static bool Holds(string op, string[] values, string value) => op switch
{
	"substr" => values.Any(v => v.Contains(value, StringComparison.OrdinalIgnoreCase)),
	"exact" => values.Any(v => v.Equals(value, StringComparison.OrdinalIgnoreCase)),
	"gt" => values.Any(v => string.CompareOrdinal(v, value) > 0),
	"lt" => values.Any(v => string.CompareOrdinal(v, value) < 0),
	_ => throw new ArgumentException("unknown operator " + op),
};
