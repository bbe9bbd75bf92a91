/*
 * A fixed-size dialog fills a drop-down with every FunctionKey value and returns the chosen one
 * through Key. The Send button, also the Enter key, closes it with DialogResult.OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ComponentPro.Net.Terminal;

namespace SshShellTelnetSamples
{
    public class PressKey : System.Windows.Forms.Form
    {
        private FunctionKey[] _list;

        public PressKey()
        {
            InitializeComponent();
            // Enum.GetValues orders the values by their underlying number, and the same array
            // feeds the combo, so a combo index maps straight back to its key.
            _list = (FunctionKey[])Enum.GetValues(typeof(FunctionKey));
            this.cbxKeys.DataSource = _list;
            // Preselecting the first entry keeps Key from indexing with -1.
            this.cbxKeys.SelectedIndex = 0;

        }

        public FunctionKey Key
        {
            get { return _list[this.cbxKeys.SelectedIndex]; }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnSend = new System.Windows.Forms.Button();
            this.cbxKeys = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // btnSend
            // 
            this.btnSend.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnSend.Location = new System.Drawing.Point(272, 90);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(75, 23);
            this.btnSend.TabIndex = 1;
            this.btnSend.Text = "Send";
            this.btnSend.UseVisualStyleBackColor = true;
            // 
            // cbxKeys
            // 
            this.cbxKeys.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxKeys.FormattingEnabled = true;
            this.cbxKeys.Location = new System.Drawing.Point(27, 34);
            this.cbxKeys.Name = "cbxKeys";
            this.cbxKeys.Size = new System.Drawing.Size(320, 21);
            this.cbxKeys.TabIndex = 2;
            // 
            // PressKey
            // 
            this.AcceptButton = this.btnSend;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(359, 125);
            this.Controls.Add(this.cbxKeys);
            this.Controls.Add(this.btnSend);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PressKey";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Simulate Sending a Key to the Terminal";
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components;

        private Button btnSend;
        private ComboBox cbxKeys;

    }
}
