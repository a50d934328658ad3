/*
 * Implements an overwrite-confirmation dialog that lists conflicting items with check boxes, plus
 * four radio options for choosing which items to overwrite. At load, a mode of 0 selects the copy
 * wording and any other value the move wording; that word is substituted into the "newer only"
 * option. The other label texts are kept as format templates. Three of the radio handlers rewrite
 * the check state of every list item, while the "check" option has no handler and leaves the
 * user's manual checks untouched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PelnoNor
{
    public class FormOverwrite : Form
    {
        /// <summary>
        /// Mode 0 means copy; the parameterless constructor leaves it 0.
        /// </summary>
        int _modeCopyOrMove;
        string _labelCopyOrMove;
        string _originalLabelFromPath;
        string _originalLabelToPath;
        string _originalLabelGuidance;
        string _originalRadioNew;

        private IContainer components = null;
        private TableLayoutPanel tableLayoutPanelOverwrite;
        private Label labelFromPath;
        private Label labelToPath;
        private Label labelGuidance;
        private ListView listViewOverwite;
        private Label labelOperesion;
        private RadioButton radioButtonAll;
        private RadioButton radioButtonNew;
        private RadioButton radioButtonCheck;
        private RadioButton radioButtonNone;
        private FlowLayoutPanel flowLayoutPanel1;
        private Button buttonOK;
        private Button buttonCancel;
        private ColumnHeader columnHeaderName;
        private ColumnHeader columnHeaderToDateTime;
        private ColumnHeader columnHeaderFromDateTime;

        public FormOverwrite()
        {
            InitializeComponent();
        }

        public FormOverwrite(int modeCopyOrMove)
        {
            _modeCopyOrMove = modeCopyOrMove;
            
            InitializeComponent();
        }

        private void FormOverwrite_Load(object sender, EventArgs e)
        {
            _labelCopyOrMove = (_modeCopyOrMove == 0) ? Properties.Resources.labelCopy : Properties.Resources.labelMove;
            _originalLabelFromPath = labelFromPath.Text;
            _originalLabelToPath = labelToPath.Text;
            _originalLabelGuidance = labelGuidance.Text;
            _originalRadioNew = radioButtonNew.Text;

            radioButtonNew.Text = string.Format(_originalRadioNew, _labelCopyOrMove);
            this.Icon = Properties.Resources.RensaRex;
            this.Text = Properties.Resources.AppName;
        }

        /// <summary>
        /// CheckedChanged fires on both the button being cleared and the one being set, so only the
        /// button turning on acts.
        /// </summary>
        private void radioButtonAll_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonAll.Checked == false)
                return;

            for (int i=0; i<listViewOverwite.Items.Count; i++)
            {
                listViewOverwite.Items[i].Checked = true;
            }   
        }

        /// <summary>
        /// Subitem 1 is the destination time column and subitem 2 the source time column, so an
        /// item is checked only when the destination is older than the source. Equal times leave it
        /// unchecked. Text that DateTime.Parse cannot read throws FormatException.
        /// </summary>
        private void radioButtonNew_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonNew.Checked == false)
                return;

            for(int i=0;i<listViewOverwite.Items.Count; i++)
            {
                listViewOverwite.Items[i].Checked = DateTime.Parse(listViewOverwite.Items[i].SubItems[1].Text) < DateTime.Parse(listViewOverwite.Items[i].SubItems[2].Text);
            }
        }

        private void radioButtonNone_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonNone.Checked == false)
                return;

            for (int i = 0; i < listViewOverwite.Items.Count; i++)
            {
                listViewOverwite.Items[i].Checked = false;
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
          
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
        /// radioButtonAll starts checked before its handler is attached, so no check states are
        /// changed during construction. The cancel button carries DialogResult.Cancel, which closes
        /// the modal dialog; OK has no DialogResult of its own.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanelOverwrite = new TableLayoutPanel();
            this.labelFromPath = new Label();
            this.labelToPath = new Label();
            this.labelGuidance = new Label();
            this.listViewOverwite = new ListView();
            this.labelOperesion = new Label();
            this.radioButtonAll = new RadioButton();
            this.radioButtonNew = new RadioButton();
            this.radioButtonCheck = new RadioButton();
            this.radioButtonNone = new RadioButton();
            this.flowLayoutPanel1 = new FlowLayoutPanel();
            this.buttonCancel = new Button();
            this.buttonOK = new Button();
            this.columnHeaderName = new ColumnHeader();
            this.columnHeaderToDateTime = new ColumnHeader();
            this.columnHeaderFromDateTime = new ColumnHeader();
            this.tableLayoutPanelOverwrite.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();

            this.tableLayoutPanelOverwrite.ColumnCount = 1;
            this.tableLayoutPanelOverwrite.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelOverwrite.Controls.Add(this.labelFromPath, 0, 0);
            this.tableLayoutPanelOverwrite.Controls.Add(this.labelToPath, 0, 1);
            this.tableLayoutPanelOverwrite.Controls.Add(this.labelGuidance, 0, 2);
            this.tableLayoutPanelOverwrite.Controls.Add(this.listViewOverwite, 0, 3);
            this.tableLayoutPanelOverwrite.Controls.Add(this.labelOperesion, 0, 4);
            this.tableLayoutPanelOverwrite.Controls.Add(this.radioButtonAll, 0, 5);
            this.tableLayoutPanelOverwrite.Controls.Add(this.radioButtonNew, 0, 6);
            this.tableLayoutPanelOverwrite.Controls.Add(this.radioButtonCheck, 0, 7);
            this.tableLayoutPanelOverwrite.Controls.Add(this.radioButtonNone, 0, 8);
            this.tableLayoutPanelOverwrite.Controls.Add(this.flowLayoutPanel1, 0, 9);
            this.tableLayoutPanelOverwrite.Dock = DockStyle.Fill;
            this.tableLayoutPanelOverwrite.Location = new Point(3, 3);
            this.tableLayoutPanelOverwrite.Name = "tableLayoutPanelOverwrite";
            this.tableLayoutPanelOverwrite.Padding = new Padding(3);
            this.tableLayoutPanelOverwrite.RowCount = 10;
            this.tableLayoutPanelOverwrite.RowStyles.Add(new RowStyle());
            this.tableLayoutPanelOverwrite.RowStyles.Add(new RowStyle());
            this.tableLayoutPanelOverwrite.RowStyles.Add(new RowStyle());
            this.tableLayoutPanelOverwrite.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelOverwrite.RowStyles.Add(new RowStyle());
            this.tableLayoutPanelOverwrite.RowStyles.Add(new RowStyle());
            this.tableLayoutPanelOverwrite.RowStyles.Add(new RowStyle());
            this.tableLayoutPanelOverwrite.RowStyles.Add(new RowStyle());
            this.tableLayoutPanelOverwrite.RowStyles.Add(new RowStyle());
            this.tableLayoutPanelOverwrite.RowStyles.Add(new RowStyle());
            this.tableLayoutPanelOverwrite.Size = new Size(578, 435);
            this.tableLayoutPanelOverwrite.TabIndex = 0;

            this.labelFromPath.Anchor = AnchorStyles.Left;
            this.labelFromPath.AutoSize = true;
            this.labelFromPath.Location = new Point(6, 6);
            this.labelFromPath.Margin = new Padding(3);
            this.labelFromPath.Name = "labelFromPath";
            this.labelFromPath.Padding = new Padding(3);
            this.labelFromPath.Size = new Size(72, 18);
            this.labelFromPath.TabIndex = 0;
            this.labelFromPath.Text = "{0}元パス：{1}";

            this.labelToPath.Anchor = AnchorStyles.Left;
            this.labelToPath.AutoSize = true;
            this.labelToPath.Location = new Point(6, 30);
            this.labelToPath.Margin = new Padding(3);
            this.labelToPath.Name = "labelToPath";
            this.labelToPath.Padding = new Padding(3);
            this.labelToPath.Size = new Size(72, 18);
            this.labelToPath.TabIndex = 1;
            this.labelToPath.Text = "{0}先パス：{1}";

            this.labelGuidance.Anchor = AnchorStyles.Left;
            this.labelGuidance.AutoSize = true;
            this.labelGuidance.Location = new Point(6, 54);
            this.labelGuidance.Margin = new Padding(3);
            this.labelGuidance.Name = "labelGuidance";
            this.labelGuidance.Padding = new Padding(3);
            this.labelGuidance.Size = new Size(264, 18);
            this.labelGuidance.TabIndex = 2;
            this.labelGuidance.Text = "{0}先に{1}個の同名ファイルまたはフォルダーがあります。";

            this.listViewOverwite.CheckBoxes = true;
            this.listViewOverwite.Columns.AddRange(new ColumnHeader[] {
                this.columnHeaderName,
                this.columnHeaderToDateTime,
                this.columnHeaderFromDateTime});
            this.listViewOverwite.Dock = DockStyle.Fill;
            this.listViewOverwite.Location = new Point(9, 81);
            this.listViewOverwite.Margin = new Padding(6);
            this.listViewOverwite.Name = "listViewOverwite";
            this.listViewOverwite.Size = new Size(560, 168);
            this.listViewOverwite.TabIndex = 3;
            this.listViewOverwite.UseCompatibleStateImageBehavior = false;
            this.listViewOverwite.View = View.Details;

            this.labelOperesion.Anchor = AnchorStyles.Left;
            this.labelOperesion.AutoSize = true;
            this.labelOperesion.Location = new Point(6, 258);
            this.labelOperesion.Margin = new Padding(3);
            this.labelOperesion.Name = "labelOperesion";
            this.labelOperesion.Padding = new Padding(3);
            this.labelOperesion.Size = new Size(170, 18);
            this.labelOperesion.TabIndex = 4;
            this.labelOperesion.Text = "実施する処理を選択してください。";

            this.radioButtonAll.Anchor = AnchorStyles.Left;
            this.radioButtonAll.AutoSize = true;
            this.radioButtonAll.Checked = true;
            this.radioButtonAll.Location = new Point(23, 282);
            this.radioButtonAll.Margin = new Padding(20, 3, 3, 3);
            this.radioButtonAll.Name = "radioButtonAll";
            this.radioButtonAll.Padding = new Padding(3);
            this.radioButtonAll.Size = new Size(110, 22);
            this.radioButtonAll.TabIndex = 5;
            this.radioButtonAll.TabStop = true;
            this.radioButtonAll.Text = "すべて上書きする";
            this.radioButtonAll.UseVisualStyleBackColor = true;
            this.radioButtonAll.CheckedChanged += new EventHandler(this.radioButtonAll_CheckedChanged);

            this.radioButtonNew.Anchor = AnchorStyles.Left;
            this.radioButtonNew.AutoSize = true;
            this.radioButtonNew.Location = new Point(23, 310);
            this.radioButtonNew.Margin = new Padding(20, 3, 3, 3);
            this.radioButtonNew.Name = "radioButtonNew";
            this.radioButtonNew.Padding = new Padding(3);
            this.radioButtonNew.Size = new Size(242, 22);
            this.radioButtonNew.TabIndex = 6;
            this.radioButtonNew.Text = "{0}元の更新日時が新しいものだけ上書きする";
            this.radioButtonNew.UseVisualStyleBackColor = true;
            this.radioButtonNew.CheckedChanged += new EventHandler(this.radioButtonNew_CheckedChanged);

            this.radioButtonCheck.Anchor = AnchorStyles.Left;
            this.radioButtonCheck.AutoSize = true;
            this.radioButtonCheck.Location = new Point(23, 338);
            this.radioButtonCheck.Margin = new Padding(20, 3, 3, 3);
            this.radioButtonCheck.Name = "radioButtonCheck";
            this.radioButtonCheck.Padding = new Padding(3);
            this.radioButtonCheck.Size = new Size(168, 22);
            this.radioButtonCheck.TabIndex = 7;
            this.radioButtonCheck.Text = "チェックしたものだけ上書きする";
            this.radioButtonCheck.UseVisualStyleBackColor = true;

            this.radioButtonNone.Anchor = AnchorStyles.Left;
            this.radioButtonNone.AutoSize = true;
            this.radioButtonNone.Location = new Point(23, 366);
            this.radioButtonNone.Margin = new Padding(20, 3, 3, 3);
            this.radioButtonNone.Name = "radioButtonNone";
            this.radioButtonNone.Padding = new Padding(3);
            this.radioButtonNone.Size = new Size(120, 22);
            this.radioButtonNone.TabIndex = 8;
            this.radioButtonNone.Text = "すべて上書きしない";
            this.radioButtonNone.UseVisualStyleBackColor = true;
            this.radioButtonNone.CheckedChanged += new EventHandler(this.radioButtonNone_CheckedChanged);

            this.flowLayoutPanel1.Anchor = AnchorStyles.Right;
            this.flowLayoutPanel1.AutoSize = true;
            this.flowLayoutPanel1.Controls.Add(this.buttonCancel);
            this.flowLayoutPanel1.Controls.Add(this.buttonOK);
            this.flowLayoutPanel1.FlowDirection = FlowDirection.RightToLeft;
            this.flowLayoutPanel1.Location = new Point(394, 394);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Padding = new Padding(3);
            this.flowLayoutPanel1.Size = new Size(178, 35);
            this.flowLayoutPanel1.TabIndex = 9;

            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(89, 6);
            this.buttonCancel.MinimumSize = new Size(80, 23);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(80, 23);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "キャンセル";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);

            this.buttonOK.Location = new Point(3, 6);
            this.buttonOK.MinimumSize = new Size(80, 23);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(80, 23);
            this.buttonOK.TabIndex = 0;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);

            this.columnHeaderName.Text = "ファイル/フォルダー名";
            this.columnHeaderName.Width = 240;
            this.columnHeaderToDateTime.Text = "{0}先更新日時";
            this.columnHeaderToDateTime.Width = 150;
            this.columnHeaderFromDateTime.Text = "{0}元更新日時";
            this.columnHeaderFromDateTime.Width = 150;

            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(584, 441);
            this.Controls.Add(this.tableLayoutPanelOverwrite);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new Size(600, 480);
            this.Name = "FormOverwrite";
            this.Padding = new Padding(3);
            this.ShowInTaskbar = false;
            this.Text = "FormOverwrite";
            this.Load += new EventHandler(this.FormOverwrite_Load);
            this.tableLayoutPanelOverwrite.ResumeLayout(false);
            this.tableLayoutPanelOverwrite.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
