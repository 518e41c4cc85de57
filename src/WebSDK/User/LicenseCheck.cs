/*
 * Works out once per process whether the user license is valid and caches the result in static
 * fields. The first IsValid call reads the license summary inside a lock, and later calls return
 * the cached answer until Reset clears the checked flag.
 */
using TORVINIA.MailCarrier.AuxLib;

namespace TORVINIA.MailCarrier.WebSDK.User
{
    public class LicenseCheck
    {
        static bool _valid = false;
        /// <summary>
        /// Only ever set to true, and Reset leaves it unchanged.
        /// </summary>
        static bool _isLease = false;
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

                    // A trial is valid until it expires, and Express is never valid. Any other
                    // license runs the full user-license check and counts as a lease when it isn't
                    // permanent.
                    if (summary.IsTrial)
                    {
                        if (summary.IsTrialExpired)
                            _valid = false;     // IsTrialExpired
                        else
                            _valid = true;      // IsTrial
                    }
                    else if (summary.IsExpress)
                    {
                        _valid = false;
                    }
                    else
                    {
                        _valid = license.IsValidUserLicense();

                        if (summary.IsPermanent == false)
                            _isLease = true;
                    }

                    _checked = true;
                }

                return _valid;
            }
        }

        /// <summary>
        /// Reads without the lock and without running the check, so it returns false until IsValid
        /// has run against a non-permanent license.
        /// </summary>
        public static bool IsLease()
        {
            return _isLease;
        }

        /// <summary>
        /// Makes the next IsValid call read the license again.
        /// </summary>
        public static void Reset()
        {
            _checked = false;
        }
    }
}
