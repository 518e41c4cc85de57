/*
 * Records each web login session in the database so that a second, recent session for the same
 * address can be detected or ended. Every method returns early when GlobalConfig.SchemaVersion is
 * below 751. All but RemoveGarbageData also do nothing when PreventConcurrentLoginType is 0. A
 * caller checks IsOtherOnline before Login stores the session with browser and client address;
 * UpdateOnlineStatus refreshes the last access time, Logout removes one session and LogoutOther
 * removes every session of an address. Every database call uses a fresh SqlConnection, so no state
 * is kept between calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.User;
using System.Web;

namespace TORVINIA.MailCarrier.AuxLib
{
    public class ConcurrentLogin
    {
        private const int OnlineTimeoutSec = 300; // 5 minutes

        public bool IsOtherOnline(string curSessionID, string loginEmailAddr)
        {
            bool result = false;

            if (GlobalConfig.SchemaVersion < 751)
                return result;

            if (GlobalConfig.PreventConcurrentLoginType == 0)
            {
                return result;
            }

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = Mcsp.McWebLoginUserSelect(conn, loginEmailAddr, GlobalConfig.WebAppName);
                
                // Only an exactly-one-row result is judged; zero or several rows leave the result
                // false.
                if (ds.Tables[0].Rows.Count == 1)
                {
                    // single object
                    DataRow row = ds.Tables[0].Rows[0];
                    string curMySessionID = (string)row["au_sessionid"];
                    DateTime lastTime = (DateTime)row["au_lastaccesstime"];
                    TimeSpan timeElapsed = DateTime.Now - lastTime;
                    // True only for a different session seen recently: last active 4 minutes ago
                    // gives 240 < 300 and true, while 6 minutes ago gives 360 and false.
                    result = (curMySessionID != curSessionID) && (timeElapsed.TotalSeconds < OnlineTimeoutSec);
                }
            }

            return result;
        }

        public void Login(string curSessionID, HttpRequest request, TORVINIA.MailCarrier.WebSDK.User.DomainUser user)
        {
            if (GlobalConfig.SchemaVersion < 751)
                return;

            if (GlobalConfig.PreventConcurrentLoginType == 0)
            {
                return;
            }

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                // The X-Forwarded-For header, when present, is stored in place of the connecting
                // address.
                string userIpAddress = request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                if (userIpAddress == null)
                {
                    userIpAddress = request.UserHostAddress;
                }

                string browserIdentity;
                HttpBrowserCapabilities brws = request.Browser;

                // IndexOf must be above 0, so 'Edg/' at the very start of the user agent does not
                // count; version and platform still come from the browser capabilities.
                if (request.UserAgent != null && request.UserAgent.IndexOf("Edg/") > 0)
                {
                    browserIdentity = string.Format("{0} {1} {2}", "Edge", 
                        brws.Version, brws.Platform);
                }
                else
                {
                    browserIdentity = string.Format("{0} {1} {2}", brws.Browser,
                        brws.Version, brws.Platform);
              
                }

                conn.Open();

                Mcsp.McWebLoginUserInsert(conn, null, user.MailAddress, GlobalConfig.WebAppName, curSessionID,
                    user.Name, browserIdentity, DateTime.Now, userIpAddress);

                conn.Close();
            }
        }

        public void Login(string curSessionID, HttpRequest request, string loginEmailAdd)
        {
            if (GlobalConfig.SchemaVersion < 751)
                return;

            if (GlobalConfig.PreventConcurrentLoginType == 0)
            {
                return;
            }

            // This builds the WebSDK DomainUser from the address, not the AuxLib DomainUser class
            // of the same name.
            TORVINIA.MailCarrier.WebSDK.User.DomainUser user = new TORVINIA.MailCarrier.WebSDK.User.DomainUser(loginEmailAdd);

            Login(curSessionID, request, user);
        }

        public void UpdateOnlineStatus(string curSessionID, out bool forceLogout)
        {
            forceLogout = false;
            if (GlobalConfig.SchemaVersion < 751)
                return;

            if (GlobalConfig.PreventConcurrentLoginType == 0)
            {
                return;
            }

            int rowsAffected = 0;

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                // update last access time. If updated off, remove me from online list (force logout/login)
                conn.Open();
                
                Mcsp.McWebLoginUserUpdate(conn, null, curSessionID, GlobalConfig.WebAppName, 
                    out rowsAffected);

                conn.Close();

                // Zero affected rows means this session's row is gone, for example after
                // LogoutOther deleted the user's rows, so the caller is told to log out.
                forceLogout = (rowsAffected == 0);
            }
        }

        public void Logout(string curSessionID)
        {
            if (GlobalConfig.SchemaVersion < 751)
                return;

            if (GlobalConfig.PreventConcurrentLoginType == 0)
            {
                return;
            }

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                conn.Open();

                Mcsp.McWebLoginUserDeleteBySession(conn, null, curSessionID, 
                    GlobalConfig.WebAppName);

                conn.Close();
            }
        }

        public void LogoutOther(string loginEmailAdd)
        {
            if (GlobalConfig.SchemaVersion < 751)
                return;

            // Unlike the other methods, this one acts only when the login type is 2.
            if (GlobalConfig.PreventConcurrentLoginType != 2)
            {
                return;
            }

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                conn.Open();

                Mcsp.McWebLoginUserDeleteByEmail(conn, null, loginEmailAdd, 
                    GlobalConfig.WebAppName);

                conn.Close();
            }
        }

        /// <summary>
        /// Runs whenever the schema is new enough, regardless of the concurrent-login setting.
        /// </summary>
        public void RemoveGarbageData()
        {
            if (GlobalConfig.SchemaVersion < 751)
                return;

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                conn.Open();

                Mcsp.McWebLoginUserDeleteOld(conn);

                conn.Close();
            }
        }
    }
}
