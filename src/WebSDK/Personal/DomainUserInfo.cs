using System;
using System.Data;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Personal
{
	/// <summary>
	/// A domain user's place in the organization chart.
	/// </summary>
	public class DomainUserInfo
	{
		private string _jobDepartment = "";

		/// <summary>
		/// Loads the user's department: the part of the user's highest-titled chart position, or ""
		/// when the user is not in the chart.
		/// </summary>
		public DomainUserInfo(Guid domainUserId)
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataTable positions = Mcsp.McOrganizationSelectByDuId(conn, domainUserId).Tables[0];
				if (positions.Rows.Count > 0)
					_jobDepartment = (string)positions.Rows[0]["orz_partname"];
			}
		}

		public string JobDepartment
		{
			get { return _jobDepartment; }
		}
	}
}
