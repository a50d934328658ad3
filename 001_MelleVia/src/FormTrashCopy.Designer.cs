using System.Drawing;
using System.Windows.Forms;

namespace MelleVia
{
	partial class FormTrashCopy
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

		#region Windows フォーム デザイナーで生成されたコード

		/// <summary>
		/// デザイナー サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディターで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.labelGuidance = new System.Windows.Forms.Label();
			this.labelPath = new System.Windows.Forms.Label();
			this.labelFile = new System.Windows.Forms.Label();
			this.progressBarCopy = new System.Windows.Forms.ProgressBar();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.labelPathName = new System.Windows.Forms.Label();
			this.labelFileName = new System.Windows.Forms.Label();
			this.tableLayoutPanel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.AutoSize = true;
			this.tableLayoutPanel1.ColumnCount = 2;
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.Controls.Add(this.labelGuidance, 0, 0);
			this.tableLayoutPanel1.Controls.Add(this.labelPath, 0, 1);
			this.tableLayoutPanel1.Controls.Add(this.labelFile, 0, 2);
			this.tableLayoutPanel1.Controls.Add(this.progressBarCopy, 0, 3);
			this.tableLayoutPanel1.Controls.Add(this.buttonCancel, 1, 5);
			this.tableLayoutPanel1.Controls.Add(this.labelPathName, 1, 1);
			this.tableLayoutPanel1.Controls.Add(this.labelFileName, 1, 2);
			this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.Padding = new System.Windows.Forms.Padding(3);
			this.tableLayoutPanel1.RowCount = 6;
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel1.Size = new System.Drawing.Size(1108, 309);
			this.tableLayoutPanel1.TabIndex = 0;
			// 
			// labelGuidance
			// 
			this.labelGuidance.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.labelGuidance.AutoSize = true;
			this.tableLayoutPanel1.SetColumnSpan(this.labelGuidance, 2);
			this.labelGuidance.Font = new System.Drawing.Font("MS UI Gothic", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.labelGuidance.Location = new System.Drawing.Point(11, 11);
			this.labelGuidance.Margin = new System.Windows.Forms.Padding(8);
			this.labelGuidance.Name = "labelGuidance";
			this.labelGuidance.Padding = new System.Windows.Forms.Padding(8);
			this.labelGuidance.Size = new System.Drawing.Size(1086, 44);
			this.labelGuidance.TabIndex = 0;
			this.labelGuidance.Text = "Guidance";
			// 
			// labelPath
			// 
			this.labelPath.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.labelPath.AutoSize = true;
			this.labelPath.Location = new System.Drawing.Point(11, 78);
			this.labelPath.Margin = new System.Windows.Forms.Padding(8);
			this.labelPath.Name = "labelPath";
			this.labelPath.Padding = new System.Windows.Forms.Padding(8);
			this.labelPath.Size = new System.Drawing.Size(64, 40);
			this.labelPath.TabIndex = 1;
			this.labelPath.Text = "パス";
			// 
			// labelFile
			// 
			this.labelFile.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.labelFile.AutoSize = true;
			this.labelFile.Location = new System.Drawing.Point(11, 148);
			this.labelFile.Margin = new System.Windows.Forms.Padding(8);
			this.labelFile.Name = "labelFile";
			this.labelFile.Padding = new System.Windows.Forms.Padding(8);
			this.labelFile.Size = new System.Drawing.Size(93, 40);
			this.labelFile.TabIndex = 2;
			this.labelFile.Text = "ファイル";
			// 
			// progressBarCopy
			// 
			this.tableLayoutPanel1.SetColumnSpan(this.progressBarCopy, 2);
			this.progressBarCopy.Dock = System.Windows.Forms.DockStyle.Fill;
			this.progressBarCopy.Location = new System.Drawing.Point(11, 211);
			this.progressBarCopy.Margin = new System.Windows.Forms.Padding(8);
			this.progressBarCopy.MarqueeAnimationSpeed = 10;
			this.progressBarCopy.MinimumSize = new System.Drawing.Size(0, 32);
			this.progressBarCopy.Name = "progressBarCopy";
			this.progressBarCopy.Size = new System.Drawing.Size(1086, 32);
			this.progressBarCopy.TabIndex = 3;
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.buttonCancel.AutoSize = true;
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(912, 244);
			this.buttonCancel.Margin = new System.Windows.Forms.Padding(8);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(185, 54);
			this.buttonCancel.TabIndex = 4;
			this.buttonCancel.Text = "キャンセル";
			this.buttonCancel.UseVisualStyleBackColor = true;
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// labelPathName
			// 
			this.labelPathName.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelPathName.Location = new System.Drawing.Point(120, 71);
			this.labelPathName.Margin = new System.Windows.Forms.Padding(8);
			this.labelPathName.Name = "labelPathName";
			this.labelPathName.Padding = new System.Windows.Forms.Padding(8);
			this.labelPathName.Size = new System.Drawing.Size(977, 54);
			this.labelPathName.TabIndex = 5;
			this.labelPathName.Text = "Path";
			// 
			// labelFileName
			// 
			this.labelFileName.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelFileName.Location = new System.Drawing.Point(120, 141);
			this.labelFileName.Margin = new System.Windows.Forms.Padding(8);
			this.labelFileName.Name = "labelFileName";
			this.labelFileName.Padding = new System.Windows.Forms.Padding(8);
			this.labelFileName.Size = new System.Drawing.Size(977, 54);
			this.labelFileName.TabIndex = 6;
			this.labelFileName.Text = "File";
			// 
			// FormTrashCopy
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(13F, 24F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(1108, 309);
			this.Controls.Add(this.tableLayoutPanel1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(1121, 341);
			this.Name = "FormTrashCopy";
			this.ShowIcon = false;
			this.Text = "ごみ箱ダウンロードツール";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormTrashCopy_FormClosing);
			this.Load += new System.EventHandler(this.FormTrashCopy_Load);
			this.Shown += new System.EventHandler(this.FormTrashCopy_Shown);
			this.tableLayoutPanel1.ResumeLayout(false);
			this.tableLayoutPanel1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
		private TableLayoutPanel tableLayoutPanel1;
		private Label labelGuidance;
		private Label labelPath;
		private Label labelFile;
		private ProgressBar progressBarCopy;
		private Button buttonCancel;
		private Label labelPathName;
		private Label labelFileName;
	}
}
