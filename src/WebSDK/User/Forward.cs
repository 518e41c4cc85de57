/*
 * Reads and writes a domain user's mail forwarding settings: a set of flags and a list of target
 * addresses kept in one semicolon-separated column. ForwardOption loads both when it is created,
 * and Update writes them back together.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.User
{
    public class ForwardAddress
    {
		string _mailAddress;
		public ForwardAddress(string mailAddress)
		{
			_mailAddress = mailAddress;
		}

		public string MailAddress
		{ 
			get { return _mailAddress; }
		}
	}

	public class ForwardOption
	{
		[Flags]
		public enum ForwardFlag
		{
			None			= 0,
			Apply			= 1,
			Copy			= 2,
			NotEditable		= 4
		}

		Guid _domainUserId;
		ForwardFlag _use;
		ForwardAddress[] _forwards;

		internal ForwardOption(Guid domainUserId)
		{
			_domainUserId = domainUserId;
			_forwards = null;
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet forwardData = Mcsp.McDomainUserSelectById(conn, _domainUserId);
				// If no row is found, _forwards stays null and Use stays None, and
				// GetForwardAddresses then returns an empty array.
				if(forwardData.Tables[0].Rows.Count > 0)
				{
					DataRow row = forwardData.Tables[0].Rows[0];
					_use = (ForwardFlag) row["du_forward"];
					// Split keeps empty pieces, so the two passes first count and then copy the
					// non-empty ones; e.g. "a;b;" splits into three pieces and yields two
					// addresses.
					string[] fwdAddrs = ((string) row["du_forwardList"]).Split(new char[]{';'});
					int num = 0;
					foreach(string s in fwdAddrs)
					{
						if(s!="")
							num++;
					}
					int i = 0;
					_forwards = new ForwardAddress[num];
					foreach(string s in fwdAddrs)
					{
						if(s!="")
							_forwards[i++] = new ForwardAddress(s);
					}
				}
			}
		}

		public ForwardFlag Use
		{
			get { return _use; }
			set { _use = value; }
		}

		public ForwardAddress[] GetForwardAddresses()
		{
			if(_forwards !=null)
				return _forwards;
			else
				return new ForwardAddress[0];
		}

		/// <summary>
		/// Rebuilds the column with a semicolon after each address, e.g. two addresses give "a;b;"
		/// and an empty array gives an empty string, and saves it with the current Use flags.
		/// </summary>
		public void Update(ForwardAddress[] forwards)
		{
			string fwdAddressList = "";
			foreach(ForwardAddress fwd in forwards)
			{
				fwdAddressList = fwdAddressList + fwd.MailAddress + ";";
			}

			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
			try
			{
				conn.Open();
				Mcsp.McDomainUserUpdateForward(conn, null, _domainUserId, (int) _use, fwdAddressList	);
			}
			finally
			{
				conn.Close();
			}
		}
		}	
}
