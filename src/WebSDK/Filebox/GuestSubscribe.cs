using System;

namespace TORVINIA.MailCarrier.WebSDK.Filebox
{
    /// <summary>
    /// A user's subscription, as a guest, to another filebox: the filebox, the name the user gives
    /// it and the guest password the user keeps for it.
    /// </summary>
    public class GuestSubscribe
    {
        private Guid _fileboxId;
        private string _name;
        private string _password;

        public GuestSubscribe(Guid fileboxId, string name, string password)
        {
            _fileboxId = fileboxId;
            _name = name;
            _password = password;
        }

        public Guid FileboxID
        {
            get { return _fileboxId; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string Password
        {
            get { return _password; }
        }
    }
}
