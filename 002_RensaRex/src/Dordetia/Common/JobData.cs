using System;
using System.Data.Linq.Mapping;

namespace Dordetia.Common
{
    /// <summary>
    /// 待ち受けタスク管理情報を格納するクラスです。
    /// </summary>
    [Table(Name = "JOBDATA")]
    public class JobData
    {
        /// <summary>
        /// The properties map to JOBDATA columns through LINQ to SQL attributes; renaming a column
        /// name breaks the mapping.
        /// </summary>
        [Column(Name = "ID", IsPrimaryKey = true)]
        public int ID { get; set; }
        /// <summary>
        /// オブジェクトID
        /// </summary>
        [Column(Name = "OBJECT_ID")]
        public int ObjectID { get; set; }
        /// <summary>
        /// イベント種別
        /// </summary>
        [Column(Name = "TYPE")]
        public int Type { get; set; }
        /// <summary>
        /// オブジェクト名
        /// </summary>
        [Column(Name = "PATH")]
        public string Path { get; set; }
        /// <summary>
        /// Keyフィールド
        /// </summary>
        [Column(Name = "KEY")]
        public string Key { get; set; }
        /// <summary>
        /// 任意データ用フィールド
        /// </summary>
        [Column(Name = "OPTIONAL_DATA")]
        public string OptionalData { get; set; }
        /// <summary>
        /// 同期方向（PUSH / PULL）
        /// </summary>
        [Column(Name = "DIRECTION")]
        public int Direction { get; set; }
        /// <summary>
        /// ステータス
        /// </summary>
        [Column(Name = "STATUS")]
        public int Status { get; set; }
        /// <summary>
        /// 優先度
        /// </summary>
        [Column(Name = "PRIORITY")]
        public int Priority { get; set; }
        /// <summary>
        /// タスク登録日時
        /// </summary>
        [Column(Name = "CREATE_DATE")]
        public string CreateDate { get; set; }
        /// <summary>
        /// ジョブ種別
        /// </summary>
        [Column(Name = "JOB_TYPE")]
        public int JobType { get; set; }
    }
}
