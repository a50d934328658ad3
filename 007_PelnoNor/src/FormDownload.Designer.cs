namespace PelnoNor
{
    partial class FormDownload
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.progressBarDownload = new System.Windows.Forms.ProgressBar();
            this.lbl_title = new System.Windows.Forms.Label();
            this.lbl_Directory = new System.Windows.Forms.Label();
            this.lbl_FileName = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.AutoSize = true;
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.progressBarDownload, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.lbl_title, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.lbl_Directory, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.lbl_FileName, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.btnCancel, 0, 4);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(3, 3);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.Padding = new System.Windows.Forms.Padding(3);
            this.tableLayoutPanel1.RowCount = 5;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.Size = new System.Drawing.Size(578, 146);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // progressBarDownload
            // 
            this.progressBarDownload.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBarDownload.Location = new System.Drawing.Point(9, 81);
            this.progressBarDownload.Margin = new System.Windows.Forms.Padding(6);
            this.progressBarDownload.Name = "progressBarDownload";
            this.progressBarDownload.Size = new System.Drawing.Size(560, 24);
            this.progressBarDownload.TabIndex = 1;
            // 
            // lbl_title
            // 
            this.lbl_title.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbl_title.AutoSize = true;
            this.lbl_title.Location = new System.Drawing.Point(6, 6);
            this.lbl_title.Margin = new System.Windows.Forms.Padding(3);
            this.lbl_title.Name = "lbl_title";
            this.lbl_title.Padding = new System.Windows.Forms.Padding(3);
            this.lbl_title.Size = new System.Drawing.Size(156, 18);
            this.lbl_title.TabIndex = 2;
            this.lbl_title.Text = "ファイルをダウンロードしています";
            this.lbl_title.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbl_Directory
            // 
            this.lbl_Directory.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbl_Directory.AutoSize = true;
            this.lbl_Directory.Location = new System.Drawing.Point(6, 30);
            this.lbl_Directory.Margin = new System.Windows.Forms.Padding(3);
            this.lbl_Directory.Name = "lbl_Directory";
            this.lbl_Directory.Padding = new System.Windows.Forms.Padding(3);
            this.lbl_Directory.Size = new System.Drawing.Size(36, 18);
            this.lbl_Directory.TabIndex = 3;
            this.lbl_Directory.Text = "パス：";
            this.lbl_Directory.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lbl_FileName
            // 
            this.lbl_FileName.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbl_FileName.AutoSize = true;
            this.lbl_FileName.Location = new System.Drawing.Point(6, 54);
            this.lbl_FileName.Margin = new System.Windows.Forms.Padding(3);
            this.lbl_FileName.Name = "lbl_FileName";
            this.lbl_FileName.Padding = new System.Windows.Forms.Padding(3);
            this.lbl_FileName.Size = new System.Drawing.Size(51, 18);
            this.lbl_FileName.TabIndex = 4;
            this.lbl_FileName.Text = "ファイル：";
            this.lbl_FileName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.AutoSize = true;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(489, 117);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(6);
            this.btnCancel.MinimumSize = new System.Drawing.Size(80, 23);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(80, 23);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "キャンセル";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // FormDownload
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(584, 152);
            this.Controls.Add(this.tableLayoutPanel1);
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(600, 190);
            this.Name = "FormDownload";
            this.Padding = new System.Windows.Forms.Padding(3);
            this.Text = "FormDownload";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormDownload_FormClosing);
            this.Load += new System.EventHandler(this.DownloadForm_Load);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.ProgressBar progressBarDownload;
        private System.Windows.Forms.Label lbl_title;
        private System.Windows.Forms.Label lbl_Directory;
        private System.Windows.Forms.Label lbl_FileName;
    }
}
