/*
 * Shows a progress dialog for a download that another process carries out, coordinated through
 * files in the temp folder. On load it refuses a path already in the shared DownloadingFiles set.
 * A BackgroundWorker then sends a DirectDownload request, reads the expected total size from a
 * memory file and polls the size of a temp file, and an error file, if one appears, becomes an
 * ApplicationException. Cancelling writes a marker file and signals the worker; the completion
 * handler shows any error, releases the path and closes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PelnoNor
{
    public partial class FormDownload : Form
    {
        /// <summary>
        /// Size passed to Utils.CreateMemoryFile for the reply that holds the total size.
        /// </summary>
        private const int DEFAULT_BUFFER_SIZE = 1000;
        private BackgroundWorker worker = new BackgroundWorker();
        /// <summary>
        /// Starts signalled, so the worker's final WaitOne passes at once unless a cancel is in
        /// progress; btnCancel_Click resets it while it works and sets it again in finally.
        /// </summary>
        private AutoResetEvent are = new AutoResetEvent(true);
        /// <summary>
        /// Set once the cancel path has run, so any later call, such as one from FormClosing while
        /// the worker is still busy, returns at once without a second CancelAsync or marker file.
        /// </summary>
        private bool isCancel = false;
        /// <summary>ダウンロードするファイル</summary>
        public string FilePath { get; set; }

        /// <summary>ロック有り無し</summary>
        public bool IsLock { get; set; }

        /// <summary>アカウントGUID</summary>
        public string GUID { get; set; }

        /// <summary>自動実効的な</summary>
        public bool IsExecute { get; set; }

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FormDownload()
        {
            InitializeComponent();
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="filePath">ダウンロードするファイル</param>
        /// <param name="isLock">ロック有り無し</param>
        /// <param name="guid">アカウントGUID</param>
        public FormDownload(string filePath, bool isLock, string guid)
        {
            this.FilePath = filePath;
            this.IsLock = isLock;
            this.GUID = guid;
            InitializeComponent();
        }
        #endregion


        private void DownloadForm_Load(object sender, EventArgs e)
        {
            this.Icon = Properties.Resources.RensaRex;
            this.Text = Properties.Resources.AppName;

            lbl_Directory.Text += Path.GetDirectoryName(this.FilePath);
            lbl_FileName.Text += Path.GetFileName(this.FilePath);

            // Only one dialog may download a given path at a time; a second dialog for the same
            // path shows an error and closes without adding to the set or starting the worker.
            if (Static.Instance.DownloadingFiles.Contains(this.FilePath))
            {
                MessageBox.Show(this, Properties.Resources.errMessDownloadDuplicate, Properties.Resources.AppName,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Close();
                return;
            }
            Static.Instance.DownloadingFiles.Add(this.FilePath);

            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerComplated);
            worker.WorkerSupportsCancellation = true;
            worker.WorkerReportsProgress = true;
            worker.RunWorkerAsync();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (this.isCancel)
            {
                return;
            }
            try
            {
                // Resetting first makes the worker's final WaitOne block until this handler's
                // finally runs, by which point CancelAsync has set CancellationPending.
                this.are.Reset();
                this.worker.CancelAsync();
                // For FilePath C:\work\report.xlsx this is report.__cncl__ in the temp folder;
                // only the name without its extension is used, so paths that share a base name map
                // to the same marker.
                string cancelFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(this.FilePath) + ".__cncl__");
                using (File.Create(cancelFilePath)) { }
                this.DialogResult = DialogResult.Cancel;
                this.isCancel = true;
                this.Close();
            }
            catch (Exception)
            {
                MessageBox.Show(this, Properties.Resources.errMessDownloadCancel, Properties.Resources.AppName,
                       MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                are.Set();
            }
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = false;
            // Progress is read from the size of report.__dordetia__ and failures from
            // report.__dcerr__, named from the same base name as the marker file.
            string tempFile = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(this.FilePath) + ".__dordetia__");
            string tempFileError = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(this.FilePath) + ".__dcerr__");

            try
            {
                #region リトライが生じた場合残るファイル対策
                try
                {
                    // Deleting leftovers and creating an empty temp file means the first poll
                    // reads length 0 instead of finding no file, which would end polling at once;
                    // an IOException here is ignored.
                    File.Delete(tempFile);
                    File.Delete(tempFileError);
                    using (File.Create(tempFile)) { }
                }
                catch (IOException) { }
                #endregion

                #region Send to Process
                RequestMessageHeader header = new RequestMessageHeader();
                DirectDownloadRequestMessage message = new DirectDownloadRequestMessage();

                header.Version = 100;
                header.ProcessCode = ProcessCode.DirectDownload;
                header.Guid = new Guid(this.GUID);
                header.DataNum = 1;
                header.DataLength = 1;
                Guid guid = Guid.NewGuid();
                header.MemoryName = guid;
                message.Header = header;
                message.IsLock = this.IsLock;
                message.IsExecute = this.IsExecute;
                message.DownloadPath = this.FilePath;

                Utils client = new Utils();
                string memoryValue = string.Empty;
                long totalSize;
                int sleepTime = 200;

                using (var mf = Utils.CreateMemoryFile(guid.ToString(), DEFAULT_BUFFER_SIZE))
                {
                    // A failed allocation ends the work with Result still false and no message.
                    if (mf == null) { return; }
                    client.SendMessage2Exe(message.Write());
                    memoryValue = Utils.ReadMemoryFile(mf, guid.ToString());                    
                }
                #endregion

                // An empty reply counts as size 0, which reports 100% on every poll. A non-numeric
                // reply makes long.Parse throw, which ends in the generic error message.
                if (memoryValue == string.Empty) { memoryValue = "0"; }
                totalSize = long.Parse(memoryValue);

                #region ファイルのダウンロード・進捗度の検査
                // The loop has no normal exit: it ends by cancellation, by an ApplicationException
                // from CheckErrorFile, or by the FileNotFoundException that FileInfo.Length throws
                // once the temp file is missing.
                while (true)
                {
                    if (this.worker.CancellationPending) { return; }

                    // エラーファイルチェック
                    this.CheckErrorFile(tempFileError);

                    // 進捗度チェック
                    var fileInfo = new FileInfo(tempFile);
                    long fileSize = fileInfo.Length;
                    if (fileInfo.Length > totalSize)
                    {
                        fileSize = totalSize;
                    }

                    // Example: a total of 2000 bytes with 500 written gives 500*100/2000 = 25; the
                    // long product keeps large sizes from overflowing before the cast, and the
                    // clamp above keeps the result at 100 or below.
                    worker.ReportProgress((int) (totalSize == 0 ? 100 : fileSize * 100 / totalSize));
                    Thread.Sleep(sleepTime);
                }
                #endregion
            }
            catch (FileNotFoundException) { }
            catch (Exception ex)
            {
                throw ex;
            }

            try
            {
                this.CheckErrorFile(tempFileError);

                // Blocks while btnCancel_Click is between Reset and Set, so a cancel in progress
                // is seen in CancellationPending.
                this.are.WaitOne();
                if (this.worker.CancellationPending)
                {
                    e.Result = false;
                }
                else
                {
                    e.Result = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.progressBarDownload.Value = e.ProgressPercentage;
        }

        private void worker_RunWorkerComplated(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // An ApplicationException carries either the error file's text or the
                // retry-exhaustion message, so it is shown as is; any other error gets the generic
                // message followed by its details.
                if (e.Error is ApplicationException) {
                    MessageBox.Show(this, e.Error.Message, Properties.Resources.AppName,
                       MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else 
                {
                    MessageBox.Show(this, Properties.Resources.errMessDownload, Properties.Resources.AppName,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    String info = e.Error.Message + "\r\n" + e.Error.Source + "\r\n" + e.Error.StackTrace;
                    MessageBox.Show(this, info, Properties.Resources.AppName,
                       MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                bool result = (bool)e.Result;
            }

            // Runs after every worker end, with or without an error, so the path is freed for
            // another download.
            Static.Instance.DownloadingFiles.Remove(this.FilePath);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Throws an ApplicationException carrying the error file's text and deletes the file, or
        /// returns quietly when the file does not exist. The file is opened with FileShare.None, so
        /// while another handle holds it the open fails with IOException and is retried.
        /// </summary>
        private void CheckErrorFile(string err)
        {
            try
            {
                int count = 0;
                // count runs from 0 to 9, which gives ten attempts 500 ms apart, about five
                // seconds, before giving up with the resident-process message.
                while (count++ < 10) // リトライ回数
                {
                    try
                    {
                        ApplicationException appEx = null;
                        using (var readStream = new FileStream(err, FileMode.Open, FileAccess.Read, FileShare.None))
                        using (var readstreamReader = new StreamReader(readStream))
                        {
                            appEx = new ApplicationException(readstreamReader.ReadToEnd());
                        }
                        try
                        {
                            File.Delete(err);
                        }
                        catch (Exception) { } // 削除失敗は無視する

                        // appEx is always set at this point, and the throw leaves the loop because
                        // neither catch below handles ApplicationException.
                        if (appEx != null) { throw appEx; }
                    }
                    catch (FileNotFoundException)
                    {
                        // FileNotFoundException must be caught before IOException, its base class;
                        // otherwise a missing file would be retried instead of meaning that there
                        // is no error.
                        return;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(500);
                    }
                }
                throw new ApplicationException(Properties.Resources.errMessDownloadFromResident);
            }
            catch (ApplicationException aex)
            {
                throw aex;
            }
            catch (FileNotFoundException) { }
        }

        private void FormDownload_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing the form by other means while the worker runs takes the same cancel path.
            if (this.worker.IsBusy) { this.btnCancel_Click(sender, e); }
        }
    }
}
