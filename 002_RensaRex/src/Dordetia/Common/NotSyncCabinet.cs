using System.Data.Linq.Mapping;

namespace Dordetia.Common
{
    /// <summary>
    /// 同期除外キャビネット格納クラスです。
    /// </summary>
    [Table(Name = "NOTSYNCCABINET")]
    public class NotSyncCabinet
    {
        /// <summary>
        /// キャビネットパス
        /// </summary>
        [Column(Name = "PATH", IsPrimaryKey = true)]
        public string Path { get; set; }
        /// <summary>
        /// 同期除外フラグ
        /// </summary>
        [Column(Name = "ISNOTSYNC")]
        public int IsNotSync { get; set; }
    }
}
