namespace MelleVia
{
partial class FormMain
{
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.labelLoginID = new System.Windows.Forms.Label();
            this.labelCopyPath = new System.Windows.Forms.Label();
            this.labelGuidance = new System.Windows.Forms.Label();
            this.textBoxCopyPath = new System.Windows.Forms.TextBox();
            this.comboBoxLoginID = new System.Windows.Forms.ComboBox();
            this.buttonSelectFolder = new System.Windows.Forms.Button();
            this.buttonClose = new System.Windows.Forms.Button();
            this.buttonCopy = new System.Windows.Forms.Button();
            this.buttonLog = new System.Windows.Forms.Button();
            this.linkLabelHelp = new System.Windows.Forms.LinkLabel();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.AutoSize = true;
            this.tableLayoutPanel1.BackColor = System.Drawing.Color.White;
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.labelLoginID, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.labelCopyPath, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.labelGuidance, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.textBoxCopyPath, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.comboBoxLoginID, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.buttonSelectFolder, 2, 3);
            this.tableLayoutPanel1.Controls.Add(this.buttonClose, 2, 5);
            this.tableLayoutPanel1.Controls.Add(this.buttonCopy, 1, 5);
            this.tableLayoutPanel1.Controls.Add(this.buttonLog, 0, 5);
            this.tableLayoutPanel1.Controls.Add(this.linkLabelHelp, 0, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(5);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.Padding = new System.Windows.Forms.Padding(5);
            this.tableLayoutPanel1.RowCount = 6;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.Size = new System.Drawing.Size(1181, 354);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // labelLoginID
            // 
            this.labelLoginID.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelLoginID.AutoSize = true;
            this.labelLoginID.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.labelLoginID.ForeColor = System.Drawing.Color.Black;
            this.labelLoginID.Location = new System.Drawing.Point(13, 119);
            this.labelLoginID.Margin = new System.Windows.Forms.Padding(8);
            this.labelLoginID.Name = "labelLoginID";
            this.labelLoginID.Padding = new System.Windows.Forms.Padding(8);
            this.labelLoginID.Size = new System.Drawing.Size(118, 40);
            this.labelLoginID.TabIndex = 0;
            this.labelLoginID.Text = "ログインID";
            // 
            // labelCopyPath
            // 
            this.labelCopyPath.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelCopyPath.AutoSize = true;
            this.labelCopyPath.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.labelCopyPath.ForeColor = System.Drawing.Color.Black;
            this.labelCopyPath.Location = new System.Drawing.Point(13, 184);
            this.labelCopyPath.Margin = new System.Windows.Forms.Padding(8);
            this.labelCopyPath.Name = "labelCopyPath";
            this.labelCopyPath.Padding = new System.Windows.Forms.Padding(8);
            this.labelCopyPath.Size = new System.Drawing.Size(222, 40);
            this.labelCopyPath.TabIndex = 0;
            this.labelCopyPath.Text = "ダウンロードフォルダー";
            // 
            // labelGuidance
            // 
            this.labelGuidance.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.labelGuidance.AutoSize = true;
            this.tableLayoutPanel1.SetColumnSpan(this.labelGuidance, 3);
            this.labelGuidance.Font = new System.Drawing.Font("MS UI Gothic", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.labelGuidance.ForeColor = System.Drawing.Color.Black;
            this.labelGuidance.Location = new System.Drawing.Point(13, 13);
            this.labelGuidance.Margin = new System.Windows.Forms.Padding(8);
            this.labelGuidance.Name = "labelGuidance";
            this.labelGuidance.Padding = new System.Windows.Forms.Padding(8);
            this.labelGuidance.Size = new System.Drawing.Size(1100, 44);
            this.labelGuidance.TabIndex = 0;
            this.labelGuidance.Text = "どこでもキャビネットサーバー上のごみ箱にある、すべてのファイルを指定したパスにダウンロードします。";
            // 
            // textBoxCopyPath
            // 
            this.textBoxCopyPath.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxCopyPath.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.textBoxCopyPath.Location = new System.Drawing.Point(250, 188);
            this.textBoxCopyPath.Margin = new System.Windows.Forms.Padding(5);
            this.textBoxCopyPath.Name = "textBoxCopyPath";
            this.textBoxCopyPath.ReadOnly = true;
            this.textBoxCopyPath.Size = new System.Drawing.Size(759, 31);
            this.textBoxCopyPath.TabIndex = 2;
            this.textBoxCopyPath.TabStop = false;
            this.textBoxCopyPath.TextChanged += new System.EventHandler(this.textBoxCopyPath_TextChanged);
            // 
            // comboBoxLoginID
            // 
            this.comboBoxLoginID.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.comboBoxLoginID.DropDownHeight = 400;
            this.comboBoxLoginID.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxLoginID.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.comboBoxLoginID.FormattingEnabled = true;
            this.comboBoxLoginID.IntegralHeight = false;
            this.comboBoxLoginID.ItemHeight = 24;
            this.comboBoxLoginID.Items.AddRange(new object[] {
            "user.one@mail.example",
            "user.two@mail.example"});
            this.comboBoxLoginID.Location = new System.Drawing.Point(250, 123);
            this.comboBoxLoginID.Margin = new System.Windows.Forms.Padding(5);
            this.comboBoxLoginID.Name = "comboBoxLoginID";
            this.comboBoxLoginID.Size = new System.Drawing.Size(759, 32);
            this.comboBoxLoginID.TabIndex = 1;
            this.comboBoxLoginID.SelectedIndexChanged += new System.EventHandler(this.comboBoxLoginID_SelectedIndexChanged);
            // 
            // buttonSelectFolder
            // 
            this.buttonSelectFolder.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.buttonSelectFolder.AutoSize = true;
            this.buttonSelectFolder.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonSelectFolder.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.buttonSelectFolder.ForeColor = System.Drawing.Color.Black;
            this.buttonSelectFolder.Location = new System.Drawing.Point(1022, 175);
            this.buttonSelectFolder.Margin = new System.Windows.Forms.Padding(8);
            this.buttonSelectFolder.Name = "buttonSelectFolder";
            this.buttonSelectFolder.Size = new System.Drawing.Size(146, 58);
            this.buttonSelectFolder.TabIndex = 2;
            this.buttonSelectFolder.Text = "参照...";
            this.buttonSelectFolder.UseVisualStyleBackColor = true;
            this.buttonSelectFolder.Click += new System.EventHandler(this.buttonSelectFolder_Click);
            // 
            // buttonClose
            // 
            this.buttonClose.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.buttonClose.AutoSize = true;
            this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonClose.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.buttonClose.ForeColor = System.Drawing.Color.Black;
            this.buttonClose.Location = new System.Drawing.Point(1022, 283);
            this.buttonClose.Margin = new System.Windows.Forms.Padding(8);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(146, 58);
            this.buttonClose.TabIndex = 5;
            this.buttonClose.Text = "閉じる";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Visible = false;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // buttonCopy
            // 
            this.buttonCopy.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.buttonCopy.AutoSize = true;
            this.buttonCopy.BackColor = System.Drawing.Color.White;
            this.buttonCopy.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonCopy.Font = new System.Drawing.Font("MS UI Gothic", 10.125F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.buttonCopy.ForeColor = System.Drawing.Color.Gray;
            this.buttonCopy.Location = new System.Drawing.Point(415, 280);
            this.buttonCopy.Margin = new System.Windows.Forms.Padding(5);
            this.buttonCopy.MinimumSize = new System.Drawing.Size(358, 64);
            this.buttonCopy.Name = "buttonCopy";
            this.buttonCopy.Size = new System.Drawing.Size(429, 64);
            this.buttonCopy.TabIndex = 3;
            this.buttonCopy.Text = "ダウンロードを開始する";
            this.buttonCopy.UseVisualStyleBackColor = false;
            this.buttonCopy.Click += new System.EventHandler(this.buttonCopy_Click);
            // 
            // buttonLog
            // 
            this.buttonLog.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.buttonLog.AutoSize = true;
            this.buttonLog.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonLog.ForeColor = System.Drawing.Color.Black;
            this.buttonLog.Location = new System.Drawing.Point(13, 283);
            this.buttonLog.Margin = new System.Windows.Forms.Padding(8);
            this.buttonLog.Name = "buttonLog";
            this.buttonLog.Size = new System.Drawing.Size(224, 58);
            this.buttonLog.TabIndex = 4;
            this.buttonLog.Text = "結果の確認";
            this.buttonLog.UseVisualStyleBackColor = true;
            this.buttonLog.Visible = false;
            this.buttonLog.Click += new System.EventHandler(this.buttonLog_Click);
            // 
            // linkLabelHelp
            // 
            this.linkLabelHelp.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.linkLabelHelp.AutoSize = true;
            this.tableLayoutPanel1.SetColumnSpan(this.linkLabelHelp, 3);
            this.linkLabelHelp.ForeColor = System.Drawing.Color.Black;
            this.linkLabelHelp.LinkArea = new System.Windows.Forms.LinkArea(9, 12);
            this.linkLabelHelp.Location = new System.Drawing.Point(13, 65);
            this.linkLabelHelp.Margin = new System.Windows.Forms.Padding(8, 0, 8, 8);
            this.linkLabelHelp.Name = "linkLabelHelp";
            this.linkLabelHelp.Padding = new System.Windows.Forms.Padding(8, 0, 8, 8);
            this.linkLabelHelp.Size = new System.Drawing.Size(280, 38);
            this.linkLabelHelp.TabIndex = 6;
            this.linkLabelHelp.TabStop = true;
            this.linkLabelHelp.Text = "※ご利用の手引きはこちら";
            this.linkLabelHelp.UseCompatibleTextRendering = true;
            this.linkLabelHelp.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelHelp_LinkClicked);
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(13F, 24F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.CancelButton = this.buttonClose;
            this.ClientSize = new System.Drawing.Size(1181, 354);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Margin = new System.Windows.Forms.Padding(5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(1194, 386);
            this.Name = "FormMain";
            this.ShowIcon = false;
            this.Text = "ごみ箱ダウンロードツール";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.Shown += new System.EventHandler(this.FormMain_Shown);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
    private System.Windows.Forms.Label labelLoginID;
    private System.Windows.Forms.Label labelCopyPath;
    private System.Windows.Forms.Button buttonSelectFolder;
    private System.Windows.Forms.Label labelGuidance;
    private System.Windows.Forms.TextBox textBoxCopyPath;
    private System.Windows.Forms.Button buttonCopy;
    private System.Windows.Forms.ComboBox comboBoxLoginID;
    private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
    private System.Windows.Forms.Button buttonClose;
    private System.Windows.Forms.Button buttonLog;
    private System.Windows.Forms.LinkLabel linkLabelHelp;
}
}
