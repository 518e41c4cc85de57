using System;
using System.IO;
using System.Text;
using TORVINIA.MailCarrier.AuxLib;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>The anti-virus daemon stand-in on the client's own port, for the tests of this class.</summary>
	public sealed class AntiVirusDaemon : IDisposable
	{
		private readonly StandIn _daemon = new StandIn("AntiVirus", "19980");

		public void Dispose()
		{
			_daemon.Dispose();
		}
	}

	/// <summary>
	/// The named collection stops these tests from running in parallel with other test classes in
	/// the same collection.
	/// </summary>
	[Collection("Anti-virus daemon")]
	public class AntiVirusTests : IClassFixture<AntiVirusDaemon>
	{
		private static string WriteFile(string text)
		{
			// A GUID file name stops runs from sharing a file, and ASCII writes the signature
			// characters byte for byte.
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
			File.WriteAllText(path, text, Encoding.ASCII);
			return path;
		}

		// The EICAR test signature, put together here so that no file of the repository holds it whole.
		private static readonly string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-" + "TEST-FILE!$H+H*";

		[Fact]
		public void CheckVirusFindsTheTestVirusAndPassesACleanFile()
		{
			string clean = WriteFile("Quarterly report\r\n"), infected = WriteFile(Eicar);
			AntiVirus av = new AntiVirus();
			Assert.True(av.Open());
			Assert.NotEqual("", av.GetVersion());

			bool found, licenseExpire;
			string name;
			av.CheckVirus(infected, out found, out name, out licenseExpire);
			Assert.True(found);
			Assert.Equal("EICAR-Test-File", name);
			Assert.False(licenseExpire);
			av.CheckVirus(clean, out found, out name, out licenseExpire);
			Assert.False(found);
			Assert.False(licenseExpire);
			av.Close();
			File.Delete(clean);
			File.Delete(infected);
		}

		[Fact]
		public void UnreadableFilesAndADownDaemonFindNothing()
		{
			AntiVirus av = new AntiVirus();
			Assert.True(av.Open());
			bool found, licenseExpire;
			string name;
			// This path is never created, so the scan of a missing file reports no virus, an empty
			// name and no licence problem rather than throwing.
			av.CheckVirus(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat"), out found, out name, out licenseExpire);
			Assert.False(found);
			Assert.Equal("", name);
			Assert.False(licenseExpire);
			av.Close();

			// No daemon listens on the port from FreePort, so Open returns false instead of
			// connecting.
			Assert.False(new AntiVirus().Open(StandIn.FreePort()));
		}
	}
}
