using System.Windows.Forms;
using SshShellTelnetSamples;

namespace ScpDemo
{
    /// <summary>
    /// Shows a host key the program has not accepted yet: OK accepts it.
    /// </summary>
    public class UnknownHostKey : Form
    {
        private readonly CheckBox chkAlwaysAccept;

        public UnknownHostKey(string server, int port, string hostKey)
        {
            Dialog.AddField(this, "Server:", new Label { Text = server + ":" + port });
            Dialog.AddField(this, "Host key:", new TextBox { Text = hostKey, ReadOnly = true });
            chkAlwaysAccept = Dialog.AddField(this, "", new CheckBox { Text = "Always accept this key" });
            Dialog.AddButtons(this, "Accept the unknown host key?", null);
        }

        /// <summary>Accept the key without asking again while the program runs.</summary>
        public bool AlwaysAccept
        {
            get { return chkAlwaysAccept.Checked; }
        }
    }
}
