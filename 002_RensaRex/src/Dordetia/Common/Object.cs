/*
 * Record classes mapped with LINQ to SQL attributes for the VW_OBJECT, SVR_OBJECT, CLNT_OBJECT,
 * ACCOUNT and CONTROL_FOLDER tables, with flags held as int columns and date columns held as
 * strings. Account also has static helpers that walk the numbered account entries in Config, from
 * 1 through Config.AccountNumber, and match them against a SID. GetAccounts loads the current
 * logon user's accounts through DataHelper and removes the per-GUID database files of entries
 * marked deleted. isExistAccount tests an ID and SID pair, and Delete removes one account from
 * both DataHelper and Config. The first two helpers stop walking after three minutes and return
 * what they have.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Reflection;
using System.Windows.Forms;
using Dordetia.DB;

namespace Dordetia.Common
{
	/// <summary>
	/// VwObjectテーブルのレコードを表すクラスです。
	/// </summary>
	[Table(Name = "VW_OBJECT")]
	public class VwObject
	{
		/// <summary>
		/// Columns prefixed CLNT_ line up with fields of ClntObject and those prefixed SVR_ with
		/// fields of SvrObject, so one row holds both sets of values for the same object.
		/// </summary>
		[Column(Name = "ID", IsPrimaryKey = true)]
		public int ID { get; set; }
		[Column(Name = "PATH")]
		public string Path { get; set; }
        [Column(Name = "CLNT_PATH_UPPER")]
        public string ClntPathUpper { get; set; }
        [Column(Name = "CLNT_KEY")]
		public string ClntKey { get; set; }
		/// <summary>
		/// DirectoryID is long? here while ClntObject maps DIRECTORY_ID as int?, so copying a value
		/// from this class to that one needs a narrowing cast.
		/// </summary>
		[Column(Name = "DIRECTORY_ID")]
		public long? DirectoryID { get; set; }
		[Column(Name = "NAME")]
		public string Name { get; set; }
		[Column(Name = "FOLDER_FLG")]
		public int FolderFlg { get; set; }
		/// <summary>
		/// Date columns are kept as strings and nothing in these classes parses them, so any
		/// comparison works on the text as stored.
		/// </summary>
		[Column(Name = "OBJECT_CREATE_DATE")]
		public string ObjectCreateDate { get; set; }
		[Column(Name = "CLNT_LAST_MODIFY_DATE")]
		public string ClntLastModifyDate { get; set; }
		[Column(Name = "LAST_ACCESS_DATE")]
		public string LastAccessDate { get; set; }
		[Column(Name = "CLNT_ETAG")]
		public string ClntEtag { get; set; }
		/// <summary>
		/// A null size means the row has no value, which is distinct from a size of zero.
		/// </summary>
		[Column(Name = "CLNT_SIZE")]
		public long? ClntSize { get; set; }
		[Column(Name = "AUTO_FLG")]
		public int AutoFlg { get; set; }
		[Column(Name = "CLNT_LOCK_FLG")]
		public int ClntLockFlg { get; set; }
		[Column(Name = "PROC_FLG")]
		public int ProcFlg { get; set; }
		[Column(Name = "CLNT_DEL_FLG")]
		public int ClntDelFlg { get; set; }
		[Column(Name = "CONFLICT_FLG")]
		public int ConflictFlg { get; set; }
        [Column(Name = "UNMANAGED_FLG")]
        public int UnmanagedFlg { get; set; }
        [Column(Name = "DOWNLOAD_FLG")]
		public int DownloadFlg { get; set; }
		/// <summary>
		/// FS_FILE_ID maps to ulong here but to string in ClntObject, so the same column name has
		/// differently typed values in the two mappings.
		/// </summary>
		[Column(Name = "FS_FILE_ID")]
		public ulong FsFileID { get; set; }
		[Column(Name = "COMM_DATE")]
		public string CommDate { get; set; }
		/// <summary>
		/// CommRet is nullable, so a row with no result reads as null rather than 0.
		/// </summary>
		[Column(Name = "COMM_RET")]
		public int? CommRet { get; set; }
		[Column(Name = "CLNT_CREATE_DATE")]
		public string ClntCreateDate { get; set; }
		[Column(Name = "CLNT_MODIFY_DATE")]
		public string ClntModifyDate { get; set; }
		[Column(Name = "OPEN_FLG")]
		public int OpenFlg { get; set; }
		[Column(Name = "SVR_PATH_UPPER")]
		public string SvrPathUpper { get; set; }
		[Column(Name = "SVR_KEY")]
		public string SvrKey { get; set; }
        [Column(Name = "TYPE")]
        public int Type { get; set; }
        [Column(Name = "SVR_LAST_MODIFY_DATE")]
		public string SvrLastModifyDate { get; set; }
		[Column(Name = "SVR_ETAG")]
		public string SvrEtag { get; set; }
		[Column(Name = "SVR_SIZE")]
		public long? SvrSize { get; set; }
        [Column(Name = "SVR_DEL_FLG")]
		public int SvrDelFlg { get; set; }
        /// <summary>
        /// CanRead and CanWrite are nullable int, so a missing value stays distinct from 0.
        /// </summary>
        [Column(Name = "CAN_READ")]
        public int? CanRead { get; set; }
        [Column(Name = "CAN_WRITE")]
        public int? CanWrite { get; set; }
        [Column(Name = "UPLOAD_FLG")]
        public int UploadFlg { get; set; }
        [Column(Name = "SVR_LOCK_FLG")]
		public int SvrLockFlg { get; set; }
		[Column(Name = "SVR_CREATE_DATE")]
		public string SvrCreateDate { get; set; }
		[Column(Name = "SVR_MODIFY_DATE")]
		public string SvrModifyDate { get; set; }
	}

	/// <summary>
	/// SvrObjectテーブルのレコードを表すクラスです。
	/// </summary>
	[Table(Name = "SVR_OBJECT")]
	public class SvrObject
	{
		/// <summary>
		/// Rows are identified by the integer ID, and PathUpper and Key are ordinary columns that
		/// this mapping does not treat as keys.
		/// </summary>
		[Column(Name = "ID", IsPrimaryKey = true)]
		public int ID { get; set; }
		[Column(Name = "PATH_UPPER")]
		public string PathUpper { get; set; }
		[Column(Name = "KEY")]
		public string Key { get; set; }
		[Column(Name = "TYPE")]
		public int Type { get; set; }
		[Column(Name = "LAST_MODIFY_DATE")]
		public string LastModifyDate { get; set; }
		[Column(Name = "ETAG")]
		public string Etag { get; set; }
		[Column(Name = "SIZE")]
		public long? Size { get; set; }
		[Column(Name = "DEL_FLG")]
		public int DelFlg { get; set; }
		[Column(Name = "CAN_READ")]
		public int? CanRead { get; set; }
        [Column(Name = "CAN_WRITE")]
        public int? CanWrite { get; set; }
        [Column(Name = "UPLOAD_FLG")]
        public int UploadFlg { get; set; }
        [Column(Name = "LOCK_FLG")]
        public int LockFlg { get; set; }
        [Column(Name = "CREATE_DATE")]
		public string CreateDate { get; set; }
		[Column(Name = "MODIFY_DATE")]
		public string ModifyDate { get; set; }
	}

	/// <summary>
	/// ClntObjectテーブルのレコードを表すクラスです。
	/// </summary>
	[Table(Name = "CLNT_OBJECT")]
	public class ClntObject
    {
		[Column(Name = "ID", IsPrimaryKey = true)]
		public int ID { get; set; }
		[Column(Name = "PATH")]
		public string Path { get; set; }
		[Column(Name = "PATH_UPPER")]
		public string PathUpper { get; set; }
		[Column(Name = "KEY")]
		public string Key { get; set; }
		[Column(Name = "DIRECTORY_ID")]
		public int? DirectoryID { get; set; }
		[Column(Name = "NAME")]
		public string Name { get; set; }
		[Column(Name = "FOLDER_FLG")]
		public int FolderFlg { get; set; }
		[Column(Name = "OBJECT_CREATE_DATE")]
		public string ObjectCreateDate { get; set; }
		[Column(Name = "LAST_MODIFY_DATE")]
		public string LastModifyDate { get; set; }
		[Column(Name = "LAST_ACCESS_DATE")]
		public string LastAccessDate { get; set; }
		[Column(Name = "ETAG")]
		public string Etag { get; set; }
		[Column(Name = "OLD_ETAG")]
		public string OldEtag { get; set; }
		[Column(Name = "SIZE")]
		public long? Size { get; set; }
		[Column(Name = "AUTO_FLG")]
		public int AutoFlg { get; set; }
		[Column(Name = "LOCK_FLG")]
		public int LockFlg { get; set; }
		[Column(Name = "PROC_FLG")]
		public int ProcFlg { get; set; }
		[Column(Name = "DEL_FLG")]
		public int DelFlg { get; set; }
		[Column(Name = "CONFLICT_FLG")]
		public int ConflictFlg { get; set; }
        [Column(Name = "UNMANAGED_FLG")]
        public int UnmanagedFlg { get; set; }
        [Column(Name = "DOWNLOAD_FLG")]
		public int DownloadFlg { get; set; }
		/// <summary>
		/// FsFileID is a string in this mapping, while VwObject maps the same column name as ulong.
		/// </summary>
		[Column(Name = "FS_FILE_ID")]
		public string FsFileID { get; set; }
		[Column(Name = "COMM_DATE")]
		public string CommDate { get; set; }
		[Column(Name = "COMM_RET")]
		public int? CommRet { get; set; }
		[Column(Name = "CREATE_DATE")]
		public string CreateDate { get; set; }
		[Column(Name = "MODIFY_DATE")]
		public string ModifyDate { get; set; }
		[Column(Name = "OPEN_FLG")]
		public int OpenFlg { get; set; }
		[Column(Name = "LAST_SYNC_DATE")]
		public string LastSyncDate { get; set; }
		[Column(Name = "LAST_AUTO_SYNC_DATE")]
		public string LastAutoSyncDate { get; set; }
        /// <summary>
        /// GUID and UserID carry no Column attribute, so LINQ to SQL neither reads nor writes them,
        /// and they only hold values assigned in memory.
        /// </summary>
        public string GUID { get; set; }
        public string UserID { get; set; }
    }

	/// <summary>
	/// Accountテーブルのレコードを表すクラスです。
	/// </summary>
	[Table(Name = "ACCOUNT")]
	public class Account
    {
        /// <summary>
        /// USER_ID is the primary key and is exposed as ID, so LINQ to SQL identifies Account rows
        /// by it.
        /// </summary>
        [Column(Name = "USER_ID", IsPrimaryKey = true)]
        public string ID { get; set; }
        [Column(Name = "SID")]
        public string SID { get; set; }
        [Column(Name = "GUID")]
        public string GUID { get; set; }
        [Column(Name = "PASSWORD")]
        public string Password { get; set; }
        [Column(Name = "DORDETIA_DIR")]
        public string DordetiaFolder { get; set; }
        [Column(Name = "BUCKET_NAME")]
        public string BucketName { get; set; }
        [Column(Name = "SSO_SESSION_ID")]
        public string SSOSessionID { get; set; }
        [Column(Name = "CERTIFICATION_SECRET_KEY")]
        public string CertificationSecretKey { get; set; }
        [Column(Name = "CERTIFICATION_PASSWORD")]
        public string CertificationPassword { get; set; }
        [Column(Name = "CERTIFICATION_FILE")]
        public string CertificationFile { get; set; }
        /// <summary>
        /// IsSecure and LogInFlg are plain int flags, and only the OTG flag has a bool wrapper.
        /// </summary>
        [Column(Name = "IS_SECURE")]
        public int IsSecure { get; set; }
        [Column(Name = "CREATE_DATE")]
        public string CreateDate { get; set; }
        [Column(Name = "MODIFY_DATE")]
        public string ModifyDate { get; set; }

        [Column(Name = "LOGIN_FLG")]
        public int LogInFlg { get; set; }
        /// <summary>
        /// isOtgCollaborate is the raw mapped int, and the IsOtgCollaborate property below reads
        /// and writes it as a bool.
        /// </summary>
        [Column(Name = "IS_OTG_COLLABORATE")]
        public int isOtgCollaborate { get; set; }

        [Column(Name = "OTG_SP_ENTITY_ID")]
        public string OtgSpEntityId { get; set; }
        [Column(Name = "OTG_USER_ID")]
        public string OtgUserId { get; set; }
        [Column(Name = "OTG_TOKEN")]
        public string OtgToken { get; set; }

        /// <summary>
        /// オトグ連携設定フラグを返却する。
        /// </summary>
        public bool IsOtgCollaborate
        {
            // Only a stored 1 reads as true, so 0, 2 or any other number reads as false.
            get
            {
                if (this.isOtgCollaborate == 1)
                {
                    return true;
                }
                return false;
            }
            set
            {
                // The setter writes only 1 or 0, so a value set through this property reads back
                // unchanged.
                if (value)
                {
                    this.isOtgCollaborate = 1;
                }
                else
                {
                    this.isOtgCollaborate = 0;
                }
            }
        }

        /// <summary>
        /// ユーザIDとアカウントの辞書を取得します。
        /// </summary>
        public static Dictionary<string, Account> GetAccounts()
        {
            // Keys are the user ID passed through ToLower, so callers must look accounts up with
            // lowercase IDs.
            Dictionary<string, Account> accts = new Dictionary<string, Account>();

            // Only entries whose stored SID equals this logon SID are considered, and all others
            // are skipped.
            string sid = Utils.GetLogonUserSid();

            // Entries are numbered from 1 to AccountNumber inclusive, and with 0 the loop does not
            // run and an empty dictionary is returned.
            int accountCount = Config.AccountNumber;
            Log.Write(MethodBase.GetCurrentMethod(), "GetAccounts accountCount:" + accountCount, null, "");
            // ループの待機用の時間変数を作成
            DateTime dsit = DateTime.Now;
            // The three-minute cap is measured from dsit and checked at the start of each pass, so
            // a single slow pass can run past it.
            TimeSpan ts = new TimeSpan(0, 3, 0);

            for (int i = 1; i <= accountCount; i++)
            {
                Log.Write(MethodBase.GetCurrentMethod(), "GetAccounts counter:" + i, null, "");
                // On timeout the loop stops and the accounts collected so far are returned without
                // an error.
                if (DateTime.Now - dsit > ts)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "ループで3分以上経過異常", null, "");
                    break;
                }
                string userID = Config.GetAccountID(i);
                // An entry that lacks its ID, SID or GUID is skipped without being logged.
                if (string.IsNullOrEmpty(userID)) continue;

                // iniから現在ログオン中ドメインユーザに該当するアカウント
                string accountSid = Config.GetSID(i);
                if (string.IsNullOrEmpty(accountSid)) continue;
                if (sid != accountSid) continue;

                string guid = Config.GetAccountGUID(i);
                if (string.IsNullOrEmpty(guid)) continue;

                // Deleted entries are not returned, and their database files are removed instead.
                if (Config.GetAccountDeleted(i))
                {
                    // The files live under CommonApplicationData in a folder named by
                    // Application.CompanyName and then Application.ProductName.
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.CompanyName, Application.ProductName);
                    // The trailing * in "{guid}_account.db*" matches any name that continues after
                    // ".db", so every file with that prefix is removed too.
                    foreach (string dbpath in Directory.GetFiles(path, $"{guid}{"_account.db*"}"))
                    {
                        // A file that cannot be deleted is left in place, and its error is
                        // swallowed so the loop goes on to the next file and account.
                        if (File.Exists(dbpath))
                        {
                            try
                            {
                                File.Delete(dbpath);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // The same removal is done for the object database files of this GUID.
                    foreach (string dbpath in Directory.GetFiles(path, $"{guid}{"_object.db*"}"))
                    {
                        if (File.Exists(dbpath))
                        {
                            try
                            {
                                File.Delete(dbpath);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                else
                {
                    // A user ID already present as a key throws, which ends the whole call and
                    // discards the accounts gathered so far.
                    if (accts.ContainsKey(userID))
                    {
                        throw new Exception("ID重複");
                    }

                    Account acct = null;
                    // A failing lookup is logged and only that account is left out, so the loop
                    // goes on with the rest.
                    try
                    {
                        acct = DataHelper.GetAccountByGUID(guid);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                    }

                    // A null result, whether returned by the lookup or left after a caught
                    // exception, also leaves the account out.
                    if (acct != null)
                    {
                        accts.Add(userID.ToLower(), acct);
                    }
                }
            }

            return accts;
        }

        /// <summary>
        /// アカウントが存在するか確認します。
        /// </summary>
        public static bool isExistAccount(string sid, string user_id)
        {
            // Returns true at the first entry whose ID and SID both equal the arguments, comparing
            // ordinally and case-sensitively, so "User" and "user" differ; for example, with a
            // match at entry 2 of 3 the loop stops after two passes.
            bool ret = false;

            int accountCount = Config.AccountNumber;

            // ループの待機用の時間変数を作成
            DateTime dsit = DateTime.Now;
            TimeSpan ts = new TimeSpan(0, 3, 0);

            for (int i = 1; i <= accountCount; i++)
            {
                // The same three-minute cap as in GetAccounts applies, and a timeout returns
                // false.
                if (DateTime.Now - dsit > ts)
                {
                    Log.Write(MethodBase.GetCurrentMethod(), "ループで3分以上経過異常", null, "");
                    break;
                }
                string userID = Config.GetAccountID(i);
                if (user_id == userID)
                {
                    string accountSid = Config.GetSID(i);
                    if (sid == accountSid)
                    {
                        ret = true;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// アカウントを削除します。
        /// </summary>
        public static void Delete(string guid)
        {
            // Only the first entry whose GUID matches is removed, no time cap applies, and if no
            // entry matches nothing happens.
            int accountCount = Config.AccountNumber;
            
            for (int i = 1; i <= accountCount; i++)
            {
                if (Config.GetAccountGUID(i) == guid)
                {
                    // Account data is deleted first and the Config key second, so if DeleteAccount
                    // throws, the Config entry stays and the exception leaves the method.
                    DataHelper.DeleteAccount(guid);

                    Config.DeleteAccountKey(i);
                    break;
                }
            }
        }
    }

	/// <summary>
	/// ControlFolderテーブルのレコードを表すクラスです。
	/// </summary>
    [Table(Name = "CONTROL_FOLDER")]
	public class ControlFolder
    {
        /// <summary>
        /// Rows are identified by Guid, so this mapping expects one control folder row per GUID.
        /// </summary>
        [Column(Name = "GUID", IsPrimaryKey = true)]
        public string Guid { get; set; }
        [Column(Name = "PATH")]
        public string Path { get; set; }
        /// <summary>
        /// The column is mapped directly onto the ProcessingAtAppStrat type, so each stored value
        /// must convert to that type when a row is read.
        /// </summary>
        [Column(Name = "PROCESSING_AT_APP_STRAT")]
        public ProcessingAtAppStrat ProcessingAtAppStrat { get; set; }
        /// <summary>
        /// IsDelSkipAtSalvage is an int flag, like the other flag columns in these classes, not a
        /// bool.
        /// </summary>
        [Column(Name = "IS_DEL_SKIP_AT_SALVAGE")]
        public int IsDelSkipAtSalvage { get; set; }
    }
}
