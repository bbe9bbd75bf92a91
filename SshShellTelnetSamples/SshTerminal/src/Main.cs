/*
 * Runs an SSH terminal window around the terminal control tc and drives a session as a chain of
 * async calls. Connect starts ConnectAsync, client_ConnectCompleted calls Authenticate, and
 * client_AuthenticateCompleted marks the session ready; a failure at either step calls Disconnect,
 * and its completion resets the UI. _connected is the shared flag: only SetAuthenticatedStatus
 * sets it, the disconnect and state-change handlers clear it, and OnClosing polls it. Login
 * settings come from LoginInfo, while terminal options are loaded in OnLoad and saved in OnClosing
 * under fixed property keys.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using ComponentPro;
using ComponentPro.IO;
using ComponentPro.Net;
using ComponentPro.Ssh;
using ComponentPro.Net.Terminal;

namespace SshShellTelnetSamples
{
	/// <summary>
	/// Main window: connects, then authenticates, then marks the session ready, each step started
	/// from the previous step's completion event.
	/// </summary>
	public class Main : System.Windows.Forms.Form
	{
		/// <summary>
		/// Stays null until OnLoad; Connect, Authenticate and OnClosing all read it.
		/// </summary>
		private LoginInfo		_loginSettings = null;
		/// <summary>
		/// Set only when the constructor's license check fails; OnLoad then closes the form and
		/// OnClosing skips saving.
		/// </summary>
		private readonly bool	_exception;
		/// <summary>
		/// True only from SetAuthenticatedStatus until the next disconnect or closed-session event.
		/// </summary>
		private bool			_connected = false;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// The terminal control connects, authenticates and draws; its completion events, wired in
		/// InitializeComponent, drive the whole login sequence.
		/// </summary>
		private ComponentPro.Net.Terminal.SshTerminalControl tc;
		private System.Windows.Forms.StatusStrip statusStrip;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel;
		private System.Windows.Forms.ToolStripButton tsbLogin;
		private System.Windows.Forms.ToolStripButton tsbLogout;
		private System.Windows.Forms.ToolStripButton tsbSettings;
		private System.Windows.Forms.ToolStripButton tsbCapture;
		private System.Windows.Forms.ToolStripButton tsbStart;
		private System.Windows.Forms.ToolStripButton tsbStop;
		private System.Windows.Forms.SaveFileDialog saveScreenDialog;
		private System.Windows.Forms.SaveFileDialog saveAniDialog;
		private System.Windows.Forms.ToolStrip toolbar;
		private System.Windows.Forms.ToolStripButton tsbSendText;
		private System.Windows.Forms.ToolStripButton tsbPressKey;

		public Main()
		{
			try
			{
				InitializeComponent();
			}
			catch (ComponentPro.Licensing.Ssh.UltimateLicenseException e)
			{
				// The constructor cannot stop the form from opening, so the failure is recorded
				// here and OnLoad closes the window.
				MessageBox.Show(e.Message, "Error");
				_exception = true;
			}
		}

		private void client_StateChanged(object sender, ComponentPro.Net.Terminal.ShellSessionStateChangedEventArgs e)
		{
			// A session closed by the server arrives here rather than through DisconnectCompleted,
			// so the UI is reset here as well.
			if (e.State == ShellSessionState.Closed)
			{
				// Written to the local screen only, not sent to the server.
				tc.Screen.WriteLine();
				tc.Screen.Write("Session has been closed.");
				EnableDialog(true);
				EnableLogin(false);
				SetStatus( "Not Connected" );
				_connected = false;
				// Ends any recording and shows Start again, just as the Stop button does; the
				// handler ignores its arguments, so null is enough.
				tsbStop_Click(null, EventArgs.Empty);
			}
		}


		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad (e);
			if( _exception ) 
			{
				Close();
				return;
			}

			_loginSettings = LoginInfo.LoadConfig();

			LoadConfig();
		}

		protected override void OnClosing( CancelEventArgs e )
		{
			// After a failed license check the controls and _loginSettings may be unset, so
			// nothing is saved.
			if (!_exception  ) 
			{
				// The login button is hidden only while a session is up.
				if( !tsbLogin.Visible ) 
				{
					Disconnect(); // disconnect
					// DoEvents keeps the form processing messages while this waits for a handler
					// to clear _connected.
					while( _connected ) 
					{
						System.Threading.Thread.Sleep( 50 );
						System.Windows.Forms.Application.DoEvents();
					}
				}

				// _loginSettings is assigned in OnLoad, which must have run first.
				_loginSettings.SaveConfig();

				// Terminal options are saved after the login settings, and both are saved only
				// when the license check passed.
				SaveConfig();
			}

			base.OnClosing (e);
		}

		public void SaveConfig()
		{
			Util.SaveProperty("Timeout", tc.Timeout);
			Util.SaveProperty("TerminalName", tc.TerminalName);
			// Enums are stored as ints and booleans as their text, matching the casts and "True"
			// comparisons in LoadConfig.
			Util.SaveProperty("NewLineType", (int)tc.NewLineType);
			Util.SaveProperty("CursorKeys", (int)tc.CursorKeys);
			Util.SaveProperty("KeysMode", (int)tc.KeysMode);
			Util.SaveProperty("HEKeysMode", (int)tc.HomeAndEndKeys);
			Util.SaveProperty("BackspaceKey", (int)tc.BackspaceKey);
			// WebName gives a name such as "iso-8859-1", which LoadConfig passes back to
			// Encoding.GetEncoding.
			Util.SaveProperty("Encoding", tc.Encoding.WebName);
			// AutoWrap is stored under the key CharWrapMode, and LoadConfig reads it from the same
			// key.
			Util.SaveProperty("CharWrapMode", tc.AutoWrap);
			Util.SaveProperty("LocalEcho", tc.LocalEcho);
			Util.SaveProperty("CursorColor", tc.NormalCursorColorIndex);
			Util.SaveProperty("BackColor", tc.BackColorIndex);
			Util.SaveProperty("ForeColor", tc.ForeColorIndex);
			Util.SaveProperty("Cursor", (int)tc.CursorStyles);
			Util.SaveProperty("AllowCopying", tc.AllowCopyingToClipboard);
			Util.SaveProperty("AllowPasting", tc.AllowPastingFromClipboard);
		}

		public void LoadConfig()
		{
			// These values override the designer's, because OnLoad runs after InitializeComponent.
			// For example, TerminalName becomes "sterm" and not "sshtc".
			tc.Timeout = Util.GetIntProperty("Timeout", 30 * 1000);
			tc.TerminalName = (string)Util.GetProperty("TerminalName", "sterm");
			tc.NewLineType = (TerminalNewLineType)Util.GetIntProperty("NewLineType", (int)TerminalNewLineType.Cr);
			tc.CursorKeys = (TerminalCursorKeys)Util.GetIntProperty("CursorKeys", (int)TerminalCursorKeys.Normal);
			tc.KeysMode = (TerminalKeysMode)Util.GetIntProperty("KeysMode", (int)TerminalKeysMode.UnixCentOS);
			tc.HomeAndEndKeys = (TerminalHomeAndEndKeys)Util.GetIntProperty("HEKeysMode", 0);
			tc.BackspaceKey = (TerminalBackspaceKey)Util.GetIntProperty("BackspaceKey", 0);
			// Saved as WebName and resolved by name again, so the stored text must be a name
			// GetEncoding accepts.
			tc.Encoding = System.Text.Encoding.GetEncoding((string)Util.GetProperty("Encoding", "iso-8859-1"));
			// Booleans are saved as bool text and read back by comparing with "True". Any other
			// stored text reads as false.
			tc.AutoWrap = (string)Util.GetProperty("CharWrapMode", "True") == "True";
			tc.LocalEcho = (string)Util.GetProperty("LocalEcho", "False") == "True";
			// These are index values. With nothing stored, the cursor gets 10 in place of the
			// designer's 0, the background 0 and the foreground 7.
			tc.NormalCursorColorIndex = Util.GetIntProperty("CursorColor", 10);
			tc.BackColorIndex = Util.GetIntProperty("BackColor", 0);
			tc.ForeColorIndex = Util.GetIntProperty("ForeColor", 7);
			tc.CursorStyles = (TerminalCursorStyles)Util.GetIntProperty("Cursor", 0);
			// bool.TrueString is "True", so this compares the same way as the lines above.
			tc.AllowCopyingToClipboard = (string)Util.GetProperty("AllowCopying", bool.TrueString) == bool.TrueString;
			tc.AllowPastingFromClipboard = (string)Util.GetProperty("AllowPasting", "True") == bool.TrueString;
		}
		

		private void EnableDialog( bool enable )
		{
			// Disabling the whole toolbar and the close button blocks new commands while a connect
			// or disconnect is pending.
			toolbar.Enabled = enable;
			Util.EnableCloseButton(this, enable);
		}

		/// <summary>
		/// Login and Logout are never visible together. Session-only buttons follow the Logout
		/// state.
		/// </summary>
		private void EnableLogin( bool enable )
		{
			tsbLogin.Visible = !enable;
			tsbLogout.Visible = enable;
			tsbCapture.Enabled = enable;
			tsbStart.Enabled = enable;
			tsbSendText.Enabled = enable;
			tsbPressKey.Enabled = enable;
		}

		private void SetStatus( string str )
		{
			toolStripStatusLabel.Text = str;
		}

		private void tsbLogin_Click(object sender, EventArgs e)
		{
			// Login receives _loginSettings, which Connect reads next; Cancel returns before any
			// connection is started.
			Login dialog = new Login(_loginSettings);
			if (dialog.ShowDialog()== DialogResult.Cancel)
			{
				// cancel the connection
				return;
			}
			Connect();
		}

		private void tsbLogout_Click(object sender, EventArgs e)
		{
			Disconnect();
		}

		private void tsbSettings_Click(object sender, EventArgs e)
		{
			Config c = new Config(tc);
			if (c.ShowDialog() == DialogResult.OK)
			{
				// Config edits tc directly, so only a redraw is needed here.
				tc.Invalidate();
			}
		}

		private void tsbCapture_Click(object sender, EventArgs e)
		{
			if (saveScreenDialog.ShowDialog() != DialogResult.OK)
				return;

			// Get File extension.
			string[] allfilterTypes = saveScreenDialog.Filter.Split('|');
			// FilterIndex is 1-based and Filter alternates description|pattern, so index 2 picks
			// element 3. Only the first pattern of a ";" list is used.
			string fileExt =  allfilterTypes[(2 * saveScreenDialog.FilterIndex-1)];
			// For a pattern list such as "*.jpeg;*.jpg", strExt becomes "*.jpeg".
			string[] strArr1 = fileExt.Split(new char[1] {';'});
			string strExt = strArr1[0];
			ScreenshotFileFormat  ext;
			// ToLower makes the match ignore case, so "*.PNG" still selects Png.
			switch (strExt.ToLower()) {
				case "*.bmp":
					ext = ScreenshotFileFormat.Bmp;
					break;
				case "*.gif":
					ext = ScreenshotFileFormat.Gif;
					break;
				case "*.html":
				case "*.htm":
					ext = ScreenshotFileFormat.Html;
					break;
				case "*.jpeg":
				case "*.jpg":
					ext = ScreenshotFileFormat.Jpeg;
					break;
				case "*.png":
					ext = ScreenshotFileFormat.Png;
					break;
				case "*.tiff":
				case "*.tif":
					ext = ScreenshotFileFormat.Tiff;
					break;
				case "*.ansi":
				case "*.ans":
					ext = ScreenshotFileFormat.Ansi;
					break;
				// Patterns not listed, such as "*.*", fall back to None.
				default:
					ext = ScreenshotFileFormat.None;
					break;
			}

			// The format comes from the selected filter, not from the typed file name, so a file
			// named x.png saved under "*.*" gets None.
			tc.Save(saveScreenDialog.FileName, ext);

		}

		private void tsbStart_Click(object sender, EventArgs e)
		{
			if (saveAniDialog.ShowDialog() != DialogResult.OK)
				return;

			string path = saveAniDialog.FileName;
			try 
			{
				// AppendText adds to an existing file. The dialog does not prompt on overwrite, so
				// choosing an old file extends it.
				tc.StartRecording(System.IO.File.AppendText(path));
			}
			catch (Exception ex)
			{
				// Any failure to open the file leaves Start and Stop unchanged, so no recording is
				// shown as running.
				MessageBox.Show(string.Format("Exception occurred: {0}", ex)); 
				return;
			}
			// Start and Stop swap only once recording has started.
			tsbStart.Visible = false;
			tsbStop.Visible = true;
		
		}
		private void StopRecorder()
		{
			// Called from the Stop button and from both disconnect paths, whether or not a
			// recording is running.
			tc.StopRecording( true );
		}
		private void tsbStop_Click(object sender, EventArgs e)
		{
			StopRecorder();
			tsbStart.Visible = true;
			tsbStop.Visible = false;
		}

		/// <summary>
		/// GetSize gives the pixel size of the requested grid. Adding the old gap between the
		/// client area and tc keeps room for the toolbar and status strip: with the designer's
		/// 736x461 form and 736x387 terminal, that gap is 74 pixels of height.
		/// </summary>
		private void tc_RemoteScreenResize(object sender, ScreenResizeRequestedEventArgs e)
		{
			// The form has a fixed border, so the window is resized to fit the columns and rows
			// the remote side asks for.
			ClientSize = tc.GetSize(e.Columns, e.Rows) + (ClientSize - tc.Size);
			tc.SetSize(e.Columns, e.Rows);
		}

		private void tsbSendText_Click(object sender, EventArgs e)
		{
			EnterText newForm = new EnterText();

			if(newForm.ShowDialog(this) == DialogResult.OK)
			{
				// The text is sent only on OK; Cancel discards it.
				tc.ConsoleSendText(newForm.TextToSend);
			}
		}

		/// Press control keys
		private void tsbPressKey_Click(object sender, System.EventArgs e)
		{
			PressKey newForm = new PressKey();

			if(newForm.ShowDialog(this) == DialogResult.OK)
			{
				tc.ConsolePressKey(newForm.Key);
			}
		}

		#region Windows Form Designer Code


		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
			this.statusStrip = new System.Windows.Forms.StatusStrip();
			this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.tsbLogin = new System.Windows.Forms.ToolStripButton();
			this.tsbLogout = new System.Windows.Forms.ToolStripButton();
			this.tsbSettings = new System.Windows.Forms.ToolStripButton();
			this.tsbCapture = new System.Windows.Forms.ToolStripButton();
			this.tsbStart = new System.Windows.Forms.ToolStripButton();
			this.tsbStop = new System.Windows.Forms.ToolStripButton();
			this.saveScreenDialog = new System.Windows.Forms.SaveFileDialog();
			this.saveAniDialog = new System.Windows.Forms.SaveFileDialog();
			this.toolbar = new System.Windows.Forms.ToolStrip();
			this.tsbSendText = new System.Windows.Forms.ToolStripButton();
			this.tsbPressKey = new System.Windows.Forms.ToolStripButton();
			this.tc = new ComponentPro.Net.Terminal.SshTerminalControl();
			this.statusStrip.SuspendLayout();
			this.toolbar.SuspendLayout();
			this.SuspendLayout();
			// 
			// statusStrip
			// 
			this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel});
			this.statusStrip.Location = new System.Drawing.Point(0, 439);
			this.statusStrip.Name = "statusStrip";
			this.statusStrip.Size = new System.Drawing.Size(736, 22);
			this.statusStrip.SizingGrip = false;
			this.statusStrip.TabIndex = 12;
			// 
			// toolStripStatusLabel
			// 
			this.toolStripStatusLabel.Name = "toolStripStatusLabel";
			this.toolStripStatusLabel.Size = new System.Drawing.Size(79, 17);
			this.toolStripStatusLabel.Text = "Not Connected";
			// 
			// tsbLogin
			// 
			this.tsbLogin.Image = ((System.Drawing.Image)(resources.GetObject("tsbLogin.Image")));
			this.tsbLogin.Name = "tsbLogin";
			this.tsbLogin.Size = new System.Drawing.Size(51, 49);
			this.tsbLogin.Text = "Connect";
			this.tsbLogin.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.tsbLogin.Click += new System.EventHandler(this.tsbLogin_Click);
			// 
			// tsbLogout
			// 
			this.tsbLogout.Image = ((System.Drawing.Image)(resources.GetObject("tsbLogout.Image")));
			this.tsbLogout.Name = "tsbLogout";
			this.tsbLogout.Size = new System.Drawing.Size(63, 49);
			this.tsbLogout.Text = "Disconnect";
			this.tsbLogout.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.tsbLogout.Visible = false;
			this.tsbLogout.Click += new System.EventHandler(this.tsbLogout_Click);
			// 
			// tsbSettings
			// 
			this.tsbSettings.Image = ((System.Drawing.Image)(resources.GetObject("tsbSettings.Image")));
			this.tsbSettings.Name = "tsbSettings";
			this.tsbSettings.Size = new System.Drawing.Size(50, 49);
			this.tsbSettings.Text = "Settings";
			this.tsbSettings.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.tsbSettings.Click += new System.EventHandler(this.tsbSettings_Click);
			// 
			// tsbCapture
			// 
			this.tsbCapture.Enabled = false;
			this.tsbCapture.Image = ((System.Drawing.Image)(resources.GetObject("tsbCapture.Image")));
			this.tsbCapture.Name = "tsbCapture";
			this.tsbCapture.Size = new System.Drawing.Size(86, 49);
			this.tsbCapture.Text = "Capture Screen";
			this.tsbCapture.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.tsbCapture.Click += new System.EventHandler(this.tsbCapture_Click);
			// 
			// tsbStart
			// 
			this.tsbStart.Enabled = false;
			this.tsbStart.Image = ((System.Drawing.Image)(resources.GetObject("tsbStart.Image")));
			this.tsbStart.Name = "tsbStart";
			this.tsbStart.Size = new System.Drawing.Size(86, 49);
			this.tsbStart.Text = "Start Recording";
			this.tsbStart.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.tsbStart.Click += new System.EventHandler(this.tsbStart_Click);
			// 
			// tsbStop
			// 
			this.tsbStop.Image = ((System.Drawing.Image)(resources.GetObject("tsbStop.Image")));
			this.tsbStop.Name = "tsbStop";
			this.tsbStop.Size = new System.Drawing.Size(84, 49);
			this.tsbStop.Text = "Stop Recording";
			this.tsbStop.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.tsbStop.Visible = false;
			this.tsbStop.Click += new System.EventHandler(this.tsbStop_Click);
			// 
			// saveScreenDialog
			// 
			this.saveScreenDialog.Filter = resources.GetString("saveScreenDialog.Filter");
			this.saveScreenDialog.RestoreDirectory = true;
			// 
			// saveAniDialog
			// 
			this.saveAniDialog.DefaultExt = "ans";
			this.saveAniDialog.Filter = "Ansi file (*.ans;*.ansi)|*.ans;*.ansi|All files (*.*)|*.*";
			this.saveAniDialog.OverwritePrompt = false;
			// 
			// toolbar
			// 
			this.toolbar.ImageScalingSize = new System.Drawing.Size(32, 32);
			this.toolbar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbLogin,
            this.tsbLogout,
            this.tsbSettings,
            this.tsbStart,
            this.tsbStop,
            this.tsbCapture,
            this.tsbSendText,
            this.tsbPressKey});
			this.toolbar.Location = new System.Drawing.Point(0, 0);
			this.toolbar.Name = "toolbar";
			this.toolbar.Size = new System.Drawing.Size(736, 52);
			this.toolbar.TabIndex = 1;
			// 
			// tsbSendText
			// 
			this.tsbSendText.Enabled = false;
			this.tsbSendText.Image = ((System.Drawing.Image)(resources.GetObject("tsbSendText.Image")));
			this.tsbSendText.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsbSendText.Name = "tsbSendText";
			this.tsbSendText.Size = new System.Drawing.Size(60, 49);
			this.tsbSendText.Text = "Send Text";
			this.tsbSendText.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.tsbSendText.Click += new System.EventHandler(this.tsbSendText_Click);
			// 
			// tsbPressKey
			// 
			this.tsbPressKey.Enabled = false;
			this.tsbPressKey.Image = ((System.Drawing.Image)(resources.GetObject("tsbPressKey.Image")));
			this.tsbPressKey.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tsbPressKey.Name = "tsbPressKey";
			this.tsbPressKey.Size = new System.Drawing.Size(58, 49);
			this.tsbPressKey.Text = "Press Key";
			this.tsbPressKey.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
			this.tsbPressKey.Click += new System.EventHandler(this.tsbPressKey_Click);
			// 
			// tc
			// 
			this.tc.BackColor = System.Drawing.Color.Magenta;
			this.tc.ColorScheme = ComponentPro.Net.Terminal.TerminalColorScheme.XTerm;
			this.tc.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.tc.CursorKeys = ComponentPro.Net.Terminal.TerminalCursorKeys.Normal;
			this.tc.CursorMouse = System.Windows.Forms.Cursors.Arrow;
			this.tc.CursorText = System.Windows.Forms.Cursors.IBeam;
			this.tc.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tc.KeysMode = ComponentPro.Net.Terminal.TerminalKeysMode.UnixCentOS;
			this.tc.Location = new System.Drawing.Point(0, 52);
			this.tc.Name = "tc";
			this.tc.NewLineType = ComponentPro.Net.Terminal.TerminalNewLineType.Cr;
			this.tc.NormalCursorColorIndex = 0;
			this.tc.Size = new System.Drawing.Size(736, 387);
			this.tc.TabIndex = 0;
			this.tc.TerminalName = "sshtc";
			this.tc.AuthenticateCompleted += new AsyncCompletedEventHandler(this.client_AuthenticateCompleted);
			this.tc.ScreenResizeRequested += new ComponentPro.Net.Terminal.ScreenResizeRequestedEventHandler(this.tc_RemoteScreenResize);
			this.tc.DisconnectCompleted += new AsyncCompletedEventHandler(this.client_DisconnectCompleted);
			this.tc.StateChanged += new ComponentPro.Net.Terminal.ShellSessionStateChangedEventHandler(this.client_StateChanged);
			this.tc.ConnectCompleted += new AsyncCompletedEventHandler(this.client_ConnectCompleted);
			// 
			// Main
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(736, 461);
			this.Controls.Add(this.tc);
			this.Controls.Add(this.toolbar);
			this.Controls.Add(this.statusStrip);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "Main";
			this.Text = "Ultimate SSH Client";
			this.statusStrip.ResumeLayout(false);
			this.statusStrip.PerformLayout();
			this.toolbar.ResumeLayout(false);
			this.toolbar.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// Connect to SSH server
		private void Connect() 
		{
			// _connected stays false until authentication succeeds.
			tc.Reset();
			_connected = false;

			// Configure Proxy
			WebProxyEx p = new WebProxyEx();
			// A proxy object is always assigned. It is only filled in when both a server name and
			// a positive port are set.
			tc.Proxy = p;
			if (_loginSettings.ProxyServer.Length > 0 && _loginSettings.ProxyPort>0)
			{
				// User, password and domain are copied as stored, even when they are empty.
				p.Server		= _loginSettings.ProxyServer;
				p.Port			= _loginSettings.ProxyPort;
				p.UserName		= _loginSettings.ProxyUser;
				p.Password		= _loginSettings.ProxyPassword;
				p.Domain		= _loginSettings.ProxyDomain;
				p.ProxyType		= _loginSettings.ProxyType;
				p.AuthenticationMethod = _loginSettings.ProxyMethod;
			}

			// Connect
			EnableDialog(false);
			SetStatus( string.Format("Connecting to {0}:{1}", _loginSettings.SshServer, _loginSettings.SshPort))     ;
			// Returns at once; the result arrives in client_ConnectCompleted, which goes on to
			// Authenticate.
			tc.ConnectAsync(_loginSettings.SshServer, _loginSettings.SshPort);
		}

		private void client_ConnectCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// A failed connect still calls Disconnect, so that DisconnectCompleted re-enables the
			// toolbar Connect disabled.
			if( e.Error != null ) 
			{
				Util.ShowError( e.Error );
				Disconnect();
				return;
			}

			Authenticate();
		}

		/// Authenticate
		private void Authenticate() 
		{
			// key stays null for password login, so AuthenticateAsync then receives only the user
			// name and password.
			SecureShellPrivateKey key = null;
			// A non-empty private key means a passphrase is asked for here, after the connection
			// is already open.
			if( !string.IsNullOrEmpty( _loginSettings.PrivateKey ) ) 
			{
				PasswordPrompt pwdPrompt = new PasswordPrompt();
				if( pwdPrompt.ShowDialog() == DialogResult.OK ) 
				{
					// Clear primary password if it is empty.
					if( _loginSettings.Password.Length == 0 ) 
					{
						// Set to null rather than left empty, so authentication uses the key
						// alone; SaveConfig writes null back as empty.
						_loginSettings.Password = null;
					}
					key = new SecureShellPrivateKey( _loginSettings.PrivateKey, pwdPrompt.Password );
				}
				else 
				{
					// The connection is already open, so cancelling must close it.
					MessageBox.Show( "Password has not been provided\r\nThe connection will be closed", "Login" );
					Disconnect();
					return;
				}
			}
			
			// Authenticate
			tc.AuthenticateAsync( _loginSettings.UserName, _loginSettings.Password, key );
		}

		private void SetAuthenticatedStatus() 
		{
			// The only place _connected becomes true, which is what OnClosing waits to see
			// cleared.
			_connected = true;
			SetStatus("Ready");
			EnableDialog(true);           
			EnableLogin(true);
		}

		private void client_AuthenticateCompleted( object sender, AsyncCompletedEventArgs e ) 
		{
			// As with a failed connect, the open connection is closed and the UI resets in
			// client_DisconnectCompleted.
			if( e.Error != null ) 
			{
				Util.ShowError( e.Error );
				Disconnect();
				return;
			}

			SetAuthenticatedStatus();
		}
 
		private void Disconnect() 
		{
			// Returns immediately; the UI reset waits for client_DisconnectCompleted.
			tc.DisconnectAsync();
		}
 

		private void SetDisconnectedStatus() 
		{
			EnableDialog(true);           
			EnableLogin(false);
			SetStatus( "Not Connected" );
			// Clearing _connected here ends the wait loop in OnClosing.
			_connected = false;
			StopRecorder();
		}

		private void client_DisconnectCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// The reset below runs on error and on success alike.
			if( e.Error != null ) 
			{
				Util.ShowError( e.Error );
			}
			SetDisconnectedStatus();
		}
	}
}
