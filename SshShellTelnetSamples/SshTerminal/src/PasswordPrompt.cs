/*
 * One masked field under the title Private Key. AddButtons gets no OK handler, so the caller reads
 * Password after the dialog closes with OK.
 */
using System.Windows.Forms;

namespace SshShellTelnetSamples
{
    /// <summary>
    /// Asks for the passphrase of the private key.
    /// </summary>
    public class PasswordPrompt : Form
    {
        private readonly TextBox txtPassword;

        public PasswordPrompt()
        {
            txtPassword = Dialog.AddField(this, "Key passphrase:", new TextBox { UseSystemPasswordChar = true });
            Dialog.AddButtons(this, "Private Key", null);
        }

        public string Password
        {
            get { return txtPassword.Text; }
        }
    }
}
