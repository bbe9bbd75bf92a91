/*
 * A Windows Forms window that opens an SSH connection, logs in, and runs commands the user types
 * in a remote shell, showing each reply in a read-only console box. Each step is an async call
 * whose completion handler starts the next: Connect starts ConnectAsync, client_ConnectCompleted
 * starts AuthenticateAsync with a password or private key, client_LoginCompleted creates the shell
 * and unlocks the command controls, and each Send runs WriteCommandAsync, read back in
 * client_WriteCommandCompleted. An error reported to these handlers calls Disconnect, and
 * client_DisconnectCompleted returns the window to its idle state. The _connected flag is shared
 * by the handlers and OnClosing, which waits on it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using ComponentPro;
using ComponentPro.Net;
using ComponentPro.Net.Terminal;
using ComponentPro.Licensing.Ssh;
using SshShellTelnetSamples;

namespace SshShellTelnetSamples
{
    public class RemoteExec : Form
	{
		private SettingInfo _settings;
		private LoginInfo _loginSettings;

		/// <summary>
		/// When true, OnLoad closes the form at once and OnClosing skips logout and config saving,
		/// since the settings were never loaded.
		/// </summary>
		private readonly bool _exception;   // component's license exception
		/// <summary>
		/// False from the start of Connect until authentication succeeds, and false again once a
		/// disconnect completes; OnClosing polls it.
		/// </summary>
		private bool _connected;

		private readonly SshClient client;
		/// <summary>
		/// Null until the first successful login, so Send must stay disabled until
		/// client_LoginCompleted has created it.
		/// </summary>
		private TerminalShell shell;

        private IContainer components;
        private Panel panelBack;
        private TextBox txtResponse;
        private Button btnSend;
        private TextBox txtCommand;
        private ToolStripButton tsbLogin;
        private ToolStripButton tsbLogout;
        private ToolStripButton tsbSettings;
        private ToolStrip toolbarMain;
        private BalloonToolTip tooltip;

        public RemoteExec()
		{
            try
            {
                // A license failure here still lets the constructor finish and the client be
                // created; only the flag records it.
                InitializeComponent();
            }
            catch (UltimateLicenseException ex)
            {
                MessageBox.Show(ex.Message, "Error");
                _exception = true;
            }

            // client object
            client = new SshClient();
        	client.DisconnectCompleted +=client_DisconnectCompleted;
            client.AuthenticateCompleted +=client_LoginCompleted;
            client.ConnectCompleted +=client_ConnectCompleted;
		}

		protected override void OnLoad(EventArgs e)
		{
            base.OnLoad(e);

		    if (_exception)
		    {
		        // Closing here means OnClosing runs with the flag set, so it never touches the
		        // unloaded settings.
		        Close();
		        return;
		    }

            // load settings
            _loginSettings = LoginInfo.LoadConfig();
            // Connect and the Settings dialog read these objects, so they must not be used before
            // the form has loaded.
            _settings = SettingInfo.LoadConfig();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			if (!_exception)
			{
				// if still logged in
				if (!tsbLogin.Visible)
				{
					// The Connect button is hidden only after EnableCommand(true), so a hidden
					// button means a session that must be closed first.
					Disconnect();
					// wait for logout
					while (_connected)
					{
						// DoEvents keeps the window processing messages while waiting; the loop
						// ends only when client_DisconnectCompleted clears _connected, and it has
						// no time-out.
						Thread.Sleep(50);
						Application.DoEvents();
					}
				}

				// save config
				_loginSettings.SaveConfig();
				_settings.SaveConfig();
			}
			base.OnClosing(e);
		}

		/// <summary>
		/// Locks the toolbar and the window's close button while a connection attempt is in
		/// progress.
		/// </summary>
		private void EnableDialog(bool enable)
		{
			toolbarMain.Enabled = enable;
			Util.EnableCloseButton(this, enable);
		}

		/// <summary>
		/// Switches between the connected and idle layouts: the command controls follow enable, and
		/// Connect and Disconnect swap visibility.
		/// </summary>
		private void EnableCommand(bool enable)
		{
            txtResponse.Enabled = enable;
            txtCommand.Enabled = enable;
            btnSend.Enabled = enable;
            tsbLogin.Visible = !enable;
            tsbLogout.Visible = enable;
        }

		private void Write(string str)
		{
			txtResponse.AppendText(str);
		}

		private void WriteLine(string str)
		{
			// The multiline TextBox needs CRLF to break lines, which is also why replies have
			// their LF converted before display.
			txtResponse.AppendText(str + "\r\n");
		}

		private void btnSend_Click(object sender, EventArgs e)
		{
			// Under Mono the Enter key moves the focus to the Send button; give it back.
			txtCommand.Focus();
			WriteCommand(txtCommand.Text);
		}

		private void tsbLogin_Click(object sender, EventArgs e)
		{
			var login = new Login(_loginSettings);
			// Any result other than Cancel goes on to Connect.
			if (login.ShowDialog() == DialogResult.Cancel) return;
            
            // establish connection
            Connect();
		}

		private void tsbLogout_Click(object sender, EventArgs e)
		{
			Disconnect();
		}

		private void tsbSettings_Click(object sender, EventArgs e)
		{
			var setting = new Setting(_settings);
			// The setting is multiplied by 1000 for the client, so 30 becomes 30000.
			if (setting.ShowDialog() == DialogResult.OK)
				client.Timeout = _settings.Timeout*1000;
		}

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(RemoteExec));
            txtResponse = new TextBox();
            panelBack = new Panel();
            btnSend = new Button();
            txtCommand = new TextBox();
            tsbLogin = new ToolStripButton();
            tsbLogout = new ToolStripButton();
            tsbSettings = new ToolStripButton();
            toolbarMain = new ToolStrip();
            tooltip = new BalloonToolTip();
            panelBack.SuspendLayout();
            toolbarMain.SuspendLayout();
            SuspendLayout();
            // 
            // txtResponse
            // 
            txtResponse.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txtResponse.BackColor = Color.Black;
            tooltip.SetBalloonText(txtResponse, null);
            txtResponse.Enabled = false;
            txtResponse.Font = new Font("Courier New", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            txtResponse.ForeColor = Color.Gainsboro;
            txtResponse.Location = new Point(7, 3);
            txtResponse.Multiline = true;
            txtResponse.Name = "txtResponse";
            txtResponse.ReadOnly = true;
            txtResponse.ScrollBars = ScrollBars.Both;
            txtResponse.Size = new Size(558, 328);
            txtResponse.TabIndex = 2;
            // 
            // panelBack
            // 
            tooltip.SetBalloonText(panelBack, null);
            panelBack.Controls.Add(btnSend);
            panelBack.Controls.Add(txtCommand);
            panelBack.Controls.Add(txtResponse);
            panelBack.Dock = DockStyle.Fill;
            panelBack.Location = new Point(0, 39);
            panelBack.Name = "panelBack";
            panelBack.Size = new Size(573, 367);
            panelBack.TabIndex = 117;
            panelBack.Text = "panel1";
            // 
            // btnSend
            // 
            btnSend.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            tooltip.SetBalloonText(btnSend, "If you need to send commands that require user interaction, check out the SshClient sample.");
            btnSend.Enabled = false;
            btnSend.Location = new Point(502, 335);
            btnSend.Name = "btnSend";
            btnSend.Size = new Size(63, 23);
            btnSend.TabIndex = 1;
            btnSend.Text = "Send";
            btnSend.Click += btnSend_Click;
            // 
            // txtCommand
            // 
            txtCommand.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tooltip.SetBalloonText(txtCommand, null);
            txtCommand.Enabled = false;
            txtCommand.Location = new Point(7, 337);
            txtCommand.Name = "txtCommand";
            txtCommand.Size = new Size(487, 20);
            txtCommand.TabIndex = 0;
            // 
            // tsbLogin
            // 
            tsbLogin.Image = ((Image)(resources.GetObject("tsbLogin.Image")));
            tsbLogin.Name = "tsbLogin";
            tsbLogin.Size = new Size(83, 36);
            tsbLogin.Text = "Connect";
            tsbLogin.Click += tsbLogin_Click;
            // 
            // tsbLogout
            // 
            tsbLogout.Image = ((Image)(resources.GetObject("tsbLogout.Image")));
            tsbLogout.Name = "tsbLogout";
            tsbLogout.Size = new Size(95, 36);
            tsbLogout.Text = "Disconnect";
            tsbLogout.Visible = false;
            tsbLogout.Click += tsbLogout_Click;
            // 
            // tsbSettings
            // 
            tsbSettings.Image = ((Image)(resources.GetObject("tsbSettings.Image")));
            tsbSettings.Name = "tsbSettings";
            tsbSettings.Size = new Size(82, 36);
            tsbSettings.Text = "Settings";
            tsbSettings.Click += tsbSettings_Click;
            // 
            // toolbarMain
            // 
            tooltip.SetBalloonText(toolbarMain, null);
            toolbarMain.ImageScalingSize = new Size(32, 32);
            toolbarMain.Items.AddRange(new ToolStripItem[] {
                tsbLogin,
                tsbLogout,
                tsbSettings});
            toolbarMain.Location = new Point(0, 0);
            toolbarMain.Name = "toolbarMain";
            toolbarMain.Size = new Size(573, 39);
            toolbarMain.TabIndex = 110;
            // 
            // tooltip
            // 
            tooltip.BackColor = SystemColors.Info;
            tooltip.ForeColor = SystemColors.InfoText;
            tooltip.Icon = BalloonToolTip.BalloonIcons.Info;
            tooltip.Title = "Execute the command";
            // 
            // RemoteExec
            // 
            AcceptButton = btnSend;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(573, 406);
            Controls.Add(panelBack);
            Controls.Add(toolbarMain);
            Name = "RemoteExec";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "SSH Remote Exec";
            panelBack.ResumeLayout(false);
            panelBack.PerformLayout();
            toolbarMain.ResumeLayout(false);
            toolbarMain.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// A new proxy object is assigned on every attempt; its fields are filled only when a proxy
        /// server and a positive port are set, otherwise it is left at its defaults. The toolbar
        /// stays disabled until a completion handler re-enables it.
        /// </summary>
        private void Connect()
        {
            try
            {
                _connected = false;
                client.Timeout = _settings.Timeout*1000;
                var proxy = new WebProxyEx();
                client.Proxy = proxy;
                if (_loginSettings.ProxyServer.Length > 0 && _loginSettings.ProxyPort > 0)
                {
                    proxy.Server = _loginSettings.ProxyServer;
                    proxy.Port = _loginSettings.ProxyPort;
                    proxy.UserName = _loginSettings.ProxyUser;
                    proxy.Password = _loginSettings.ProxyPassword;
                    proxy.Domain = _loginSettings.ProxyDomain;
                    proxy.ProxyType = _loginSettings.ProxyType;
                    proxy.AuthenticationMethod = _loginSettings.ProxyMethod;
                }
                EnableDialog(false);
                txtResponse.Clear();
                WriteLine(string.Format("Connecting to {0}:{1}", _loginSettings.SshServer, _loginSettings.SshPort));
                client.ConnectAsync(_loginSettings.SshServer, _loginSettings.SshPort);
            }
            catch (Exception ex)
            {
                Util.ShowError(ex);
                // Re-enables the toolbar so the user can try again after a synchronous failure.
                EnableDialog(true);
            }
        }

        /// <summary>
        /// Only starts the disconnect; client_DisconnectCompleted resets the UI and _connected.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                client.DisconnectAsync();
            }
            catch (Exception ex)
            {
                Util.ShowError(ex);
            }
        }

        private void WriteCommand(string command)
        {
            // Empty or whitespace-only commands are ignored, and Send stays enabled.
            if (command.Trim().Length == 0) return;

            // Send stays disabled until client_WriteCommandCompleted, so only one command is in
            // flight at a time.
            btnSend.Enabled = false;
            // The shell took the client's time-out when it was made; Settings may have changed it since.
            shell.Timeout = client.Timeout;
            shell.WriteCommandAsync(command);
		}

        // event handler for ConnectAsync
        private void client_ConnectCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // Disconnect is still called so its completion handler restores the toolbar.
                Util.ShowError(e.Error);
                Disconnect();
                return;
            }

            WriteLine(string.Format("Connected and logging in as {0}", _loginSettings.UserName));
            // prompt for private key password when it is needed
            if (string.IsNullOrEmpty(_loginSettings.PrivateKey))
                client.AuthenticateAsync(_loginSettings.UserName, _loginSettings.Password);
            else
            {
                var prompt = new PasswordPrompt();
                if (prompt.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // An empty password is passed as null alongside the key.
                        if (_loginSettings.Password.Length == 0)
                            _loginSettings.Password = null;
                        // Building the key from the file and the prompted password happens inside
                        // the try, so a failure there is shown and the connection closed.
                        client.AuthenticateAsync(_loginSettings.UserName, _loginSettings.Password, new SecureShellPrivateKey(_loginSettings.PrivateKey, prompt.Password));
                    }
                    catch (Exception ex)
                    {
                        Util.ShowError(ex);
                        Disconnect();
                    }
                }
                else
                {
                    MessageBox.Show("Password has not been provided\r\nThe connection will be closed", "Login");
                    // No authentication can start without the key password, so the connection is
                    // closed.
                    Disconnect();
                }
            }
        }

        // event handler for DisconnectAsync
        private void client_DisconnectCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Util.ShowError(e.Error);
            }

            // Runs whether or not the disconnect reported an error, so the window always returns
            // to idle.
            EnableDialog(true);
            EnableCommand(false);
            WriteLine("Disconnected");
            _connected = false;
        }

        // event handler for AuthenticateAsync
        private void client_LoginCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Util.ShowError(e.Error);
                Disconnect();
            }
            else
            {
                WriteLine("Authenticated and ready to send command");
                _connected = true;

                // create a shell
                shell = client.CreateShell(true);
                shell.WriteCommandCompleted += client_WriteCommandCompleted;

                EnableDialog(true);
                EnableCommand(true);
                txtCommand.Focus();
            }
        }

        // event handler for WriteCommandAsync
        private void client_WriteCommandCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error!=null)
            {
                Util.ShowError(e.Error);
                Disconnect();
                return;
            }

            try
            {
                // A reply of only a form feed, with or without a trailing LF, clears the console
                // instead of being printed.
                string response = shell.ReadToEnd();
                if (string.IsNullOrEmpty(response))
                    WriteLine("** No response **");
                else if ((response == "\f") || (response == "\f\n"))
                    txtResponse.Clear();
                else
                    Write(response.Replace("\n", "\r\n"));
            }
            catch (Exception ex)
            {
                Util.ShowError(ex);
                Disconnect();
                return;
            }
            // Reached only on success; selecting the text lets the next command replace the
            // previous one as it is typed.
            btnSend.Enabled = true;
            txtCommand.SelectAll();
        }
	}
}
