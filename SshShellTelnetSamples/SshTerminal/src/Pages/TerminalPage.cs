/*
 * Settings page that moves terminal options between its own controls and one static terminal
 * control, in either direction. UpdateData(true) loads the control's values into the page and
 * marks the page as loaded. UpdateData(false) writes the page's values back, but only after such a
 * load. Reset fills the page with fixed defaults and does not touch the terminal control. The
 * constructor fills the encoding combo from a name array, wrapping each name in an
 * EncodingListItem that supplies the displayed text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using ComponentPro.Net;
using ComponentPro.Net.Terminal;

namespace SshShellTelnetSamples.Pages
{
    /// <summary>
    /// Settings page that copies terminal options between its controls and the shared terminal
    /// control in both directions.
    /// </summary>
    internal class TerminalPage : BasePage
    {
        /// <summary>
        /// Shared by every page instance and must be assigned before UpdateData runs.
        /// </summary>
        internal static SshTerminalControl _ctrl;

        /// <summary>
        /// Becomes true only through UpdateData(true). Until then, UpdateData(false) writes
        /// nothing, so a page whose controls were never loaded cannot overwrite the control's
        /// settings.
        /// </summary>
        private bool _dataInit;
        /// <summary>
        /// Order matters: the encoding combo is filled from this array, and a combo index is used
        /// directly as an index into it.
        /// </summary>
        private readonly string[] _encodingNames = { "iso-8859-1", "iso-8859-2", "iso-8859-4", "iso-8859-5",
                      "iso-8859-7", "iso-8859-9", "iso-8859-13", "iso-8859-15", "windows-1250", "windows-1251", 
                      "windows-1252", "windows-1253", "windows-1254", "windows-1255", "windows-1256", "windows-1257",
                       "windows-1258", "IBM437", "UTF-8" };

        public TerminalPage()
        {
            // Must run before the loop below, because cbxEncoding is created here.
            InitializeComponent();

            // Items are added in array order, so combo index i always refers to _encodingNames[i].
            for (int i = 0; i < _encodingNames.Length; i++)
            {
                var encName = _encodingNames[i];
                var item = new EncodingListItem(encName);
                cbxEncoding.Items.Add(item);
            }
            
        }

        /// <summary>
        /// The flag picks the direction. False copies the page into _ctrl, and true copies _ctrl
        /// into the page.
        /// </summary>
        public override void UpdateData(bool updateUi)
        {
            if (!updateUi)
            {
                // move data from UI to member variables
                if (_dataInit)
                {
                    _ctrl.TerminalName = txtTerminalName.Text;
                    // Each combo's item order must match the numeric values of its enum, because
                    // the index is cast straight to the enum.
                    _ctrl.NewLineType = (TerminalNewLineType) cbxNewLineType.SelectedIndex;
                    _ctrl.CursorKeys = (TerminalCursorKeys) cbxCursorKey.SelectedIndex;
                    _ctrl.KeysMode = (TerminalKeysMode) cbxKeyMode.SelectedIndex;
                    _ctrl.HomeAndEndKeys = (TerminalHomeAndEndKeys) cbxHomeEndKeys.SelectedIndex;
                    _ctrl.BackspaceKey = (TerminalBackspaceKey) cbxBackspaceKey.SelectedIndex;
                    // A fresh Encoding is built from the name at the selected index rather than
                    // taken from the combo item. For example, index 18 gives "UTF-8".
                    _ctrl.Encoding = Encoding.GetEncoding(_encodingNames[cbxEncoding.SelectedIndex]);
                    _ctrl.LocalEcho = chkLocalEcho.Checked;
                    _ctrl.AutoWrap = chkAutoWrap.Checked;

                    // set timeout
                    int timeoutSec;
                    // The settings above are already applied. An invalid timeout returns early and
                    // leaves only Timeout unchanged.
                    try
                    {
                        timeoutSec = Int32.Parse(txtTimeout.Text);
                    }
                    catch (System.Exception ex)
                    {
                        Util.ShowError(ex, "Invalid Timeout");
                        return;
                    }
                    // Int32.Parse accepts "0" or "-5" within the three-character limit, so values
                    // below 1 are rejected here. Timeout then keeps its old value.
                    if (timeoutSec < 1)
                    {
                        MessageBox.Show("Invalid timeout, it must be greater than or equal to 1", "Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return;
                    }
                    // The box shows seconds and the control takes milliseconds. For example, 30
                    // becomes 30000. Typed input is at most 3 digits, so 999 gives 999000 with no
                    // overflow.
                    _ctrl.Timeout = timeoutSec*1000;
                }
            }
            else
            {
                // Set before the controls are filled, so every later UpdateData(false) call writes
                // back.
                _dataInit = true;
                // move data from member variables to UI
                txtTerminalName.Text = _ctrl.TerminalName;
                cbxNewLineType.SelectedIndex = (int) _ctrl.NewLineType;
                cbxCursorKey.SelectedIndex = (int) _ctrl.CursorKeys;
                cbxKeyMode.SelectedIndex = (int) _ctrl.KeysMode;
                cbxHomeEndKeys.SelectedIndex = (int) _ctrl.HomeAndEndKeys;
                cbxBackspaceKey.SelectedIndex = (int) _ctrl.BackspaceKey;
                // The loop does not stop at a match. The names are distinct, so at most one entry
                // is selected.
                for (int i = 0; i < _encodingNames.Length; i++)
                {
                    string encodingName = _encodingNames[i];
                    // Case is ignored when matching against WebName. If no entry matches, the
                    // combo keeps its previous selection.
                    if (string.Equals(encodingName, _ctrl.Encoding.WebName, StringComparison.OrdinalIgnoreCase))
                    {
                        cbxEncoding.SelectedIndex = i;
                    }
                }
                chkLocalEcho.Checked = _ctrl.LocalEcho;
                chkAutoWrap.Checked = _ctrl.AutoWrap;
                // Integer division drops partial seconds: 1500 ms shows as "1".
                txtTimeout.Text = (_ctrl.Timeout / 1000).ToString();
            }
        }

        /// <summary>
        /// Only the page's controls change. _ctrl sees these values only after a later
        /// UpdateData(false). By the designer's item lists, the indices select
        /// "&lt;CR&gt;&lt;LF&gt;", "Application", "Vt400", "Standard", the Control + H backspace
        /// and iso-8859-1.
        /// </summary>
        public override void Reset()
        {
            txtTimeout.Text = "30";
            txtTerminalName.Text = "tterm";
            cbxNewLineType.SelectedIndex = 1;
            cbxCursorKey.SelectedIndex = 1;
            cbxKeyMode.SelectedIndex = 4;
            cbxHomeEndKeys.SelectedIndex = 0;
            cbxBackspaceKey.SelectedIndex = 0;
            cbxEncoding.SelectedIndex = 0;
            chkAutoWrap.Checked = true;
            chkLocalEcho.Checked = false;
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The components container is released only on an explicit dispose. The base class is
            // disposed in both cases.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label3 = new System.Windows.Forms.Label();
            this.lblTimeout = new System.Windows.Forms.Label();
            this.txtTimeout = new System.Windows.Forms.TextBox();
            this.chkLocalEcho = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.cbxEncoding = new System.Windows.Forms.ComboBox();
            this.cbxHomeEndKeys = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.cbxKeyMode = new System.Windows.Forms.ComboBox();
            this.lblKeyMode = new System.Windows.Forms.Label();
            this.cbxBackspaceKey = new System.Windows.Forms.ComboBox();
            this.lblBackspace = new System.Windows.Forms.Label();
            this.cbxCursorKey = new System.Windows.Forms.ComboBox();
            this.lblCursorKey = new System.Windows.Forms.Label();
            this.cbxNewLineType = new System.Windows.Forms.ComboBox();
            this.lblNewLineType = new System.Windows.Forms.Label();
            this.txtTerminalName = new System.Windows.Forms.TextBox();
            this.lblTerminalName = new System.Windows.Forms.Label();
            this.chkAutoWrap = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // label3
            // 
            this.label3.BackColor = System.Drawing.SystemColors.Control;
            this.label3.Cursor = System.Windows.Forms.Cursors.Default;
            this.label3.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label3.Location = new System.Drawing.Point(181, 245);
            this.label3.Name = "label3";
            this.label3.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.label3.Size = new System.Drawing.Size(10, 14);
            this.label3.TabIndex = 101;
            this.label3.Text = "s";
            // 
            // lblTimeout
            // 
            this.lblTimeout.BackColor = System.Drawing.SystemColors.Control;
            this.lblTimeout.Cursor = System.Windows.Forms.Cursors.Default;
            this.lblTimeout.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTimeout.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblTimeout.Location = new System.Drawing.Point(14, 245);
            this.lblTimeout.Name = "lblTimeout";
            this.lblTimeout.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblTimeout.Size = new System.Drawing.Size(48, 14);
            this.lblTimeout.TabIndex = 100;
            this.lblTimeout.Text = "Timeout:";
            // 
            // txtTimeout
            // 
            this.txtTimeout.AcceptsReturn = true;
            this.txtTimeout.BackColor = System.Drawing.SystemColors.Window;
            this.txtTimeout.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.txtTimeout.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtTimeout.Location = new System.Drawing.Point(141, 242);
            this.txtTimeout.MaxLength = 3;
            this.txtTimeout.Name = "txtTimeout";
            this.txtTimeout.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.txtTimeout.Size = new System.Drawing.Size(36, 22);
            this.txtTimeout.TabIndex = 95;
            this.txtTimeout.Text = "30";
            this.txtTimeout.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // chkLocalEcho
            // 
            this.chkLocalEcho.Location = new System.Drawing.Point(243, 179);
            this.chkLocalEcho.Name = "chkLocalEcho";
            this.chkLocalEcho.Size = new System.Drawing.Size(80, 26);
            this.chkLocalEcho.TabIndex = 91;
            this.chkLocalEcho.Text = "Local Echo";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(14, 155);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(55, 13);
            this.label1.TabIndex = 99;
            this.label1.Text = "Encoding:";
            // 
            // cbxEncoding
            // 
            this.cbxEncoding.DrawMode = System.Windows.Forms.DrawMode.Normal;
            this.cbxEncoding.DroppedDown = false;
            this.cbxEncoding.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxEncoding.FormatInfo = null;
            this.cbxEncoding.FormatString = "";
            this.cbxEncoding.FormattingEnabled = false;
            this.cbxEncoding.Location = new System.Drawing.Point(141, 152);
            this.cbxEncoding.Name = "cbxEncoding";
            this.cbxEncoding.Size = new System.Drawing.Size(272, 21);
            this.cbxEncoding.Sorted = false;
            this.cbxEncoding.TabIndex = 90;
            // 
            // cbxHomeEndKeys
            // 
            this.cbxHomeEndKeys.DrawMode = System.Windows.Forms.DrawMode.Normal;
            this.cbxHomeEndKeys.DroppedDown = false;
            this.cbxHomeEndKeys.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxHomeEndKeys.FormatInfo = null;
            this.cbxHomeEndKeys.FormatString = "";
            this.cbxHomeEndKeys.FormattingEnabled = true;
            this.cbxHomeEndKeys.Items.AddRange(new object[] {
            "Standard",
            "Rxvt"});
            this.cbxHomeEndKeys.Location = new System.Drawing.Point(141, 91);
            this.cbxHomeEndKeys.Name = "cbxHomeEndKeys";
            this.cbxHomeEndKeys.Size = new System.Drawing.Size(149, 21);
            this.cbxHomeEndKeys.Sorted = false;
            this.cbxHomeEndKeys.TabIndex = 88;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(14, 94);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(95, 13);
            this.label2.TabIndex = 98;
            this.label2.Text = "Home && End Keys:";
            // 
            // cbxKeyMode
            // 
            this.cbxKeyMode.DrawMode = System.Windows.Forms.DrawMode.Normal;
            this.cbxKeyMode.DroppedDown = false;
            this.cbxKeyMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxKeyMode.FormatInfo = null;
            this.cbxKeyMode.FormatString = "";
            this.cbxKeyMode.FormattingEnabled = true;
            this.cbxKeyMode.Items.AddRange(new object[] {
            "Esc Number with Control Keys",
            "Esc Number",
            "Linux",
            "Xterm R6",
            "Vt400",
            "Vt100+",
            "Sco",
            "Vt52"});
            this.cbxKeyMode.Location = new System.Drawing.Point(141, 37);
            this.cbxKeyMode.Name = "cbxKeyMode";
            this.cbxKeyMode.Size = new System.Drawing.Size(149, 21);
            this.cbxKeyMode.Sorted = false;
            this.cbxKeyMode.TabIndex = 87;
            // 
            // lblKeyMode
            // 
            this.lblKeyMode.Location = new System.Drawing.Point(14, 40);
            this.lblKeyMode.Name = "lblKeyMode";
            this.lblKeyMode.Size = new System.Drawing.Size(63, 13);
            this.lblKeyMode.TabIndex = 97;
            this.lblKeyMode.Text = "Keys Mode:";
            // 
            // cbxBackspaceKey
            // 
            this.cbxBackspaceKey.DrawMode = System.Windows.Forms.DrawMode.Normal;
            this.cbxBackspaceKey.DroppedDown = false;
            this.cbxBackspaceKey.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxBackspaceKey.FormatInfo = null;
            this.cbxBackspaceKey.FormatString = "";
            this.cbxBackspaceKey.FormattingEnabled = true;
            this.cbxBackspaceKey.Items.AddRange(new object[] {
            "Control + H  - Backspace key 0x08",
            "Control + ? - Delete key 0x7F"});
            this.cbxBackspaceKey.Location = new System.Drawing.Point(141, 119);
            this.cbxBackspaceKey.Name = "cbxBackspaceKey";
            this.cbxBackspaceKey.Size = new System.Drawing.Size(216, 21);
            this.cbxBackspaceKey.Sorted = false;
            this.cbxBackspaceKey.TabIndex = 89;
            // 
            // lblBackspace
            // 
            this.lblBackspace.Location = new System.Drawing.Point(14, 122);
            this.lblBackspace.Name = "lblBackspace";
            this.lblBackspace.Size = new System.Drawing.Size(85, 13);
            this.lblBackspace.TabIndex = 96;
            this.lblBackspace.Text = "Backspace Key:";
            // 
            // cbxCursorKey
            // 
            this.cbxCursorKey.DrawMode = System.Windows.Forms.DrawMode.Normal;
            this.cbxCursorKey.DroppedDown = false;
            this.cbxCursorKey.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxCursorKey.FormatInfo = null;
            this.cbxCursorKey.FormatString = "";
            this.cbxCursorKey.FormattingEnabled = true;
            this.cbxCursorKey.Items.AddRange(new object[] {
            "Normal",
            "Application"});
            this.cbxCursorKey.Location = new System.Drawing.Point(141, 64);
            this.cbxCursorKey.Name = "cbxCursorKey";
            this.cbxCursorKey.Size = new System.Drawing.Size(149, 21);
            this.cbxCursorKey.Sorted = false;
            this.cbxCursorKey.TabIndex = 86;
            // 
            // lblCursorKey
            // 
            this.lblCursorKey.Location = new System.Drawing.Point(14, 67);
            this.lblCursorKey.Name = "lblCursorKey";
            this.lblCursorKey.Size = new System.Drawing.Size(61, 13);
            this.lblCursorKey.TabIndex = 94;
            this.lblCursorKey.Text = "Cursor Key:";
            // 
            // cbxNewLineType
            // 
            this.cbxNewLineType.DrawMode = System.Windows.Forms.DrawMode.Normal;
            this.cbxNewLineType.DroppedDown = false;
            this.cbxNewLineType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxNewLineType.FormatInfo = null;
            this.cbxNewLineType.FormatString = "";
            this.cbxNewLineType.FormattingEnabled = true;
            this.cbxNewLineType.Items.AddRange(new object[] {
            "<CR> - 0x0D",
            "<CR><LF> - 0x0D 0x0A"});
            this.cbxNewLineType.Location = new System.Drawing.Point(141, 205);
            this.cbxNewLineType.Name = "cbxNewLineType";
            this.cbxNewLineType.Size = new System.Drawing.Size(149, 21);
            this.cbxNewLineType.Sorted = false;
            this.cbxNewLineType.TabIndex = 85;
            // 
            // lblNewLineType
            // 
            this.lblNewLineType.Location = new System.Drawing.Point(14, 208);
            this.lblNewLineType.Name = "lblNewLineType";
            this.lblNewLineType.Size = new System.Drawing.Size(55, 13);
            this.lblNewLineType.TabIndex = 93;
            this.lblNewLineType.Text = "New Line:";
            // 
            // txtTerminalName
            // 
            this.txtTerminalName.Location = new System.Drawing.Point(141, 10);
            this.txtTerminalName.Name = "txtTerminalName";
            this.txtTerminalName.Size = new System.Drawing.Size(272, 21);
            this.txtTerminalName.TabIndex = 84;
            // 
            // lblTerminalName
            // 
            this.lblTerminalName.Location = new System.Drawing.Point(14, 14);
            this.lblTerminalName.Name = "lblTerminalName";
            this.lblTerminalName.Size = new System.Drawing.Size(81, 13);
            this.lblTerminalName.TabIndex = 92;
            this.lblTerminalName.Text = "Terminal Name:";
            // 
            // chkAutoWrap
            // 
            this.chkAutoWrap.Location = new System.Drawing.Point(141, 179);
            this.chkAutoWrap.Name = "chkAutoWrap";
            this.chkAutoWrap.Size = new System.Drawing.Size(77, 26);
            this.chkAutoWrap.TabIndex = 102;
            this.chkAutoWrap.Text = "Auto Wrap";
            // 
            // TerminalPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.chkAutoWrap);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.lblTimeout);
            this.Controls.Add(this.txtTimeout);
            this.Controls.Add(this.chkLocalEcho);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cbxEncoding);
            this.Controls.Add(this.cbxHomeEndKeys);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cbxKeyMode);
            this.Controls.Add(this.lblKeyMode);
            this.Controls.Add(this.cbxBackspaceKey);
            this.Controls.Add(this.lblBackspace);
            this.Controls.Add(this.cbxCursorKey);
            this.Controls.Add(this.lblCursorKey);
            this.Controls.Add(this.cbxNewLineType);
            this.Controls.Add(this.lblNewLineType);
            this.Controls.Add(this.txtTerminalName);
            this.Controls.Add(this.lblTerminalName);
            this.Name = "TerminalPage";
            this.Size = new System.Drawing.Size(458, 290);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.ComponentModel.IContainer components;
        public Label label3;
        public Label lblTimeout;
        public TextBox txtTimeout;
        private CheckBox chkLocalEcho;
        private Label label1;
        private ComboBox cbxEncoding;
        private ComboBox cbxHomeEndKeys;
        private Label label2;
        private ComboBox cbxKeyMode;
        private Label lblKeyMode;
        private ComboBox cbxBackspaceKey;
        private Label lblBackspace;
        private ComboBox cbxCursorKey;
        private Label lblCursorKey;
        private ComboBox cbxNewLineType;
        private Label lblNewLineType;
        private TextBox txtTerminalName;
        private Label lblTerminalName;
        private CheckBox chkAutoWrap;
    }

    /// <summary>
    /// Combo item that shows an encoding's header and display name. Encoding.GetEncoding throws for
    /// names the platform does not support.
    /// </summary>
    internal class EncodingListItem
    {
        /// <summary>
        /// Resolves the encoding once, at construction. The getters and ToString below all read
        /// this same instance.
        /// </summary>
        public EncodingListItem(string encodingName)
        {
            _encoding = Encoding.GetEncoding(encodingName);
        }

        /// <summary>
        /// Passes through the code page number of the resolved encoding.
        /// </summary>
        public int CodePage
        {
            get { return _encoding.CodePage; }
        }

        public Encoding Encoding
        {
            get { return _encoding; }
        }

        /// <summary>
        /// The combo shows each item through ToString, as the header name and the display name
        /// joined by one space.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1}", _encoding.HeaderName, _encoding.EncodingName);
        }

        private readonly Encoding _encoding;
    }
}
