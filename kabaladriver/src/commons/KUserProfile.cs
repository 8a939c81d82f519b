/*
 * Builds the per-user and per-account directory paths that data is kept under. Every path starts
 * from a static data home, by default a datas folder beside the executable, then adds the OS user
 * name and, if one was set with SetUserAccount, the account. Most paths pass through
 * KFileTools.parsePath.
 */
using com.zalsalio.kabala.commons;
using System;

namespace commons
{
    public class KUserProfile
    {
        private static string _dataHome = KCommonTools.getExeParentPath() + "/datas/";
        private static string _account = "";
        public static void SetRunDataHome(string datahome)
        {
            // Only this setter creates the directory; the getters below just build path strings.
            _dataHome = datahome;
            if (KFileTools.isDir(_dataHome) == false)
            {
                KFileTools.createDirs(_dataHome);
            }
        }
        public static string GetRunDataHome()
        {
            return _dataHome;
        }

        public static void SetUserAccount(string account)
        {
            _account = account;
        }

        public static string GetUserWorkHome()
        {
            return KFileTools.parsePath(_dataHome + "/" + System.Environment.UserName);
        }

        public static string GetUserWorkSaved()
        {
            return KFileTools.parsePath(GetUserWorkHome() + "/savedir");
        }
        public static string GetUserWorkTemp()
        {
            return KFileTools.parsePath(GetUserWorkHome() + "/tempdir");
        }

        public static string GetAccountWorkHome()
        {
            // With no account set, account paths fall back to the user's folder; e.g. for OS user
            // U and account A, GetAccountSQLiteHome gives <datahome>/U/A/sqlite, and without an
            // account it gives <datahome>/U/sqlite.
            if (_account == null || _account.Length <= 0)
            {
                return GetUserWorkHome();
            }
            return KFileTools.parsePath(GetUserWorkHome() + "/" + _account);
        }
        public static string GetAccountSQLiteHome()
        {
            return KFileTools.parsePath(GetAccountWorkHome() + "/sqlite");
        }
        public static string GetAccountLevelDbHome()
        {
            return KFileTools.parsePath(GetAccountWorkHome() + "/leveldb");
        }
        public static string GetAccountTempWeek()
        {
            return KFileTools.parsePath(GetAccountWorkHome() + "/tmpweek");
        }
        public static string GetAccountTempMonth()
        {
            return KFileTools.parsePath(GetAccountWorkHome() + "/tmpmonth");
        }
        public static string GetDeletedRecycled()
        {
            return GetAccountTempMonth() + "/recycled";
        }

    }
}
