using System;
using System.Drawing;
using System.Windows.Forms;
using ComponentPro.Net;

namespace ScpDemo
{
    /// <summary>
    /// The Connect dialog: edits the server, user, private key and proxy of a LoginInfo. OK stores the
    /// fields in it; Cancel leaves it unchanged.
    /// </summary>
    public class Login : Form
    {
        private readonly LoginInfo _info;
        private readonly TextBox txtServer, txtUserName, txtPassword, txtPrivateKey, txtProxyServer, txtProxyUser, txtProxyPassword, txtProxyDomain;
        private readonly NumericUpDown nudPort, nudProxyPort;
        private readonly ComboBox cbxProxyType, cbxProxyMethod;

        public Login(LoginInfo info)
        {
            _info = info;
            txtServer = AddField(this, "Server:", new TextBox { Text = info.Server });
            nudPort = AddField(this, "Port:", new NumericUpDown { Maximum = 65535, Value = info.Port });
            txtUserName = AddField(this, "User name:", new TextBox { Text = info.UserName });
            txtPassword = AddField(this, "Password:", new TextBox { Text = info.Password, UseSystemPasswordChar = true });
            txtPrivateKey = AddField(this, "Private key file:", new TextBox { Text = info.PrivateKey });
            txtProxyServer = AddField(this, "Proxy server:", new TextBox { Text = info.ProxyServer });
            nudProxyPort = AddField(this, "Proxy port:", new NumericUpDown { Maximum = 65535, Value = info.ProxyPort });
            cbxProxyType = AddField(this, "Proxy type:", NewList(typeof(ProxyType), info.ProxyType));
            cbxProxyMethod = AddField(this, "Proxy authentication:", NewList(typeof(ProxyAuthenticationMethod), info.ProxyMethod));
            txtProxyUser = AddField(this, "Proxy user name:", new TextBox { Text = info.ProxyUser });
            txtProxyPassword = AddField(this, "Proxy password:", new TextBox { Text = info.ProxyPassword, UseSystemPasswordChar = true });
            txtProxyDomain = AddField(this, "Proxy domain:", new TextBox { Text = info.ProxyDomain });
            AddButtons(this, "Connect", btnOK_Click);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            _info.Server = txtServer.Text;
            _info.Port = (int)nudPort.Value;
            _info.UserName = txtUserName.Text;
            _info.Password = txtPassword.Text;
            _info.PrivateKey = txtPrivateKey.Text;
            _info.ProxyServer = txtProxyServer.Text;
            _info.ProxyPort = (int)nudProxyPort.Value;
            _info.ProxyType = (ProxyType)cbxProxyType.SelectedItem;
            _info.ProxyMethod = (ProxyAuthenticationMethod)cbxProxyMethod.SelectedItem;
            _info.ProxyUser = txtProxyUser.Text;
            _info.ProxyPassword = txtProxyPassword.Text;
            _info.ProxyDomain = txtProxyDomain.Text;
        }

        private static ComboBox NewList(Type enumType, object value)
        {
            var list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var item in Enum.GetValues(enumType))
                list.Items.Add(item);
            list.SelectedItem = value;
            return list;
        }

        /// <summary>
        /// Adds a labelled field below those the dialog has (each field is a label and a control).
        /// </summary>
        internal static T AddField<T>(Form dialog, string label, T control) where T : Control
        {
            int top = 12 + dialog.Controls.Count / 2 * 27;
            dialog.Controls.Add(new Label { Text = label, Location = new Point(12, top + 3), AutoSize = true });
            control.SetBounds(140, top, 240, 20);
            dialog.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Adds OK, which runs ok and closes the dialog, and Cancel below the fields, and sets the
        /// dialog's size and title.
        /// </summary>
        internal static void AddButtons(Form dialog, string title, EventHandler ok)
        {
            int top = 20 + dialog.Controls.Count / 2 * 27;
            var btnOK = new Button { Text = "OK", Location = new Point(224, top), DialogResult = DialogResult.OK };
            var btnCancel = new Button { Text = "Cancel", Location = new Point(305, top), DialogResult = DialogResult.Cancel };
            btnOK.Click += ok;
            dialog.Controls.Add(btnOK);
            dialog.Controls.Add(btnCancel);
            dialog.AcceptButton = btnOK;
            dialog.CancelButton = btnCancel;
            dialog.ClientSize = new Size(392, top + 35);
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.Text = title;
        }
    }
}
