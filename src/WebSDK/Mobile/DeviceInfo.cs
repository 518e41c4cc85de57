using System;
using System.Data;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Mobile {
	/// <summary>
	/// Activesync device information.
	/// </summary>
	public class DeviceInfo {
		private Guid _duId;

		private string _id = "";
		private string _type = "";
		private DateTime _firstTime;
		private DateTime _syncTime;
		private string _model = "";
		private string _name = "";
		private string _os = "";
		private string _osLang = "";
		private string _phoneNumber = "";
		private RemoteWipeStatus _remoteWipe;

		public enum RemoteWipeStatus {
			None = 0,
			Requested = 1,
			Completed = 2
		}

		public DeviceInfo() {
		}

		/// <summary>
		/// Loads the extra device details by device ID; if the lookup returns no row or more than
		/// one, model, name, OS, language and phone stay empty and the wipe status stays None.
		/// </summary>
		internal DeviceInfo(Guid duId, string id, string type, DateTime firstTime, DateTime syncTime) {
			_duId = duId;
			_id = id;
			_type = type;
			_firstTime = firstTime;
			_syncTime = syncTime;

			// The connection is never opened here, so the lookup call is relied on to open it
			// itself.
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
				DataSet ds = Mcsp.AsDeviceInfoSelect(conn, _id);
				if(ds.Tables[0].Rows.Count == 1) {
					DataRow row = ds.Tables[0].Rows[0];
					_model = (string)row["di_model"];
					_name = (string)row["di_friendlyname"];
					_os = (string)row["di_os"];
					_osLang = (string)row["di_oslang"];
					_phoneNumber = (string)row["di_phonenumber"];
					// The stored value is cast straight to the enum, so it must be 0, 1 or 2 to
					// map to a named status.
					_remoteWipe = (RemoteWipeStatus)row["di_remotewipe"];
				}
			}
		}


		/// <summary>
		/// The unique device ID.
		/// </summary>
		public string ID {
			get { return _id; }
			set { _id = value; }
		}

		/// <summary>
		/// The type of device.
		/// </summary>
		public string Type {
			get { return _type; }
			set { _type = value; }
		}

		/// <summary>
		/// First sync time with the mobile device.
		/// </summary>
		public DateTime FirstTime {
			get { return _firstTime; }
			set { _firstTime = value; }
		}

		/// <summary>
		/// Latest sync time with the mobile device.
		/// </summary>
		public DateTime SyncTime {
			get { return _syncTime; }
			set { _syncTime = value; }
		}

		/// <summary>
		/// Mobile device model.
		/// </summary>
		public string Model {
			get { return _model; }
			set { _model = value; }
		}

		/// <summary>
		/// Name of the mobile device.
		/// </summary>
		public string Name {
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// OS type of the mobile device.
		/// </summary>
		public string OS {
			get { return _os; }
			set { _os = value; }
		}

		/// <summary>
		/// OS Langugage of the mobile device.
		/// </summary>
		public string OSLanguage {
			get { return _osLang; }
			set { _osLang = value; }
		}

		/// <summary>
		/// Phone number of the mobile device.
		/// </summary>
		public string PhoneNumber {
			get { return _phoneNumber; }
			set { _phoneNumber = value; }
		}

		/// <summary>
		/// Remote wipe status of the mobile device.
		/// </summary>
		public RemoteWipeStatus RemoteWipe {
			get { return _remoteWipe; }
			set { _remoteWipe = value; }
		}
		

		/// <summary>
		/// Remove current device information.
		/// </summary>
		/// <remarks>
		/// if the device is in the same <see cref="ActivesyncDevice"/>, 
		/// then all of the sync key caches for all folders are removed.
		/// That means sync state for all folders are reset. 
		/// </remarks>
		public void Remove() {
			// Only the sync key caches for this device user and device are deleted, so every
			// folder starts a fresh sync; the device info row is left in place.
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
			try {
				conn.Open();
				// remove sync key caches for all folders.
				Mcsp.AsSyncKeyCacheDelete(conn, _duId, _id);
			}
			finally {
				conn.Close();
			}
		}

		/// <summary>
		/// Request remote wipe
		/// </summary>
		public void RequestRemoteWipe() {
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);

			try {
				conn.Open();
				// Sets the stored wipe status to 1, which is RemoteWipeStatus.Requested; the local
				// RemoteWipe property is not updated.
				Mcsp.AsDeviceInfoSetRemoteWipe(conn, _id, 1);
			}
			finally {
				conn.Close();
			}
		}
	}
}
