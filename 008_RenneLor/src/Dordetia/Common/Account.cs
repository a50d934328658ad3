/*
 * Maps a row of the ACCOUNT table in a per-account SQLite file, and builds the set of registered
 * accounts by walking the numbered registry entries that Config reads, loading each entry's row
 * through DataHelper.GetAccountByGUID. Entries with a blank ID, SID or GUID, or with the deleted
 * flag set, are skipped, and entries whose row can't be loaded are left out of the result.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Windows.Forms;

namespace Dordetia.Common
{
    /// <summary>
    /// アカウント
    /// </summary>
    [Table(Name = "ACCOUNT")]
    public class Account
    {

        #region 列
        /// <summary>
        /// ドキャブID
        /// </summary>
        [Column(Name = "USER_ID", IsPrimaryKey = true)]
        public string ID { get; set; }
        /// <summary>
        /// ユーザーSID
        /// </summary>
        [Column(Name = "SID")]
        public string SID { get; set; }
        /// <summary>
        /// GUID
        /// </summary>
        [Column(Name = "GUID")]
        public string GUID { get; set; }
        /// <summary>
        /// パスワード
        /// </summary>
        [Column(Name = "PASSWORD")]
        public string Password { get; set; }
        /// <summary>
        /// ドキャブフォルダ
        /// </summary>
        [Column(Name = "DORDETIA_DIR")]
        public string DordetiaFolder { get; set; }
        /// <summary>
        /// バケット名
        /// </summary>
        [Column(Name = "BUCKET_NAME")]
        public string BucketName { get; set; }
        /// <summary>
        /// SSOセッションID
        /// </summary>
        [Column(Name = "SSO_SESSION_ID")]
        public string SSOSessionID { get; set; }
        /// <summary>
        /// 電子証明書秘密鍵
        /// </summary>
        [Column(Name = "CERTIFICATION_SECRET_KEY")]
        public string CertificationSecretKey { get; set; }
        /// <summary>
        /// 電子証明書パスワード
        /// </summary>
        [Column(Name = "CERTIFICATION_PASSWORD")]
        public string CertificationPassword { get; set;}
        /// <summary>
        /// 電子証明書ファイル
        /// </summary>
        [Column(Name = "CERTIFICATION_FILE")]
        public string CertificationFile { get; set; }
        /// <summary>
        /// 簡易ログインフラグ
        /// </summary>
        [Column(Name = "IS_SECURE")]
        public int IsSecure { get; set;}
        /// <summary>
        /// 作成日
        /// </summary>
        [Column(Name = "CREATE_DATE")]
        public string CreateDate { get; set; }
        /// <summary>
        /// 更新日
        /// </summary>
        [Column(Name = "MODIFY_DATE")]
        public string ModifyDate { get; set; }
        /// <summary>
        /// ログインフラグ
        /// </summary>
        [Column(Name = "LOGIN_FLG")]
        public int LogInFlg { get; set; }
        #endregion

        #region publicメソッド
        /// <summary>
        /// アカウント情報取得
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, Account> GetAccounts()
        {
            //結果
            Dictionary<string, Account> rlt = new Dictionary<string, Account>();

            // Accounts are numbered from 1 up to this count; a missing settings key reads as 0,
            // which returns an empty dictionary.
            int cnt = Dordetia.Common.Config.AccountNumber;
            for (int i = 1; i <= cnt; i++)
            {
                //アカウントID
                string id = Dordetia.Common.Config.GetAccountID(i);
                // Checks run in order ID, SID, GUID, deleted flag; each reads the registry
                // separately, and the first one that fails moves on to the next counter.
                if (string.IsNullOrEmpty(id)) { continue; }
                string sid = Dordetia.Common.Config.GetSID(i);
                if (string.IsNullOrEmpty(sid)) { continue; }
                // The key joins ID and SID with no separator, so ID "abc" with SID "s-1" gives
                // "abcs-1"; the key is the pair, not the ID alone.
                id += sid;
                //GUID
                string guid = Dordetia.Common.Config.GetAccountGUID(i);
                if (string.IsNullOrEmpty(guid)) { continue; }
                //有効フラグ
                if (Dordetia.Common.Config.GetAccountDeleted(i)) { continue; }

                //エラー
                if (rlt.ContainsKey(id)){throw new Exception("ID重複");}

                Dordetia.Common.Account account = null;
                //アカウント情報取得
                try
                {
                    // Any exception from the database read is swallowed and leaves account null,
                    // so one unreadable file drops that account instead of failing the whole scan.
                    account = Dordetia.DB.DataHelper.GetAccountByGUID(guid);
                }
                catch (Exception) { }
                if(account != null) {
                    // Stored under the lower-cased key, so a lookup has to use the lower-cased
                    // ID+SID to match.
                    rlt.Add(id.ToLower(), account);
                }
            }

            return rlt;
        }
        #endregion
    }
}
