/*
 * Fills a column of Dialog fields from the LoginInfo and, when OK is clicked, writes them back
 * into that same object, so the caller sees the edits through the reference it passed in.
 * btnOK_Click is handed to AddButtons as OK's Click handler; Cancel has none, so the LoginInfo
 * keeps its old values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ComponentPro.Net;

namespace SshShellTelnetSamples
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
            txtServer = Dialog.AddField(this, "Server:", new TextBox { Text = info.SshServer });
            // The range is 0 to 65535, since Minimum keeps its default of 0; a stored port outside
            // that range makes setting Value throw ArgumentOutOfRangeException.
            nudPort = Dialog.AddField(this, "Port:", new NumericUpDown { Maximum = 65535, Value = info.SshPort });
            txtUserName = Dialog.AddField(this, "User name:", new TextBox { Text = info.UserName });
            txtPassword = Dialog.AddField(this, "Password:", new TextBox { Text = info.Password, UseSystemPasswordChar = true });
            txtPrivateKey = Dialog.AddField(this, "Private key file:", new TextBox { Text = info.PrivateKey });
            txtProxyServer = Dialog.AddField(this, "Proxy server:", new TextBox { Text = info.ProxyServer });
            nudProxyPort = Dialog.AddField(this, "Proxy port:", new NumericUpDown { Maximum = 65535, Value = info.ProxyPort });
            // A DropDownList of every ProxyType value with the stored one selected, so only
            // defined values can be picked.
            cbxProxyType = Dialog.AddField(this, "Proxy type:", Dialog.NewList(typeof(ProxyType), info.ProxyType));
            cbxProxyMethod = Dialog.AddField(this, "Proxy authentication:", Dialog.NewList(typeof(ProxyAuthenticationMethod), info.ProxyMethod));
            txtProxyUser = Dialog.AddField(this, "Proxy user name:", new TextBox { Text = info.ProxyUser });
            txtProxyPassword = Dialog.AddField(this, "Proxy password:", new TextBox { Text = info.ProxyPassword, UseSystemPasswordChar = true });
            txtProxyDomain = Dialog.AddField(this, "Proxy domain:", new TextBox { Text = info.ProxyDomain });
            // The field order here is the vertical order. With twelve fields, Proxy domain sits at
            // 12 + 22 / 2 × 27 = 309 px, the buttons at 20 + 24 / 2 × 27 = 344, and the client
            // height is 344 + 35 = 379.
            Dialog.AddButtons(this, "Connect", btnOK_Click);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            _info.SshServer = txtServer.Text;
            _info.SshPort = (int)nudPort.Value;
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
    }
}
