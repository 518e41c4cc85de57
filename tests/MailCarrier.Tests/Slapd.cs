using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Novell.Directory.Ldap;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>
	/// Debian's slapd on 127.0.0.1:13890 with a configuration of the tests' own (slapd.conf in a
	/// temporary folder: mdb database, suffix dc=mailcarrier,dc=test holding only its own entry,
	/// core/cosine/inetorgperson schema, root DN cn=admin,dc=mailcarrier,dc=test). Started for the
	/// LDAP tests and stopped after them.
	/// </summary>
	public class Slapd : IDisposable
	{
		public const string Host = "127.0.0.1";
		public const int Port = 13890;
		public const string Suffix = "dc=mailcarrier,dc=test";
		public const string RootDn = "cn=admin," + Suffix;
		public const string Password = "secret";

		private readonly string _dir = Path.Combine(Path.GetTempPath(), "mailcarrier-slapd-" + Guid.NewGuid().ToString("N"));
		private readonly Process _slapd;

		public Slapd()
		{
			Directory.CreateDirectory(Path.Combine(_dir, "data"));
			string conf = Path.Combine(_dir, "slapd.conf");
			File.WriteAllText(conf,
				"include /etc/ldap/schema/core.schema\n" +
				"include /etc/ldap/schema/cosine.schema\n" +
				"include /etc/ldap/schema/inetorgperson.schema\n" +
				"modulepath /usr/lib/ldap\n" +
				"moduleload back_mdb\n" +
				"database mdb\n" +
				"suffix \"" + Suffix + "\"\n" +
				"rootdn \"" + RootDn + "\"\n" +
				"rootpw " + Password + "\n" +
				"directory " + _dir + "/data\n");

			ProcessStartInfo add = new ProcessStartInfo("/usr/sbin/slapadd", "-f " + conf);
			add.UseShellExecute = false;
			add.RedirectStandardInput = true;
			using (Process slapadd = Process.Start(add))
			{
				slapadd.StandardInput.Write("dn: " + Suffix + "\nobjectClass: dcObject\nobjectClass: organization\ndc: mailcarrier\no: MailCarrier tests\n");
				slapadd.StandardInput.Close();
				slapadd.WaitForExit();
				if (slapadd.ExitCode != 0)
					throw new InvalidOperationException("slapadd failed");
			}

			// slapd in the foreground (-d 0, no log) under a shell that stops it when its input
			// closes: at Dispose, or when the test process ends without one
			ProcessStartInfo start = new ProcessStartInfo("/bin/sh",
				"-c \"/usr/sbin/slapd -f " + conf + " -h ldap://" + Host + ":" + Port + "/ -d 0 & read line; kill $!; wait\"");
			start.UseShellExecute = false;
			start.RedirectStandardInput = true;
			_slapd = Process.Start(start);
			for (int i = 0; !Listening(); i++)
			{
				if (i == 100 || _slapd.HasExited)
				{
					Dispose();
					throw new InvalidOperationException("slapd did not start on port " + Port);
				}
				Thread.Sleep(100);
			}
		}

		private static bool Listening()
		{
			try
			{
				using (TcpClient client = new TcpClient(Host, Port))
					return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		/// <summary>The entry, or null where there is none.</summary>
		public static LdapEntry Read(string dn)
		{
			LdapConnection conn = new LdapConnection();
			conn.Connect(Host, Port);
			try
			{
				conn.Bind(LdapConnection.Ldap_V3, RootDn, Password);
				return conn.Read(dn);
			}
			catch (LdapException e) when (e.ResultCode == LdapException.NO_SUCH_OBJECT)
			{
				return null;
			}
			finally
			{
				// anonymous first, as McLdapClient.Close does: Novell's Disconnect of a bound
				// connection races with its own reader thread under Mono
				conn.Bind(LdapConnection.Ldap_V3, "", "");
				conn.Disconnect();
			}
		}

		/// <summary>The attribute's value, or null where the entry or the attribute is missing.</summary>
		public static string Value(string dn, string attribute)
		{
			LdapEntry entry = Read(dn);
			LdapAttribute attr = (entry != null) ? entry.getAttribute(attribute) : null;
			return (attr != null) ? attr.StringValue : null;
		}

		public void Dispose()
		{
			_slapd.StandardInput.Close();
			_slapd.WaitForExit();
			Directory.Delete(_dir, true);
		}
	}
}
