/*
 * Checks HtmlStripper's text extraction and image handling. Extraction drops tags, scripts and
 * styles, decodes entities, keeps line breaks on request and cuts to a length. Image handling
 * removes embedded content and replaces outside images with a placeholder.
 */
using TORVINIA.MailCarrier.AuxLib;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class HtmlStripperTests
	{
		[Fact]
		public void StripDropsTagsScriptsAndStylesAndDecodesEntities()
		{
			HtmlStripper stripper = new HtmlStripper();
			string text = stripper.Strip("<html><style>p{color:red}</style><script>alert(1)</script><p>Tom &amp; Jerry &lt;3</p>&#65;</html>");
			Assert.Equal("Tom & Jerry <3 A", text.Trim());
			// With the flag set, <br/> becomes CRLF.
			Assert.Equal("one\r\ntwo", stripper.Strip("one<br/>two", true));
			// The limit of 4 leaves only three letters after trimming.
			Assert.Equal("abc", stripper.Strip("<b>abcdef</b>", false, 4).Trim());
		}

		[Fact]
		public void StripImageTagRemovesEmbeddedContentAndKeepsOwnImages()
		{
			HtmlStripper stripper = new HtmlStripper();
			// iframe and object tags vanish; an image pointing elsewhere is swapped for the
			// placeholder, while one served by MailRead.ashx is kept.
			string html = stripper.StripImageTag("<iframe src='x'></iframe><object data='y'><img src='http://a/b.png'><img src='MailRead.ashx?id=1'>");
			Assert.Equal("<img src='../Images/Mail/noimage.gif'><img src='MailRead.ashx?id=1'>", html);
			stripper.NoImageTag = "[image]";
			Assert.Equal("a[image]b", stripper.ReplaceImageToEmptyImage("a<IMG SRC=\"c.gif\" />b"));
		}
	}
}
