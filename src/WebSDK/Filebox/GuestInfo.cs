namespace TORVINIA.MailCarrier.WebSDK.Filebox
{
    /// <summary>
    /// What guests may do with a new filebox (UserFilebox.CreateMyFilebox): whether they may reach
    /// it at all, the password they must give, and their rights.
    /// </summary>
    public class GuestInfo
    {
        private bool _allowAccess;
        private string _password;
        private Filebox.RsAccessFlag _accessFlag;

        public GuestInfo(bool allowAccess, string password, Filebox.RsAccessFlag accessFlag)
        {
            _allowAccess = allowAccess;
            _password = password;
            _accessFlag = accessFlag;
        }

        public bool AllowAccess
        {
            get { return _allowAccess; }
        }

        public string Password
        {
            get { return _password; }
        }

        public Filebox.RsAccessFlag AccessFlag
        {
            get { return _accessFlag; }
        }
    }
}
