using System;
using System.Windows.Forms;
using Dordetia.Common;

namespace RensaRex.Main
{
    /// <summary>
    /// ファイルを一時ファイルへダウンロードする画面(CdmLink の Download から)
    /// </summary>
    public partial class FormDownload2 : Form
    {
        /// <summary>エラーで終了したか</summary>
        public bool isError;

        /// <summary>エラーメッセージ</summary>
        public string errMsg;

        /// <summary>サーバー上のファイルが変更されていなかったか</summary>
        public bool isNotModified;

        /// <summary>ダウンロードしたオブジェクトの情報</summary>
        public CabGetObjectByKeyResult cabGetObjectByKeyResult;

        /// <summary>API の応答</summary>
        public DordetiaApiResult dordetiaApiResult;

        private Account account;
        private string tempPath;
        private ClntObject clntObject;

        public FormDownload2(Account account, string tempPath, ClntObject clntObject)
        {
            this.account = account;
            this.tempPath = tempPath;
            this.clntObject = clntObject;
        }
    }

    /// <summary>
    /// キーによるオブジェクト取得の結果
    /// </summary>
    public class CabGetObjectByKeyResult
    {
        public ObjectItem objectItem { get; set; }
    }

    /// <summary>
    /// オブジェクトの情報(JSON の項目名のまま)
    /// </summary>
    public class ObjectItem
    {
        public DateTime contentsModifyTime { get; set; }
        public long size { get; set; }
    }

    /// <summary>
    /// API の応答(サーバーの日時)
    /// </summary>
    public class DordetiaApiResult
    {
        public DateTime Date { get; set; }
    }
}
