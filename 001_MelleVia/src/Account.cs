/*
 * Loads the account records that belong to the Windows user running the program. GetAccounts walks
 * the numbered account entries that Config reads from the registry and drops any entry that is
 * empty, belongs to another SID, lacks a GUID or is marked deleted. For each surviving GUID,
 * DataHelper opens that account's own SQLite file and maps its ACCOUNT row onto this class through
 * the LINQ to SQL Table and Column attributes. The loader then fills the unmapped UserAPIUrl from
 * Config, choosing the endpoint by the collaboration flag.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace MelleVia
{
    /// <summary>
    /// ユーザー情報格納用のオブジェクトです。
    /// </summary>
    [Table(Name = "ACCOUNT")]
    public class Account
    {
        /// <summary>
        /// ユーザーIDを取得します。
        /// </summary>
        [Column(Name = "USER_ID", IsPrimaryKey = true)]
        public string ID { get; set; }

        /// <summary>
        /// ユーザーのSIDを取得します。
        /// </summary>
        [Column(Name = "SID")]
        public string SID { get; set; }

        /// <summary>
        /// ユーザーのGUIDを取得します。
        /// </summary>
        [Column(Name = "GUID")]
        public string GUID { get; set; }

        /// <summary>
        /// ユーザー情報を格納するファイルのパスワードを取得します。
        /// </summary>
        [Column(Name = "PASSWORD")]
        public string Password { get; set; }

        /// <summary>
        /// Docabフォルダのパスを取得します。
        /// </summary>
        [Column(Name = "DORDETIA_DIR")]
        public string DordetiaFolder { get; set; }

        /// <summary>
        /// URカードリーダー利用時のバケット名を取得します。
        /// </summary>
        [Column(Name = "BUCKET_NAME")]
        public string BucketName { get; set; }

        /// <summary>
        /// SSOのセッションIDを取得します。
        /// </summary>
        [Column(Name = "SSO_SESSION_ID")]
        public string SSOSessionID { get; set; }

        /// <summary>
        /// 証明書認証シークレットキーを取得します。
        /// </summary>
        [Column(Name = "CERTIFICATION_SECRET_KEY")]
        public string CertificationSecretKey { get; set; }

        /// <summary>
        /// 証明書認証パスワードを取得します。
        /// </summary>
        [Column(Name = "CERTIFICATION_PASSWORD")]
        public string CertificationPassword { get; set; }

        /// <summary>
        /// 証明書認証ファイルを取得します。
        /// </summary>
        [Column(Name = "CERTIFICATION_FILE")]
        public string CertificationFile { get; set; }

        /// <summary>
        /// 他PC利用者かを取得します。
        /// <para>1:他PC利用OK, 0:他PC利用NG</para>
        /// </summary>
        [Column(Name = "IS_SECURE")]
        public int IsSecure { get; set; }

        /// <summary>
        /// アカウント登録日時を取得します。
        /// </summary>
        [Column(Name = "CREATE_DATE")]
        public string CreateDate { get; set; }

        /// <summary>
        /// アカウント変更日時を取得します。
        /// </summary>
        [Column(Name = "MODIFY_DATE")]
        public string ModifyDate { get; set; }

        /// <summary>
        /// ログインセッション開始時のフラグを取得します。
        /// <para>0:未ログイン, 1:ユーザ認証要求中, 2:認証完了, 99:ログイン処理済(起動時に利用)</para>
        /// </summary>
        [Column(Name = "LOGIN_FLG")]
        public int LogInFlg { get; set; }

        /// <summary>
        /// 他拠点データ転送ユーザーかを取得します。
        /// <para>0:否, 1:他拠点データ転送利用ユーザ</para>
        /// </summary>
        [Column(Name = "IS_OTG_COLLABORATE")]
        public int isOtgCollaborate { get; set; }

        /// <summary>
        /// OTG SP EntityIdを取得します。
        /// </summary>
        [Column(Name = "OTG_SP_ENTITY_ID")]
        public string OtgSpEntityId { get; set; }

        /// <summary>
        /// OTG UserIdを取得します。
        /// </summary>
        [Column(Name = "OTG_USER_ID")]
        public string OtgUserId { get; set; }

        /// <summary>
        /// OTG Tokenを取得します。
        /// </summary>
        [Column(Name = "OTG_TOKEN")]
        public string OtgToken { get; set; }

        /// <summary>
        /// ユーザAPI（着ユーザ側API）のURLを取得します。
        /// </summary>
        public string UserAPIUrl { get; set; }

        /// <summary>
        /// 他拠点利用者かを設定または取得します。
        /// </summary>
        public bool IsOtgCollaborate
        {
            get
            {
                // Only a stored value equal to FlgType.ON reads as true; 0, any other number, or a
                // column default all read as false.
                switch (this.isOtgCollaborate)
                {
                    case (int)FlgType.ON:
                        return true;
                    default:
                        return false;
                }
            }
            set
            {
                // The setter always writes one of the two FlgType values back to the mapped int
                // column, so the bool view and the stored column stay in step.
                this.isOtgCollaborate = value == true ? (int)FlgType.ON : (int)FlgType.OFF;
            }
        }

        /// <summary>
        /// 自端末のユーザー情報を返します。
        /// </summary>
        /// <returns>ユーザー情報Dictionary IDは小文字に</returns>
        public static Dictionary<string, Account> GetAccounts()
        {
            // The keys are lower-cased account IDs, so callers must look up with a lower-case ID;
            // an empty result is returned when nothing qualifies.
            Dictionary<string, Account> retAccounts = new Dictionary<string, Account>();
            // The SID of the logged-on user is read once and compared with each entry's SID, which
            // limits the result to the current Windows user.
            string currUserSid = Utils.GetLogonUserSid();

            int users = Config.AccountNumber;
            //ユーザーアカウント取得時間制限
            DateTime startDateTime = DateTime.Now;
            // The whole scan is capped at three minutes; the check runs at the top of each pass,
            // so one slow database read can overrun the cap before the loop stops.
            TimeSpan limitTime = new TimeSpan(0, 3, 0);

            // Account slots are numbered from 1 up to and including AccountNumber; if
            // AccountNumber is 0 because the setting is missing or unreadable, the loop never
            // runs.
            for (int usercount = 1; usercount <= users; usercount++)
            {
                if ((DateTime.Now - startDateTime) > limitTime)
                {
                    break;
                }

                string accountID = Config.GetAccountID(usercount);
                // Config returns an empty string when the slot's key or value is missing, so gaps
                // in the numbering are skipped rather than treated as errors.
                if (string.IsNullOrEmpty(accountID))
                {
                    continue;
                }

                //他ユーザーアカウントの場合
                string userSid = Config.GetSID(usercount);
                // An entry with no SID is skipped as well as one whose SID differs from the
                // current user's.
                if (string.IsNullOrEmpty(userSid) || currUserSid != userSid)
                {
                    continue;
                }

                //GUIDが取れなければ次へ
                string accountGUID = Config.GetAccountGUID(usercount);
                if (string.IsNullOrEmpty(accountGUID))
                {
                    continue;
                }

                //ユーザーがレジストリから削除されていれば次へ
                if (Config.GetAccountDeleted(usercount))
                {
                    continue;
                }

                // Two slots of the current user that carry the same ID abort the whole load with
                // an exception instead of silently keeping one of them.
                if (retAccounts.ContainsKey(accountID))
                {
                    throw new Exception("ID重複");
                }

                Account account = null;
                // A null result means the GUID's database file is absent or its table has no rows;
                // such an entry is left out rather than added as null.
                account = DataHelper.GetAccountByGUID(accountGUID);
                if (account != null)
                {
                    // UserAPIUrl has no Column attribute and so is never loaded from the database;
                    // it is set here from the OTG or the standard registry setting according to
                    // the collaboration flag.
                    account.UserAPIUrl = account.IsOtgCollaborate ? Config.UserApiOtgUrl : Config.UserAPIUrl;
                    retAccounts.Add(accountID.ToLower(), account);
                }
            }

            return retAccounts;
        }
    }
}
