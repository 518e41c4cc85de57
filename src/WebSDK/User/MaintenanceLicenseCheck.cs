/*
 * Caches the maintenance-license verdict in static fields, with the same lock, check-once and
 * Reset pattern as the user license check.
 */
using System;
using TORVINIA.MailCarrier.AuxLib;

namespace TORVINIA.MailCarrier.WebSDK.User
{
    public class MaintenanceLicenseCheck
    {
        static bool _valid = false;
        static bool _checked = false;
        static object _object = new object();

        public static bool IsValid()
        {
            lock (_object)
            {
                if (!_checked)
                {
                    License license = new License(GlobalConfig.ConnString);

                    License.LicenseSummary summary = license.GetLicenseSummary();
                    // A trial is valid while it hasn't expired, and a free key is always valid.
                    // Otherwise the maintenance info must be valid and ExpireDate must be later
                    // than local now: an expiry tomorrow gives true, yesterday false.
                    if (summary.IsTrial)
                    {
                        _valid = !summary.IsTrialExpired;
                    }
                    else if (summary.IsFreeKey)
                    {
                        _valid = true;
                    }
                    else
                    {
                        License.MaintenanceLicenseInfo info = license.GetMaintenanceLicenseInfo();
                        _valid = info.Valid && DateTime.Now < info.ExpireDate;
                    }
                    _checked = true;
                }

                return _valid;
            }
        }

        /// <summary>
        /// Clears the cache so the next IsValid call checks again.
        /// </summary>
        public static void Reset()
        {
            _checked = false;
        }
    }
}
