namespace PelnoNor
{
    partial class FormDownloadN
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

        private void InitializeComponent()
        {
            this.tableLayoutPanelDownloadN = new System.Windows.Forms.TableLayoutPanel();
            this.labelGuidance = new System.Windows.Forms.Label();
            this.labelPath = new System.Windows.Forms.Label();
            this.labelFile = new System.Windows.Forms.Label();
            this.progressBarDownload = new System.Windows.Forms.ProgressBar();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.tableLayoutPanelDownloadN.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanelDownloadN
            // 
            this.tableLayoutPanelDownloadN.ColumnCount = 1;
            this.tableLayoutPanelDownloadN.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelDownloadN.Controls.Add(this.labelGuidance, 0, 0);
            this.tableLayoutPanelDownloadN.Controls.Add(this.labelPath, 0, 1);
            this.tableLayoutPanelDownloadN.Controls.Add(this.labelFile, 0, 2);
            this.tableLayoutPanelDownloadN.Controls.Add(this.progressBarDownload, 0, 3);
            this.tableLayoutPanelDownloadN.Controls.Add(this.buttonCancel, 0, 4);
            this.tableLayoutPanelDownloadN.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelDownloadN.Location = new System.Drawing.Point(3, 3);
            this.tableLayoutPanelDownloadN.Name = "tableLayoutPanelDownloadN";
            this.tableLayoutPanelDownloadN.Padding = new System.Windows.Forms.Padding(3);
            this.tableLayoutPanelDownloadN.RowCount = 5;
            this.tableLayoutPanelDownloadN.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelDownloadN.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelDownloadN.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelDownloadN.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelDownloadN.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanelDownloadN.Size = new System.Drawing.Size(589, 159);
            this.tableLayoutPanelDownloadN.TabIndex = 0;
            // 
            // labelGuidance
            // 
            this.labelGuidance.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelGuidance.AutoSize = true;
            this.labelGuidance.Location = new System.Drawing.Point(6, 6);
            this.labelGuidance.Margin = new System.Windows.Forms.Padding(3);
            this.labelGuidance.Name = "labelGuidance";
            this.labelGuidance.Padding = new System.Windows.Forms.Padding(3);
            this.labelGuidance.Size = new System.Drawing.Size(254, 18);
            this.labelGuidance.TabIndex = 0;
            this.labelGuidance.Text = "{0}個のファイルをダウンロードしています。（残り{1}個）";
            // 
            // labelPath
            // 
            this.labelPath.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelPath.AutoSize = true;
            this.labelPath.Location = new System.Drawing.Point(6, 30);
            this.labelPath.Margin = new System.Windows.Forms.Padding(3);
            this.labelPath.Name = "labelPath";
            this.labelPath.Padding = new System.Windows.Forms.Padding(3);
            this.labelPath.Size = new System.Drawing.Size(48, 18);
            this.labelPath.TabIndex = 1;
            this.labelPath.Text = "パス：{0}";
            // 
            // labelFile
            // 
            this.labelFile.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelFile.AutoSize = true;
            this.labelFile.Location = new System.Drawing.Point(6, 54);
            this.labelFile.Margin = new System.Windows.Forms.Padding(3);
            this.labelFile.Name = "labelFile";
            this.labelFile.Padding = new System.Windows.Forms.Padding(3);
            this.labelFile.Size = new System.Drawing.Size(63, 18);
            this.labelFile.TabIndex = 2;
            this.labelFile.Text = "ファイル：{0}";
            // 
            // progressBarDownload
            // 
            this.progressBarDownload.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBarDownload.Location = new System.Drawing.Point(9, 81);
            this.progressBarDownload.Margin = new System.Windows.Forms.Padding(6);
            this.progressBarDownload.Name = "progressBarDownload";
            this.progressBarDownload.Size = new System.Drawing.Size(571, 23);
            this.progressBarDownload.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBarDownload.TabIndex = 3;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.AutoSize = true;
            this.buttonCancel.Location = new System.Drawing.Point(500, 127);
            this.buttonCancel.Margin = new System.Windows.Forms.Padding(6);
            this.buttonCancel.MinimumSize = new System.Drawing.Size(80, 23);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(80, 23);
            this.buttonCancel.TabIndex = 4;
            this.buttonCancel.Text = "キャンセル";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // FormDownloadN
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(595, 165);
            this.Controls.Add(this.tableLayoutPanelDownloadN);
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(600, 190);
            this.Name = "FormDownloadN";
            this.Padding = new System.Windows.Forms.Padding(3);
            this.Text = "FormDownloadN";
            this.Load += new System.EventHandler(this.FormDownloadN_Load);
            this.tableLayoutPanelDownloadN.ResumeLayout(false);
            this.tableLayoutPanelDownloadN.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelDownloadN;
        private System.Windows.Forms.Label labelGuidance;
        private System.Windows.Forms.Label labelPath;
        private System.Windows.Forms.Label labelFile;
        private System.Windows.Forms.ProgressBar progressBarDownload;
        private System.Windows.Forms.Button buttonCancel;
    }
}
