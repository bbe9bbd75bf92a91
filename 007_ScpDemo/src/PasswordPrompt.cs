using System.Windows.Forms;

namespace ScpDemo
{
    /// <summary>
    /// Asks for the passphrase of the private key.
    /// </summary>
    public class PasswordPrompt : Form
    {
        private readonly TextBox txtPassword;

        public PasswordPrompt()
        {
            txtPassword = Login.AddField(this, "Key passphrase:", new TextBox { UseSystemPasswordChar = true });
            Login.AddButtons(this, "Private Key", null);
        }

        public string Password
        {
            get { return txtPassword.Text; }
        }
    }
}
