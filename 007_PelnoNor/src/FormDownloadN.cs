/*
 * Shows a dialog that downloads a list of files one at a time and shows progress for each.
 * Download sends a request through Utils, reads the expected size back through a memory-mapped
 * file, and polls marker files in the temp folder. On load the form gathers the files, registers
 * them in a shared in-progress list and starts a BackgroundWorker. DoWork refreshes the labels on
 * the UI thread and calls Download for each file. The cancel button and Download share an
 * AutoResetEvent so a file's result is not settled while the cancel question is open. When the
 * worker ends, the completed handler reports errors, unregisters the files and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Threading;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace PelnoNor
{
    public partial class FormDownloadN : Form
    {
        private BackgroundWorker worker = new BackgroundWorker();
        /// <summary>
        /// Starts signaled, so Download passes its WaitOne at once unless the cancel handler has
        /// reset it while its question is showing; every waiter or resetter sets it again in a
        /// finally.
        /// </summary>
        AutoResetEvent are = new AutoResetEvent(true);
        /// <summary>
        /// Built in Load and only read afterwards; the same entries are added to and later removed
        /// from Static.Instance.DownloadingFiles.
        /// </summary>
        private List<string> downloadfiles = new List<string>();
        /// <summary>
        /// Set on the UI thread by UpdateLabel for the current file; the cancel handler uses it to
        /// name the cancel marker.
        /// </summary>
        private String downloadingFilePath = string.Empty;
        /// <summary>
        /// Keep the designer texts with their placeholders so each update formats from the
        /// template, not from already-filled text.
        /// </summary>
        private String _originalLabelGuidance;
        private String _originalLabelPath;
        private String _originalLabelFile;
        /// <summary>
        /// Counts files whose Download set Result to true; UpdateLabel subtracts it from the total
        /// to show how many remain.
        /// </summary>
        private int downloadedCount;
        public FormDownloadN()
        {
            InitializeComponent();
        }

        /// <summary>
        /// GUID must parse as a Guid, or Download fails when it builds the request header.
        /// </summary>
        public FormDownloadN(string folderPath, string guid)
        {
            FolderPath = folderPath;
            GUID = guid;
            InitializeComponent();
        }
        /// <summary>
        /// These must be set before the form loads, because Load reads them only once.
        /// </summary>
        public string FolderPath { get; set; }
        public string[] FilePaths { get; set; }
        public string GUID { get; set; }

        private void FormDownloadN_Load(object sender, EventArgs e)
        {
            this._originalLabelGuidance = labelGuidance.Text;
            this._originalLabelPath = labelPath.Text;
            this._originalLabelFile = labelFile.Text;

            Icon = Properties.Resources.RensaRex;
            this.Text = Properties.Resources.AppName;
            if (!string.IsNullOrEmpty(FolderPath))
            {
                // Takes every file under the folder at any depth, except names that
                // Utils.IsTempFileName flags.
                string[] f = System.IO.Directory.GetFiles(FolderPath, "*", System.IO.SearchOption.AllDirectories);
                downloadfiles = f.Where(x => !Utils.IsTempFileName(x)).Select(x => x).ToList();
            }
            // The duplicate check runs only when FilePaths is set, but it also covers the folder
            // files already in the list; the first match closes the form before anything is
            // registered or the worker starts.
            if (FilePaths != null)
            {
                downloadfiles.AddRange(FilePaths.ToList());
                foreach (var item in downloadfiles)
                {
                    if (Static.Instance.DownloadingFiles.Contains(item))
                    {
                        MessageBox.Show(this, Properties.Resources.errMessDownloadDuplicate, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        this.Close();
                        return;
                    }
                }
                // Registered here and removed in worker_RunWorkerComplated, so a second dialog for
                // the same file is refused meanwhile.
                Static.Instance.DownloadingFiles.AddRange(downloadfiles);
            }
            this.worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            this.worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            this.worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerComplated);
            this.worker.WorkerSupportsCancellation = true;
            this.worker.WorkerReportsProgress = true;
            this.worker.RunWorkerAsync();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            try
            {
                // Keeps the form open while the question is shown, since this button is also the
                // form's CancelButton.
                this.DialogResult = DialogResult.None;
                // The worker blocks at its WaitOne after the current file, so it cannot count that
                // file or move on before the user answers; finally sets the event again on every
                // path.
                are.Reset();
                if (MessageBox.Show(this, Properties.Resources.MessDownloadCancel
                    , Properties.Resources.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    this.worker.CancelAsync();
                    // ダウンロードキャンセルファイル生成
                    if (!string.IsNullOrEmpty(downloadingFilePath) && File.Exists(downloadingFilePath))
                    {
                        // Creates an empty ".__cncl__" marker in the temp folder, named after the
                        // current file without its extension, and only if that file path exists.
                        File.Create(Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(downloadingFilePath) + ".__cncl__")).Dispose();
                    }

                    this.DialogResult = DialogResult.Cancel;
                    this.Close();
                }
            }
            catch (Exception)
            {
                MessageBox.Show(this, Properties.Resources.errMessDownloadCancel
                    , Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                are.Set();
            }
        }

        public delegate void UpdateLabelDelegate(string filepath);
        /// <summary>
        /// Runs on the UI thread through Invoke. Example: with 5 files and 2 done, it shows 5 in
        /// all and 3 remaining.
        /// </summary>
        private void UpdateLabel(string filepath)
        {
            this.downloadingFilePath = filepath;
            // {0}個のファイルをダウンロードしています。（残り{1}個）
            this.labelGuidance.Text = string.Format(this._originalLabelGuidance, downloadfiles.Count(), downloadfiles.Count() - this.downloadedCount);
            this.labelPath.Text = string.Format(this._originalLabelPath, Path.GetDirectoryName(filepath));
            this.labelFile.Text = string.Format(this._originalLabelFile, Path.GetFileName(filepath));
        }

        /// <summary>
        /// Files are processed in list order; the loop stops on cancellation or at the first file
        /// whose Result stays false, leaving the rest undone. An exception from Download ends the
        /// worker and reaches the completed handler as e.Error.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            foreach (var file in downloadfiles)
            {
                if (worker.CancellationPending)
                {
                    return;
                }

                // Label更新
                this.Invoke(new UpdateLabelDelegate(this.UpdateLabel), file);
                // Invoke waits for UpdateLabel, so downloadingFilePath already names this file
                // while it downloads.
                Download(file, e);

                if ((bool)e.Result)
                {
                    this.downloadedCount++;
                }
                else
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Result starts false and becomes true only when the file ends with no cancellation and no
        /// error file.
        /// </summary>
        private void Download(string file, DoWorkEventArgs e)
        {
            e.Result = false;

            MemoryMappedFile memory = null;

            // ダウンロード中ファイル名とエラーファイル名
            string dordetiaFile = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(file) + ".__dordetia__");
            string errFile = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(file) + ".__dcerr__");

            try
            {
                // Leftover markers are removed first so a stale error or size does not affect this
                // file; the empty ".__dordetia__" file created next is the one whose length is
                // polled below.
                File.Delete(dordetiaFile);
                File.Delete(errFile);

                // ダウンロード中ファイル作成
                File.Create(dordetiaFile).Dispose();


                // ダウンロードExe起動用情報
                RequestMessageHeader header = new RequestMessageHeader();
                DirectDownloadRequestMessage dd = new DirectDownloadRequestMessage();
                header.Version = 100;
                header.ProcessCode = ProcessCode.DirectDownload;
                header.Guid = new Guid(this.GUID);
                header.DataNum = 1;
                header.DataLength = 1;
                // A fresh Guid names the memory-mapped file, and the same name goes in the header
                // so the reply can be read from this map.
                Guid memoryName = Guid.NewGuid();
                header.MemoryName = memoryName;
                dd.Header = header;
                dd.IsLock = false;
                dd.IsExecute = false;
                dd.DownloadPath = file;

                var newUtils = new Utils();
                string message = string.Empty;

                // The 1000-byte map exists before the message is sent; if it cannot be created the
                // method returns with Result false and the worker stops.
                using (memory = Utils.CreateMemoryFile(memoryName.ToString(), 1000))
                {
                    if (memory == null)
                    {
                        return;
                    }

                    newUtils.SendMessage2Exe(dd.Write());

                    message = Utils.ReadMemoryFile(memory, memoryName.ToString());
                }

                // An empty reply counts as size 0, which makes progress report 100 at once.
                if (message == string.Empty)
                {
                    message = "0";
                }

                long fileSize = long.Parse(message);

                // The loop has no normal exit: it ends on cancellation (Result false, skipping the
                // event wait), on an ApplicationException from the error file, or when
                // FileInfo.Length throws FileNotFoundException because the marker is gone, which
                // is treated as completion.
                do
                {
                    if (worker.CancellationPending)
                    {
                        return;
                    }
                    CheckErrorFile(errFile);

                    FileInfo dordetiaInfo = new FileInfo(dordetiaFile);

                    long dordetiaFileSize = dordetiaInfo.Length;
                    // Clamped so the percentage never passes 100. Example: size 2000 and marker
                    // length 500 give 500*100/2000 = 25.
                    if (dordetiaInfo.Length > fileSize)
                    {
                        dordetiaFileSize = fileSize;
                    }

                    // プログレスバー更新
                    worker.ReportProgress(((fileSize == 0) ? 100 : (int)(dordetiaFileSize * 100 / fileSize)));
                    System.Threading.Thread.Sleep(200);
                }

                while (true);
            }
            catch (FileNotFoundException)
            {
                // exeは起動時に一瞬でダウンロードを完了してしまう場合が稀に存在する。
                // (正常終了して、ループを抜ける確認はしている。)
                //　原因がわからないので、落ちるのを防ぐためとりあえずここでキャッチ(次でチェックしてるし・・・)
            }
            catch (Exception ex)
            {
                throw ex;
            }

            try
            {
                // Checked once more in case the error file was written just before the marker
                // disappeared.
                this.CheckErrorFile(errFile);

                // Blocks while the cancel question is open, so CancellationPending below reflects
                // the user's answer and a cancelled file is not counted.
                this.are.WaitOne();

                if (worker.CancellationPending)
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
            finally
            {
                // WaitOne consumed the signal; setting it again lets the next file pass and the
                // cancel handler reset it.
                this.are.Set();
            }
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.progressBarDownload.Value = e.ProgressPercentage;
        }

        private void worker_RunWorkerComplated(object sender, RunWorkerCompletedEventArgs e)
        {
            // OK is the default; a worker exception turns it into Cancel. ApplicationException
            // text comes from the error file or the resident-error resource and is shown as it is;
            // other errors get a generic message.
            this.DialogResult = DialogResult.OK;
            if (e.Error != null)
            {
                if (e.Error is ApplicationException)
                {
                    MessageBox.Show(this, e.Error.Message, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(this, Properties.Resources.errMessDownload, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                this.DialogResult = DialogResult.Cancel;
            }
            // Unregisters the files whatever the outcome, so they can be downloaded again later.
            foreach (var d in downloadfiles)
            {
                Static.Instance.DownloadingFiles.Remove(d);
            }
            this.Close();
        }
        /// <summary>
        /// Returns normally when the error file is absent; otherwise throws an ApplicationException
        /// carrying the file's text after deleting it. Opening with FileShare.None fails with
        /// IOException while another handle holds the file; each failure waits 500 ms, and after 10
        /// attempts (about 5 s) the method gives up with the resident-error message.
        /// </summary>
        private void CheckErrorFile(string err)
        {
            try
            {
                int retry = 0;
                // retry++ < 10 runs with retry 0 through 9, exactly 10 attempts.
                while (retry++ < 10)
                {
                    try
                    {
                        ApplicationException ae = null;
                        using (var fs = new FileStream(err, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            using (var sr = new StreamReader(fs))
                            {
                                ae = new ApplicationException(sr.ReadToEnd());
                            }
                        }

                        try
                        {
                            // Delete failures are ignored so the message that was read is still
                            // reported.
                            File.Delete(err);
                        }
                        catch (Exception)
                        {
                        }

                        if (ae != null)
                        {
                            throw ae;
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        // FileNotFoundException derives from IOException, so this catch must stay
                        // before the IOException one, or a missing file would be retried instead
                        // of meaning no error.
                        return;
                    }
                    catch (IOException)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                }

                throw new ApplicationException(Properties.Resources.errMessDownloadFromResident);
            }
            catch (ApplicationException aex)
            {
                throw aex;
            }
            catch (FileNotFoundException)
            {
                // エラーファイルなしは、常態なのでそのでは何も実施しない
                //任意のタイミングで即落ちしてエラーファイルを作成しない場合がある？ため
                return;
            }
        }
    }
}
