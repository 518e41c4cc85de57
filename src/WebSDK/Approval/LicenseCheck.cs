/*
 * Caches one process-wide license verdict: the first IsValid call computes it under a lock, and
 * later calls return the cached value until Reset clears the checked flag.
 */
namespace TORVINIA.MailCarrier.WebSDK.Approval
{
	using System;

	using TORVINIA.MailCarrier.AuxLib;

	internal class LicenseCheck
	{
		private static bool _valid = false;
		private static bool _checked = false;
		private static object _object = new object();

		public static bool IsValid()
		{
			lock (_object)
			{
				if (_checked)
				{
					return _valid;
				}

				License objLicense = new License(GlobalConfig.ConnString);
				License.LicenseSummary summary = objLicense.GetLicenseSummary();

				// A trial is valid until it expires and a free key is always valid. Any other
				// license needs valid maintenance info whose expiry is later than the local time
				// now.
				if (summary.IsTrial)
				{
					_valid = !(summary.IsTrialExpired);
				}
				else if (summary.IsFreeKey)
				{
					_valid = true;
				}
				else
				{
					License.MaintenanceLicenseInfo objMaintenanceLicenseInfo = objLicense.GetMaintenanceLicenseInfo();

					_valid = objMaintenanceLicenseInfo.Valid && (DateTime.Now < objMaintenanceLicenseInfo.ExpireDate);
				}

				_checked = true;
				return _valid;
			}
		}

		/// <summary>
		/// Clears only the flag, outside the lock; the next IsValid call recomputes the verdict and
		/// overwrites _valid.
		/// </summary>
		public static void Reset()
		{
			_checked = false;
		}
	}
}
