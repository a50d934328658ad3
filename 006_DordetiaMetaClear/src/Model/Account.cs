using System;
using System.Data.Linq.Mapping;

namespace DordetiaMetaClear.Model
{
    /// <summary>
    /// LINQ to SQL mapping for the ACCOUNT table of the per-account database. GetAccountByGUID
    /// reads only USER_ID, GUID and DORDETIA_DIR, but every mapped column name must exist in the
    /// table.
    /// </summary>
    [Table(Name = "ACCOUNT")]
    public class Account
    {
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
        /// IS_SECURE and LOGIN_FLG map to non-nullable int, so a NULL in either fails when the row
        /// is read.
        /// </summary>
        [Column(Name = "IS_SECURE")]
        public int IsSecure { get; set; }
        [Column(Name = "CREATE_DATE")]
        public String CreateDate { get; set; }
        [Column(Name = "MODIFY_DATE")]
        public String ModifyDate { get; set; }
        [Column(Name = "LOGIN_FLG")]
        public int LogInFlg { get; set; }
    }
}
