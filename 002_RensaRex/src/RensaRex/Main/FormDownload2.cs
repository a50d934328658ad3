using System;
using System.ComponentModel;
using System.IO;
using System.Net;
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

        /// <summary>取消ボタンが押されたか</summary>
        private bool isCancel;

        public FormDownload2(Account account, string tempPath, ClntObject clntObject)
        {
            this.account = account;
            this.tempPath = tempPath;
            this.clntObject = clntObject;
            InitializeComponent();
            this.Text = Properties.Resources.OperationTypeDownload + "-" + Properties.Resources.AppName;
            this.labelFileName.Text = Path.GetFileName(clntObject.Path);
        }

        private void FormDownload2_Load(object sender, EventArgs e)
        {
            this.backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// 取消ボタン: 取消ファイル(.__cncl__)を置いて書き込みを止めます。
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.isCancel = true;
            this.buttonCancel.Enabled = false;
            using (File.Create(Path.ChangeExtension(this.tempPath, ".__cncl__"))) { }
        }

        /// <summary>
        /// オブジェクトを一時ファイルへダウンロードします(GetObject)。中身のあるファイルは変更がなければ取り直しません。
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var req = new GetObjectRequest(this.account.IsOtgCollaborate, this.account.BucketName, this.clntObject.Key, this.account.GUID);
            if (this.clntObject.DownloadFlg == 1 && File.Exists(this.clntObject.Path) && new FileInfo(this.clntObject.Path).Length > 0)
            {
                req.IfNoneMatch = "\"" + this.clntObject.Etag + "\"";
            }
            req.OnExecuteAsync().Wait();
            if (req.ExceptionConnected != null)
            {
                var res304 = (req.ExceptionConnected as WebException)?.Response as HttpWebResponse;
                if (res304 != null && res304.StatusCode == HttpStatusCode.NotModified)
                {
                    this.isNotModified = true;
                    return;
                }
                this.isError = true;
                this.errMsg = Utils.GetMessageFromWebException(req.ExceptionConnected);
                return;
            }
            var res = (GetObjectResponse)req.GetResponse();
            try
            {
                long size = Utils.CreateDummyFile(res, this.tempPath, FileMode.Create);
                if (size == -1)
                {
                    return;
                }
                // 本文のサイズとハッシュが応答と一致しなければ失敗
                if (size != res.ContentLength || Utils.CreateEtag(Utils.CreateFileHash(this.tempPath)) != res.ETag.Replace("\"", ""))
                {
                    this.isError = true;
                    this.errMsg = Properties.Resources.errMessFileDownloadFail;
                    return;
                }
                this.cabGetObjectByKeyResult = new CabGetObjectByKeyResult { objectItem = new ObjectItem { contentsModifyTime = res.XDordetiaContentLastModified, size = res.ContentLength } };
                this.dordetiaApiResult = new DordetiaApiResult { Date = res.Date };
            }
            finally
            {
                res.Close();
            }
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), e.Error);
                this.isError = true;
                this.errMsg = Properties.Resources.errMessFileDownloadFail;
            }
            if (this.isCancel)
            {
                Utils.SafeDeleteFile(Path.ChangeExtension(this.tempPath, ".__cncl__"));
                Utils.SafeDeleteFile(this.tempPath);
                this.DialogResult = DialogResult.Cancel;
            }
            else
            {
                this.DialogResult = this.isError ? DialogResult.Abort : DialogResult.OK;
            }
            this.Close();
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
