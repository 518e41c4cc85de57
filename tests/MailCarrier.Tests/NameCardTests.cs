/*
 * Checks round trips from a contact to a vCard and back, and the drawing of name cards. The first
 * test exports a fully filled contact, imports it back and compares the fields through
 * VCardFields. It then imports a vCard 3.0 text in another program's style and a file that is not
 * a vCard. The second test stores a domain layout over a blank white PNG, draws a card from a
 * contact and counts dark pixels with Ink to find where the text went. It then checks the card's
 * vCard text, the overload that takes a layout and bytes, and the loading and removal of a stored
 * card.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Contact;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>A contact's vCard (AuxNet.AuxVCardNet through Contact) and name cards drawn with
	/// System.Drawing (libgdiplus under Mono).</summary>
	public class NameCardTests
	{
		private static string TempFile(string ext)
		{
			// A random name per call keeps tests from overwriting each other's files.
			return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ext);
		}

		private static object[] VCardFields(Contact c)
		{
			// The order is fixed and is matched position by position against the expected array in
			// the import check below; Memo is left out and checked on its own.
			return new object[] { c.FirstName, c.LastName, c.MiddleName, c.DisplayName, c.Title, c.Email, c.Email2, c.Email3,
				c.HomeStreet, c.HomeCity, c.HomeZipcode, c.HomeState, c.HomeCountry, c.HomePhone, c.HomeFax, c.HomeMobile, c.HomeWebpage,
				c.JobStreet, c.JobCity, c.JobZipcode, c.JobState, c.JobCountry, c.JobWebpage, c.JobPhone, c.JobFax, c.JobCompany,
				c.JobDepartment, c.Birthday };
		}

		[Fact]
		public void AContactGoesToAVCardAndBackAndAVCardOfAnotherProgramImports()
		{
			// Values with commas, semicolons, quotes, a backslash and Hangul exercise vCard
			// escaping and line folding on the way out and back.
			Contact kim = new Contact
			{
				FirstName = "민수", LastName = "김", MiddleName = "J.", DisplayName = "김민수 (Minsu; \"MK\")", Title = "영업, 부장",
				Email = "kim@example.test", Email2 = "minsu@example.test", Email3 = "mk@example.test",
				HomeStreet = "강남대로 1, 101동", HomeCity = "서울", HomeZipcode = "06000", HomeState = "강남구", HomeCountry = "대한민국",
				HomePhone = "02-555-0100", HomeFax = "02-555-0101", HomeMobile = "010-5555-0100", HomeWebpage = "https://kim.example.test/",
				JobStreet = "1 Main St", JobCity = "Springfield", JobZipcode = "62701", JobState = "IL", JobCountry = "USA",
				JobWebpage = "https://acme.example.test/", JobPhone = "+1 555 0100", JobFax = "+1 555 0101", JobCompany = "Acme, Korea",
				JobDepartment = "Sales\\East", Birthday = new DateTime(1980, 4, 12)
			};
			string file = TempFile(".vcf");
			kim.ExportToVCard(file);
			Contact back = new Contact();
			Assert.True(back.ImportFromVCard(file));
			Assert.Equal(VCardFields(kim), VCardFields(back));
			// Lines are measured in UTF-8 bytes without the CR: a Hangul syllable takes 3 bytes,
			// so 25 of them already fill the 75-byte limit.
			Assert.DoesNotContain(File.ReadAllText(file).Split('\n'), line => Encoding.UTF8.GetByteCount(line.TrimEnd('\r')) > 75);

			// Written without a BOM. The text has group prefixes such as item1., repeated type
			// parameters, an escaped comma, and a NOTE folded onto a second line that starts with
			// a space.
			File.WriteAllText(file, string.Join("\r\n", "BEGIN:VCARD", "VERSION:3.0", "PRODID:-//Apple Inc.//macOS 13.4//EN",
				"N:Doe;Jane;Q.;Dr.;", "FN:Dr. Jane Q. Doe", "ORG:Example\\, Inc.;Research", "TITLE:Chief Scientist",
				"EMAIL;type=INTERNET;type=HOME:jane.home@example.net", "item1.EMAIL;type=INTERNET;type=pref:jane@example.com",
				"TEL;type=WORK;type=VOICE;type=pref:+1 555 0100", "TEL;type=CELL:+1 555 0199", "TEL;type=WORK;type=FAX:+1 555 0101",
				"item2.ADR;type=WORK;type=pref:;;1 Main St;Springfield;IL;62701;USA", "ADR;type=HOME:;;22 Elm Rd;Shelbyville;IL;62565;USA",
				"item3.URL;type=pref:https://example.com/jane", "BDAY:1980-04-12", "NOTE:Met at the conference\\, 2019.\\nLikes tea and ",
				" 녹차.", "END:VCARD", ""), new UTF8Encoding(false));
			Contact jane = new Contact();
			Assert.True(jane.ImportFromVCard(file));
			// Traced: the pref EMAIL becomes Email and the HOME one Email2. CELL becomes
			// HomeMobile, WORK VOICE becomes JobPhone, WORK FAX becomes JobFax and the URL becomes
			// JobWebpage. ORG splits at the unescaped semicolon into company "Example, Inc." and
			// department "Research". Fields that nothing maps to come back as empty strings.
			Assert.Equal(new object[] { "Jane", "Doe", "Q.", "Dr. Jane Q. Doe", "Chief Scientist", "jane@example.com", "jane.home@example.net", "",
				"22 Elm Rd", "Shelbyville", "62565", "IL", "USA", "", "", "+1 555 0199", "",
				"1 Main St", "Springfield", "62701", "IL", "USA", "https://example.com/jane", "+1 555 0100", "+1 555 0101", "Example, Inc.",
				"Research", new DateTime(1980, 4, 12) }, VCardFields(jane));
			// Unfolding drops the leading space of the continuation line, the escaped comma
			// becomes a plain comma and the escaped n becomes CRLF.
			Assert.Equal("Met at the conference, 2019.\r\nLikes tea and 녹차.", jane.Memo);
			File.WriteAllText(file, "not a vcard");
			// Text with no vCard structure makes the import return false.
			Assert.False(new Contact().ImportFromVCard(file));
		}

		private static byte[] Png(int width, int height)
		{
			// A plain white background has no dark pixels, so any ink that Ink finds was drawn by
			// the card.
			using (Bitmap blank = new Bitmap(width, height))
			using (Graphics g = Graphics.FromImage(blank))
			using (MemoryStream png = new MemoryStream())
			{
				g.Clear(Color.White);
				blank.Save(png, ImageFormat.Png);
				return png.ToArray();
			}
		}

		/// <summary>The dark pixels of the area.</summary>
		private static int Ink(Bitmap image, int x, int y, int width, int height)
		{
			// Counts pixels in columns x to x+width-1 and rows y to y+height-1 whose brightness is
			// below 0.5; e.g. the name check covers x 20..219 and y 20..49.
			return Enumerable.Range(x, width).Sum(i => Enumerable.Range(y, height).Count(j => image.GetPixel(i, j).GetBrightness() < 0.5f));
		}

		[Fact]
		public void ANameCardIsDrawnOnTheDomainsLayoutWithItsVCardAndAStoredCardLoadsAndIsRemoved()
		{
			Directory.CreateDirectory(GlobalConfig.WebTempPath);
			Guid domainId = TestData.CreateDomain();
			const string layout = "<namecard anti-alias=\"true\">" +
				"<displayname x=\"20\" y=\"20\" font-face=\"DejaVu Sans\" font-size=\"24\" font-style=\"bold\" fore-color=\"#202020\"/>" +
				"<email x=\"280\" y=\"140\" font-face=\"DejaVu Sans\" font-size=\"12\" align=\"right\" format=\"E-mail: {0}\"/></namecard>";
			// The layout puts a bold 24-point name at (20,20) and a right-aligned 12-point e-mail
			// line anchored at (280,140); the background is 300×180.
			TestData.Scalar("INSERT INTO dbo.McDomainNameCard (dm_id, nc_xml, nc_bgimage) VALUES (@p0, @p1, @p2)", domainId, layout, Png(300, 180));
			Contact kim = new Contact { DisplayName = "Kim Minsu", LastName = "Kim", FirstName = "Minsu", Email = "kim@example.test", JobCompany = "에이씨미" };

			NameCard card = new NameCard();
			Assert.True(card.CreateFromContact(domainId, "kim", kim));
			using (Bitmap image = new Bitmap(new MemoryStream(card.CardImage)))
			{
				// The card takes the size of the background.
				Assert.Equal(new[] { 300, 180 }, new[] { image.Width, image.Height });
				Assert.True(Ink(image, 20, 20, 200, 30) > 100, "the name is drawn");
				Assert.True(Ink(image, 140, 140, 140, 20) > 20, "the e-mail line ends at x = 280");
				// There must be no ink between the two text lines (rows 60..129), nor left of x =
				// 80 on the e-mail row, which a right-aligned line of that length does not reach.
				Assert.Equal(0, Ink(image, 0, 60, 300, 70) + Ink(image, 0, 140, 80, 20));
			}
			Assert.Contains("FN:Kim Minsu\r\n", card.VcfString);
			// The card's vCard marks the contact's e-mail as internet and preferred.
			Assert.Contains("EMAIL;TYPE=INTERNET,PREF:kim@example.test\r\n", card.VcfString);
			string vcf = TempFile(".vcf");
			Assert.True(card.SaveVcfFile(vcf));
			Assert.Equal(card.VcfString, File.ReadAllText(vcf));
			// A fresh domain has no McDomainNameCard row, so no layout is found and creation
			// returns false.
			Assert.False(new NameCard().CreateFromContact(TestData.CreateDomain(), "kim", kim));
			NameCard fallback = new NameCard();
			// With an empty background the card is still drawn, and the image comes out 276×188.
			Assert.True(fallback.CreateFromContact("kim", kim, layout, new byte[0]));
			using (Bitmap image = new Bitmap(new MemoryStream(fallback.CardImage)))
				Assert.Equal(new[] { 276, 188 }, new[] { image.Width, image.Height });

			Guid cardId = Guid.NewGuid();
			// The stored card is inserted directly for user lee under the name kim, then read back
			// by its id.
			TestData.Scalar("INSERT INTO dbo.McUserNameCard (un_id, du_id, un_name, un_vcf, un_cardimage) VALUES (@p0, @p1, 'kim', @p2, @p3)",
				cardId, TestData.CreateUser(domainId, "lee"), card.VcfString, card.CardImage);
			NameCard stored = new NameCard(cardId);
			Assert.Equal(new object[] { "kim", card.VcfString, card.CardImage }, new object[] { stored.Name, stored.VcfString, stored.CardImage });
			stored.Remove();
			// After Remove, a load by the same id finds nothing and leaves Name null.
			Assert.Null(new NameCard(cardId).Name);
		}
	}
}
