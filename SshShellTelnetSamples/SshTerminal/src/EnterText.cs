/*
 * A multi-line box whose two buttons only set the dialog result. AcceptsReturn and the unset
 * AcceptButton let Enter add a line break instead of closing the dialog.
 */
using System.Windows.Forms;

namespace SshShellTelnetSamples
{
    /// <summary>
    /// Asks for text to send to the terminal; OK closes it, after which callers read TextToSend.
    /// </summary>
    public class EnterText : System.Windows.Forms.Form
    {
        private TextBox txtText;
        private Button btnOK;
        private Button btnCancel;

        public EnterText()
        {
            InitializeComponent();
        }

        /// <summary>The text typed, its line breaks included.</summary>
        public string TextToSend
        {
            get { return txtText.Text; }
        }

        private void InitializeComponent()
        {
            this.txtText = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.txtText.AcceptsReturn = true;
            this.txtText.Location = new System.Drawing.Point(12, 12);
            this.txtText.Multiline = true;
            this.txtText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtText.Size = new System.Drawing.Size(335, 90);
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(191, 110);
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.Text = "Send";
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(272, 110);
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.Text = "Cancel";
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(359, 145);
            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.txtText, this.btnOK, this.btnCancel });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Send Text to the Terminal";
            this.ResumeLayout(false);
        }
    }
}
