/*
 * Edits the cursor, color and clipboard settings of one TerminalControl shared through a static
 * field. The constructor fills three color pickers with 256 palette entries read from that
 * control, so the field must be assigned before any page is created. UpdateData(true) copies the
 * control's state into the widgets and enables saving; UpdateData(false) writes the widgets back
 * to the control, but only after that first load. Reset selects fixed defaults without touching
 * the control.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using SshShellTelnetSamples.Pages;
using ComponentPro.Net.Terminal;

namespace SshShellTelnetSamples.Pages
{
    /// <summary>
    /// A page containing appearance page.
    /// </summary>
    internal class AppearancePage : BasePage
    {
        /// <summary>
        /// Shared by every instance and read in the constructor, so it must be set before the page
        /// is constructed.
        /// </summary>
        internal static TerminalControl _ctrl;
        /// <summary>
        /// Stays false until the first UpdateData(true), so any save made before then leaves the
        /// control unchanged.
        /// </summary>
        private Boolean _dataInit;

		#region Windows Form Designer generated code
		/// <summary>
		/// Required designer variable.
		/// </summary>
        private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose (disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.groupBoxCursor = new System.Windows.Forms.GroupBox();
            this.rbtInvisible = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.lblCursor = new System.Windows.Forms.Label();
            this.rbtCursorBlock = new System.Windows.Forms.RadioButton();
            this.rbtUnderline = new System.Windows.Forms.RadioButton();
            this.cbxCursorColor = new SshShellTelnetSamples.Pages.ColoredComboBox();
            this.groupBoxTerminal = new System.Windows.Forms.GroupBox();
            this.chkAllowCopy = new System.Windows.Forms.CheckBox();
            this.chkAllowPaste = new System.Windows.Forms.CheckBox();
            this.lblColor = new System.Windows.Forms.Label();
            this.lblForeColor = new System.Windows.Forms.Label();
            this.cbxForeColor = new SshShellTelnetSamples.Pages.ColoredComboBox();
            this.lblBackColor = new System.Windows.Forms.Label();
            this.cbxBackColor = new SshShellTelnetSamples.Pages.ColoredComboBox();
            this.groupBoxCursor.SuspendLayout();
            this.groupBoxTerminal.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxCursor
            // 
            this.groupBoxCursor.Controls.Add(this.rbtInvisible);
            this.groupBoxCursor.Controls.Add(this.label1);
            this.groupBoxCursor.Controls.Add(this.lblCursor);
            this.groupBoxCursor.Controls.Add(this.rbtCursorBlock);
            this.groupBoxCursor.Controls.Add(this.rbtUnderline);
            this.groupBoxCursor.Controls.Add(this.cbxCursorColor);
            this.groupBoxCursor.Location = new System.Drawing.Point( 4, 4);
            this.groupBoxCursor.Name = "groupBoxCursor";
            this.groupBoxCursor.Size = new System.Drawing.Size(390, 82);
            this.groupBoxCursor.TabIndex = 0;
            this.groupBoxCursor.TabStop = false;
            this.groupBoxCursor.Text = "Adjust the use of the cursor";
            // 
            // rbtInvisible
            // 
            this.rbtInvisible.Location = new System.Drawing.Point(302, 16);
            this.rbtInvisible.Name = "rbtInvisible";
            this.rbtInvisible.Size = new System.Drawing.Size(73, 23);
            this.rbtInvisible.TabIndex = 3;
            this.rbtInvisible.Text = "Invisible";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 52);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(57, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Cursor Color";
            // 
            // lblCursor
            // 
            this.lblCursor.Location = new System.Drawing.Point(12, 20);
            this.lblCursor.Name = "lblCursor";
            this.lblCursor.Size = new System.Drawing.Size(57, 13);
            this.lblCursor.TabIndex = 3;
            this.lblCursor.Text = "Cursor Type";
            // 
            // rbtCursorBlock
            // 
            this.rbtCursorBlock.Location = new System.Drawing.Point(232, 16);
            this.rbtCursorBlock.Name = "rbtCursorBlock";
            this.rbtCursorBlock.Size = new System.Drawing.Size(58, 23);
            this.rbtCursorBlock.TabIndex = 2;
            this.rbtCursorBlock.Text = "Block";
            // 
            // rbtUnderline
            // 
            this.rbtUnderline.Location = new System.Drawing.Point(142, 16);
            this.rbtUnderline.Name = "rbtUnderline";
            this.rbtUnderline.Size = new System.Drawing.Size(91, 23);
            this.rbtUnderline.TabIndex = 1;
            this.rbtUnderline.Text = "Underline";
            // 
            // cbxCursorColor
            // 
            this.cbxCursorColor.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.cbxCursorColor.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxCursorColor.FormattingEnabled = true;
            this.cbxCursorColor.Location = new System.Drawing.Point(144, 50);
            this.cbxCursorColor.Name = "cbxCursorColor";
            this.cbxCursorColor.Size = new System.Drawing.Size(233, 21);
            this.cbxCursorColor.TabIndex = 4;
            // 
            // groupBoxTerminal
            // 
            this.groupBoxTerminal.Controls.Add(this.chkAllowCopy);
            this.groupBoxTerminal.Controls.Add(this.chkAllowPaste);
            this.groupBoxTerminal.Controls.Add(this.lblColor);
            this.groupBoxTerminal.Controls.Add(this.lblForeColor);
            this.groupBoxTerminal.Controls.Add(this.cbxForeColor);
            this.groupBoxTerminal.Controls.Add(this.lblBackColor);
            this.groupBoxTerminal.Controls.Add(this.cbxBackColor);
            this.groupBoxTerminal.Location = new System.Drawing.Point(4, 90);
            this.groupBoxTerminal.Name = "groupBoxTerminal";
            this.groupBoxTerminal.Size = new System.Drawing.Size(390, 146);
            this.groupBoxTerminal.TabIndex = 1;
            this.groupBoxTerminal.TabStop = false;
            this.groupBoxTerminal.Text = "Adjust the terminal control";
            // 
            // chkAllowCopy
            // 
            this.chkAllowCopy.Location = new System.Drawing.Point(12, 112);
            this.chkAllowCopy.Name = "chkAllowCopy";
            this.chkAllowCopy.Size = new System.Drawing.Size(137, 26);
            this.chkAllowCopy.TabIndex = 7;
            this.chkAllowCopy.Text = "Allow Clipboard Copy";
            // 
            // chkAllowPaste
            // 
            this.chkAllowPaste.Location = new System.Drawing.Point(213, 112);
            this.chkAllowPaste.Name = "chkAllowPaste";
            this.chkAllowPaste.Size = new System.Drawing.Size(141, 26);
            this.chkAllowPaste.TabIndex = 7;
            this.chkAllowPaste.Text = "Allow Clipboard Paste";
            // 
            // lblColor
            // 
            this.lblColor.Location = new System.Drawing.Point(12, 77);
            this.lblColor.Name = "lblColor";
            this.lblColor.Size = new System.Drawing.Size(372, 23);
            this.lblColor.TabIndex = 91;
            this.lblColor.Text = "Background and foreground colors will be used for rendering next characters.";
            // 
            // lblForeColor
            // 
            this.lblForeColor.Location = new System.Drawing.Point(12, 49);
            this.lblForeColor.Name = "lblForeColor";
            this.lblForeColor.Size = new System.Drawing.Size(57, 13);
            this.lblForeColor.TabIndex = 90;
            this.lblForeColor.Text = "Fore Color";
            // 
            // cbxForeColor
            // 
            this.cbxForeColor.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.cbxForeColor.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxForeColor.FormattingEnabled = true;
            this.cbxForeColor.Location = new System.Drawing.Point(144, 46);
            this.cbxForeColor.Name = "cbxForeColor";
            this.cbxForeColor.Size = new System.Drawing.Size(233, 21);
            this.cbxForeColor.TabIndex = 6;
            // 
            // lblBackColor
            // 
            this.lblBackColor.Location = new System.Drawing.Point(12, 22);
            this.lblBackColor.Name = "lblBackColor";
            this.lblBackColor.Size = new System.Drawing.Size(57, 13);
            this.lblBackColor.TabIndex = 88;
            this.lblBackColor.Text = "Back Color";
            // 
            // cbxBackColor
            // 
            this.cbxBackColor.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.cbxBackColor.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxBackColor.FormattingEnabled = true;
            this.cbxBackColor.Location = new System.Drawing.Point(144, 19);
            this.cbxBackColor.Name = "cbxBackColor";
            this.cbxBackColor.Size = new System.Drawing.Size(233, 21);
            this.cbxBackColor.TabIndex = 5;
            // 
            // AppearancePage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.groupBoxTerminal);
            this.Controls.Add(this.groupBoxCursor);
            this.Name = "AppearancePage";
            this.Size = new System.Drawing.Size(405, 247);
            this.groupBoxCursor.ResumeLayout(false);
            this.groupBoxTerminal.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion
        private GroupBox groupBoxCursor;
        private GroupBox groupBoxTerminal;
        private ColoredComboBox cbxCursorColor;
        private Label label1;
        private Label lblCursor;
        private RadioButton rbtCursorBlock;
        private RadioButton rbtUnderline;
        private Label lblForeColor;
        private ColoredComboBox cbxForeColor;
        private Label lblBackColor;
        private ColoredComboBox cbxBackColor;
        private Label lblColor;
        private RadioButton rbtInvisible;
        private CheckBox chkAllowCopy;
        private CheckBox chkAllowPaste;

        /// <summary>
        /// Initializes a new instance of the appearance page.
        /// </summary>
        public AppearancePage()
        {
            InitializeComponent();
            List<KeyValuePair<String, Color>> colors = new List<KeyValuePair<String, Color>>();
            // Entry i is palette color i with its number as its text, so a combo's SelectedIndex
            // equals a palette index and can be copied straight to and from the control's
            // color-index properties.
            for (int i = 0; i < 256; i++)
                colors.Add(new KeyValuePair<String, Color>(i.ToString(), _ctrl.GetPaletteColor(i)));
            // One list instance backs all three pickers.
            this.cbxCursorColor.Colors = colors;
            this.cbxBackColor.Colors = colors;
            this.cbxForeColor.Colors = colors;
        }

        /// <summary>
        /// Resets the page to its default setting.
        /// </summary>
        public override void Reset()
        {
            // Defaults are palette indexes: cursor color 10, background 0, foreground 7.
            cbxCursorColor.SelectedIndex = 10;
            cbxBackColor.SelectedIndex = 0;
            cbxForeColor.SelectedIndex = 7;
            rbtUnderline.Checked = true;
            chkAllowCopy.Checked = true;
            chkAllowPaste.Checked = true;
        }

        /// <summary>
        /// Updates the UI/data from the page.
        /// </summary>
        /// <param name="updateUi">True to update the UI from data; otherwise, update
        /// the page data from the UI.</param>
        public override void UpdateData(Boolean updateUi)
        {
            if (!updateUi)
            { // save data
                // Guards against writing the widgets' initial, unloaded selections over the
                // control's real settings.
                if (_dataInit)
                {
                    _ctrl.NormalCursorColorIndex = cbxCursorColor.SelectedIndex;
                    _ctrl.BackColorIndex = cbxBackColor.SelectedIndex;
                    _ctrl.ForeColorIndex = cbxForeColor.SelectedIndex;
                    // Block is checked before Underline, and any other state, including no button
                    // checked, saves as Invisible.
                    if (rbtCursorBlock.Checked)
                        _ctrl.CursorStyles = TerminalCursorStyles.Block;
                    else if (rbtUnderline.Checked)
                        _ctrl.CursorStyles = TerminalCursorStyles.Underline;
                    else
                        _ctrl.CursorStyles = TerminalCursorStyles.Invisible;

                    _ctrl.AllowCopyingToClipboard = chkAllowCopy.Checked;
                    _ctrl.AllowPastingFromClipboard = chkAllowPaste.Checked;
                }
            }
            else
            {
                // Set before loading so that later saves go through.
                _dataInit = true;
                cbxCursorColor.SelectedIndex = _ctrl.NormalCursorColorIndex;
                cbxBackColor.SelectedIndex = _ctrl.BackColorIndex;
                cbxForeColor.SelectedIndex = _ctrl.ForeColorIndex;

                // A style matching none of these cases leaves the radio buttons as they were.
                switch (_ctrl.CursorStyles)
                {
                    case TerminalCursorStyles.Block:
                        this.rbtCursorBlock.Checked = true;
                        break;
                    case TerminalCursorStyles.Invisible:
                        this.rbtInvisible.Checked = true;
                        break;
                    case TerminalCursorStyles.Underline:
                        this.rbtUnderline.Checked = true;
                        break;
                }

                this.chkAllowCopy.Checked = _ctrl.AllowCopyingToClipboard;
                this.chkAllowPaste.Checked = _ctrl.AllowPastingFromClipboard;
            }
        }
    }
}
