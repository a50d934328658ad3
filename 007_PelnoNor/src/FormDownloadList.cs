/*
 * Shows a progress dialog while a background worker sends one refresh request per folder path and
 * waits for each to finish. For each folder, the worker shows the path in the label (marshalled to
 * the UI thread), recreates a marker file in the temp folder, and sends the serialized request.
 * The request names a fresh memory-mapped file. The worker then polls until the marker file is
 * gone or cancellation is pending. The cancel button and the worker share an AutoResetEvent: it
 * stays reset while the confirmation box is open, so the worker's final WaitOne cannot decide the
 * result mid-question. The completion handler reports any error and closes the dialog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Windows.Forms;
using System.Threading;

namespace PelnoNor
{
    public class FormDownloadList : Form
    {
        public string[] FolderPaths { get; set; }
        public bool IsFullSync { get; set; }
        string _originalLabelPath;
        public string GUID { get; set; }
        public delegate void UpdateLabelDelegate(string folderPath);

        private IContainer components = null;
        private TableLayoutPanel tableLayoutPanelDownloadList;
        private Label labelGuidance;
        private Label labelPath;
        private Button buttonCancel;

        public FormDownloadList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Single-folder form of the dialog; it always requests a full sync.
        /// </summary>
        public FormDownloadList(string folderPath, string guid)
        {
            FolderPaths = new string[1];
            FolderPaths[0] = folderPath;
            IsFullSync = true;
            GUID = guid;

            InitializeComponent();
        }

        public FormDownloadList(string[] folderPaths, bool isFullSync, string guid)
        {
            FolderPaths = folderPaths;
            IsFullSync = isFullSync;
            GUID = guid;

            InitializeComponent();
        }

        /// <summary>
        /// The worker is wired up and started in FormDownloadList_Load, so work begins only once
        /// the form is loading.
        /// </summary>
        private BackgroundWorker worker = new BackgroundWorker();
        /// <summary>
        /// Created signaled, so the worker's final WaitOne passes at once unless a cancel
        /// confirmation is currently open.
        /// </summary>
        private AutoResetEvent are = new AutoResetEvent(true);

        private void FormDownloadList_Load(object sender, EventArgs e)
        {
            // Keeps the designer text with its {0} placeholder; UpdateLabel always formats from
            // this copy, so each folder replaces the previous path instead of formatting
            // already-substituted text.
            _originalLabelPath = labelPath.Text;
            this.Icon = Properties.Resources.RensaRex;
            this.Text = Properties.Resources.AppName;

            worker.DoWork += worker_DoWork;
            worker.RunWorkerCompleted += worker_RunWorkerComplated;
            worker.WorkerSupportsCancellation = true;
            worker.WorkerReportsProgress = true;
            worker.RunWorkerAsync();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            try
            {
                // DialogResult stays None unless the user confirms, so answering No leaves the
                // dialog open and the worker running.
                this.DialogResult = System.Windows.Forms.DialogResult.None;
                are.Reset();
                if (MessageBox.Show(this, Properties.Resources.MessGetListCancel, Properties.Resources.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    worker.CancelAsync();
                    this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                    this.Close();
                }
            }
            catch (Exception)
            {
                MessageBox.Show(this, Properties.Resources.errMessGetListCancel, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                are.Set();
            }
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            MemoryMappedFile mmf = null;

            // Starts as false so every early return (no memory file, cancellation) reports
            // failure.
            e.Result = false;
            foreach (string folderPath in FolderPaths)
            {
                // Labels may only be touched on the UI thread, so the update is sent there with
                // Invoke.
                this.Invoke(new UpdateLabelDelegate(UpdateLabel), new object[] { folderPath });
                string dummySemaphore = Path.Combine(Path.GetTempPath(), "DordetiaSync.__dordetia__");

                try
                {
                    // The marker is deleted and recreated empty; the wait loop below ends only
                    // when it no longer exists, and this class never deletes it after creating it.
                    File.Delete(dummySemaphore);
                    using (File.Create(dummySemaphore)) { };

                    RequestMessageHeader h = new RequestMessageHeader();
                    RefreshRequestMessage m = new RefreshRequestMessage();
                    h.Version = 100;
                    h.ProcessCode = ProcessCode.Refresh;
                    // A malformed or null GUID string throws here; the general catch rethrows it,
                    // so it arrives as e.Error and shows the generic error message.
                    h.Guid = new Guid(this.GUID);
                    h.DataNum = 1;
                    h.DataLength = 1;
                    Guid memoryName = Guid.NewGuid();
                    h.MemoryName = memoryName;

                    m.IsFullSync = IsFullSync;
                    // The sync-all flag simply mirrors IsFullSync.
                    m.IsSyncAll = IsFullSync;
                    m.PathList.Add(folderPath);
                    m.Header = h;

                    Utils utils = new Utils();
                    mmf = Utils.CreateMemoryFile(memoryName.ToString(), 1000L);
                    // Without the memory file the whole run stops here, skipping any remaining
                    // folders; the finally block still runs.
                    if (mmf == null)
                    {
                        return;
                    }
                    utils.SendMessage2Exe(m.Write());

                    // Polls without sleeping; cancellation returns with Result still false, and
                    // the finally block disposes the memory file first.
                    do
                    {
                        if (worker.CancellationPending == true)
                        {
                            return;
                        }
                    } while (File.Exists(dummySemaphore));
                }
                catch (System.IO.FileNotFoundException)
                {
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (mmf != null)
                    {
                        try
                        {
                            mmf.Dispose();
                        }
                        catch { }
                    }
                }
            }

            try
            {
                // Blocks while the user is answering the cancel question. If they chose Yes,
                // CancelAsync has set CancellationPending and the result is false.
                are.WaitOne();
                if (worker.CancellationPending == true)
                {
                    e.Result = false;
                    return;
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

        /// <summary>
        /// Runs on the UI thread. An ApplicationException shows its own message and any other error
        /// shows a generic one. Every path closes the dialog with OK.
        /// </summary>
        private void worker_RunWorkerComplated(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                if (e.Error is ApplicationException)
                {
                    MessageBox.Show(this, e.Error.Message, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    DialogResult = System.Windows.Forms.DialogResult.OK;
                    this.Close();
                    return;
                }
                else
                {
                    MessageBox.Show(this, Properties.Resources.errMessGetList, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            else
            {
                if ((bool)e.Result == false)
                {

                }
            }
            DialogResult = System.Windows.Forms.DialogResult.OK;
            this.Close();
            return;
        }

        /// <summary>
        /// Example: a template "Path: {0}" and folder C:\data give "Path: C:\data".
        /// </summary>
        private void UpdateLabel(string folderPath)
        {
            this.labelPath.Text = string.Format(_originalLabelPath, folderPath);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Stacks the guidance label, the path label and the cancel button in three rows;
        /// CancelButton makes Esc raise the same click handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanelDownloadList = new TableLayoutPanel();
            this.labelGuidance = new Label();
            this.labelPath = new Label();
            this.buttonCancel = new Button();
            this.tableLayoutPanelDownloadList.SuspendLayout();
            this.SuspendLayout();

            this.tableLayoutPanelDownloadList.ColumnCount = 1;
            this.tableLayoutPanelDownloadList.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelDownloadList.Controls.Add(this.labelGuidance, 0, 0);
            this.tableLayoutPanelDownloadList.Controls.Add(this.labelPath, 0, 1);
            this.tableLayoutPanelDownloadList.Controls.Add(this.buttonCancel, 0, 2);
            this.tableLayoutPanelDownloadList.Dock = DockStyle.Fill;
            this.tableLayoutPanelDownloadList.Location = new Point(3, 3);
            this.tableLayoutPanelDownloadList.Name = "tableLayoutPanelDownloadList";
            this.tableLayoutPanelDownloadList.Padding = new Padding(3);
            this.tableLayoutPanelDownloadList.RowCount = 3;
            this.tableLayoutPanelDownloadList.RowStyles.Add(new RowStyle());
            this.tableLayoutPanelDownloadList.RowStyles.Add(new RowStyle());
            this.tableLayoutPanelDownloadList.RowStyles.Add(new RowStyle());
            this.tableLayoutPanelDownloadList.Size = new Size(599, 103);
            this.tableLayoutPanelDownloadList.TabIndex = 0;

            this.labelGuidance.Anchor = AnchorStyles.Left;
            this.labelGuidance.AutoSize = true;
            this.labelGuidance.Location = new Point(6, 6);
            this.labelGuidance.Margin = new Padding(3);
            this.labelGuidance.Name = "labelGuidance";
            this.labelGuidance.Padding = new Padding(3);
            this.labelGuidance.Size = new Size(213, 18);
            this.labelGuidance.TabIndex = 0;
            this.labelGuidance.Text = "最新の情報をサーバーから取得しています...";

            this.labelPath.Anchor = AnchorStyles.Left;
            this.labelPath.AutoSize = true;
            this.labelPath.Location = new Point(6, 30);
            this.labelPath.Margin = new Padding(3);
            this.labelPath.Name = "labelPath";
            this.labelPath.Padding = new Padding(3);
            this.labelPath.Size = new Size(48, 18);
            this.labelPath.TabIndex = 1;
            this.labelPath.Text = "パス：{0}";

            this.buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonCancel.AutoSize = true;
            this.buttonCancel.Location = new Point(510, 71);
            this.buttonCancel.Margin = new Padding(6);
            this.buttonCancel.MinimumSize = new Size(80, 23);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(80, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "キャンセル";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);

            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(605, 109);
            this.Controls.Add(this.tableLayoutPanelDownloadList);
            this.MaximizeBox = false;
            this.MinimumSize = new Size(600, 132);
            this.Name = "FormDownloadList";
            this.Padding = new Padding(3);
            this.Text = "FormDownloadList";
            this.Load += new EventHandler(this.FormDownloadList_Load);
            this.tableLayoutPanelDownloadList.ResumeLayout(false);
            this.tableLayoutPanelDownloadList.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
