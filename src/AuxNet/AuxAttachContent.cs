using System;

namespace TORVINIA.MailCarrier.AuxNet
{
	/// <summary>
	/// One attachment found by AuxMailParser.ParseAll: every part of the message that is not its
	/// plain or HTML text, inline images included (those carry a ContentId that the HTML refers to
	/// as "cid:" + ContentId).
	/// </summary>
	public class AuxAttachContent
	{
		private string _contentId;
		private string _saveFileName;
		private string _fileName;

		internal AuxAttachContent(string contentId, string saveFileName, string fileName)
		{
			_fileName = (fileName != null) ? fileName : "";
			_contentId = (contentId != null) ? contentId : "";
			_saveFileName = (saveFileName != null) ? saveFileName : "";
		}

		/// <summary>
		/// The part's Content-ID without the angle brackets; "" when it has none.
		/// </summary>
		public string ContentId
		{
			get { return _contentId; }
		}

		/// <summary>
		/// The name of the file the content was saved to, relative to the attachDir given to
		/// ParseAll (AttachFlag.AttachFile); "" when nothing was saved (AttachFlag.AF_CountOnly).
		/// </summary>
		public string SaveFileName
		{
			get { return _saveFileName; }
		}

		/// <summary>
		/// The attachment's own file name as the message gives it; "" when it has none.
		/// </summary>
		public string FileName
		{
			get { return _fileName; }
		}
	}
}
