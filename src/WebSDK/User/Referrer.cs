using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.User
{
	/// <summary>
	/// 紹介者を表現するクラスです。
	/// </summary>
	public class Referrer
	{
		/// <summary>
		/// Account and Name stay null until set; nothing is loaded here.
		/// </summary>
		public Referrer()
		{
		}

        /// <summary>
        /// 紹介者のアカウントです。
        /// </summary>
		public string Account { get; set; }
        
        /// <summary>
        /// 氏名です。
        /// </summary>
        public string Name { get; set; }
    }
}
