using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>
	/// Debian's dovecot (dovecot-pop3d) as a POP3 server on 127.0.0.1:11010, with a configuration of
	/// the tests' own in a temporary folder: each user in a passwd-file of its own (plain password)
	/// with a maildir. Started with `dovecot -F -c conf` as root (the mail is owned by the "dovecot" user),
	/// stopped with SIGTERM on Dispose.
	/// </summary>
	public sealed class Pop3Server : IDisposable
	{
		public const string Host = "127.0.0.1";
		public const int Port = 11010;

		private readonly string _dir = Path.Combine(Path.GetTempPath(), "mailcarrier-pop3-" + Guid.NewGuid().ToString("N"));
		private readonly Process _dovecot;
		private int _messages;

		public Pop3Server()
		{
			if (Listening())
				throw new InvalidOperationException($"port {Port} is taken: is a dovecot of an earlier run still there?");
			Directory.CreateDirectory(Path.Combine(_dir, "mail"));
			Directory.CreateDirectory(Path.Combine(_dir, "users"));
			File.WriteAllText(Path.Combine(_dir, "dovecot.conf"), string.Join("\n",
				"protocols = pop3",
				"listen = " + Host,
				"base_dir = " + Path.Combine(_dir, "run"),
				"state_dir = " + Path.Combine(_dir, "state"),
				"instance_name = mailcarrier-tests",
				"log_path = " + Path.Combine(_dir, "dovecot.log"),
				"ssl = no",
				"disable_plaintext_auth = no",
				"auth_mechanisms = plain",
				"first_valid_uid = 1",
				"mail_uid = dovecot",
				"mail_gid = dovecot",
				"mail_location = maildir:" + Path.Combine(_dir, "mail", "%u"),
				"passdb {", "  driver = passwd-file", "  args = scheme=PLAIN " + Path.Combine(_dir, "users", "%u"), "}",
				"userdb {", "  driver = passwd-file", "  args = " + Path.Combine(_dir, "users", "%u"), "}",
				"service pop3-login {", "  inet_listener pop3 {", "    address = " + Host, "    port = " + Port, "  }", "}",
				""));
			Chown();
			_dovecot = Process.Start(new ProcessStartInfo("dovecot", $"-F -c \"{Path.Combine(_dir, "dovecot.conf")}\"") { UseShellExecute = false });
			for (int i = 0; !Listening(); i++)
			{
				if (_dovecot.HasExited || i == 100)
					throw new InvalidOperationException("dovecot did not start: " + Log());
				Thread.Sleep(100);
			}
		}

		/// <summary>A new POP3 user with an empty maildir. Its own passwd-file: dovecot looks at a changed
		/// passwd-file at most once a second, a new one at once.</summary>
		public string AddUser(string password)
		{
			string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
			foreach (string sub in new[] { "new", "cur", "tmp" })
				Directory.CreateDirectory(Path.Combine(_dir, "mail", user, sub));
			Chown();
			File.WriteAllText(Path.Combine(_dir, "users", user), $"{user}:{{PLAIN}}{password}::::::\n");
			return user;
		}

		/// <summary>Delivers a message into the user's maildir; file names rise, so dovecot numbers the
		/// messages in the order they were added.</summary>
		public void AddMessage(string user, string message)
		{
			int n = Interlocked.Increment(ref _messages);
			string name = $"{1700000000 + n}.M{n}P1.mailcarrier";
			File.WriteAllBytes(Path.Combine(_dir, "mail", user, "tmp", name), Encoding.UTF8.GetBytes(message));
			File.Move(Path.Combine(_dir, "mail", user, "tmp", name), Path.Combine(_dir, "mail", user, "new", name));
			Chown();
		}

		/// <summary>The messages in the user's maildir (new and seen), as dovecot keeps them.</summary>
		public int MessageCount(string user)
		{
			return Directory.GetFiles(Path.Combine(_dir, "mail", user, "new")).Length
				+ Directory.GetFiles(Path.Combine(_dir, "mail", user, "cur")).Length;
		}

		private void Chown()
		{
			Process chown = Process.Start(new ProcessStartInfo("chown", $"-R dovecot:dovecot \"{Path.Combine(_dir, "mail")}\"") { UseShellExecute = false });
			chown.WaitForExit();
			if (chown.ExitCode != 0)
				throw new InvalidOperationException("chown failed: the tests start dovecot as root");
		}

		private static bool Listening()
		{
			try
			{
				using (TcpClient probe = new TcpClient())
				{
					probe.Connect(Host, Port);
					return true;
				}
			}
			catch (SocketException)
			{
				return false;
			}
		}

		private string Log()
		{
			string log = Path.Combine(_dir, "dovecot.log");
			return File.Exists(log) ? File.ReadAllText(log) : "(no log)";
		}

		public void Dispose()
		{
			if (!_dovecot.HasExited)
			{
				Process.Start(new ProcessStartInfo("kill", "-TERM " + _dovecot.Id) { UseShellExecute = false }).WaitForExit();
				_dovecot.WaitForExit(10000);
			}
			Directory.Delete(_dir, true);
		}
	}
}
