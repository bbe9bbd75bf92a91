/*
 * A Windows Forms front end for an SCP client that connects, authenticates, and then creates
 * remote directories, uploads a file or a directory tree, and downloads a file. Login and general
 * settings are loaded in OnLoad, edited by the Login and Setting dialogs, and written back in
 * OnClosed. Every action disables the form (EnableDialog or EnableProgress), makes a blocking
 * client call on the UI thread, shows any error, and calls Disconnect when the client reports a
 * fatal error. The login button's text doubles as the connection state. _sessionKey and
 * _acceptedKeys decide whether a host key needs a prompt, and the Progress and Reconnecting
 * handlers pump messages so Abort stays clickable.
 */
using System;
using ComponentPro.IO;
using ComponentPro.Net;
using ComponentPro.Common;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ComponentPro.Diagnostics;
using FtpSftpSamples;
using SshShellTelnetSamples;

namespace ScpDemo {
    public class Main : Form {
        /// <summary>
        /// Set when InitializeComponent fails its license check; OnLoad then closes the form and
        /// OnClosed skips saving settings.
        /// </summary>
        private readonly bool _exception;
        /// <summary>
        /// Read by Connect and the host key prompt, passed by reference to the Login dialog, and
        /// saved in OnClosed, so dialog edits and the null password set in Connect persist.
        /// </summary>
        private LoginInfo _loginSettings;
        /// <summary>
        /// Supplies timeout and reconnection values; the timeout is in seconds and is multiplied by
        /// 1000 wherever it is applied.
        /// </summary>
        private SettingInfo _settings;
        /// <summary>
        /// The host key last accepted through the prompt since the latest Connect began; null means
        /// none yet.
        /// </summary>
        private string _sessionKey;
        /// <summary>
        /// Host keys marked "always accept", keyed by the key alone and not by server or port; the
        /// stored value is always true and only membership is tested.
        /// </summary>
        private readonly Hashtable _acceptedKeys = new Hashtable();

        public Main() {
            try {
                InitializeComponent();
            }
            catch (ComponentPro.Licensing.Sftp.UltimateLicenseException ex) {
                MessageBox.Show(ex.Message, "Error");
                _exception = true;
            }

            // Every trace level from the client is written to the log box.
            XTrace.Listeners.Add(new RichTextBoxTraceListener(txtLog));
            XTrace.Level = TraceEventType.Verbose;
        }

        /// <summary>
        /// Closing here after a failed license check returns before any settings load, so
        /// _loginSettings and _settings stay null.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            if (_exception) {
                Close();
                return;
            }
            _loginSettings = LoginInfo.LoadConfig();
            _settings = SettingInfo.LoadConfig();
        }

        protected override void OnClosed(EventArgs e) {
            // Disconnects only when a connection is open and no operation has the menu disabled.
            if (loginToolStripMenuItem.Enabled && loginToolStripMenuItem.Text == "Disconnect") {
                Disconnect();
            }
            // After a failed license check the settings were never loaded, so nothing is saved.
            if (!_exception) {
                _loginSettings.SaveConfig();
                _settings.SaveConfig();
            }
            base.OnClosed(e);
        }

        #region buttons and menus

        /// <summary>
        /// Order matters: the proxy and timeouts are set before client.Connect, the UI is locked
        /// before the blocking calls, and only a full success switches the button to "Disconnect".
        /// </summary>
        private void Connect() {
            try {
                // Cleared on every connect so acceptance from an earlier session does not skip the
                // prompt for a new server.
                _sessionKey = null;
                // Settings hold seconds and the client takes milliseconds, so 30 becomes 30000.
                client.Timeout = _settings.Timeout * 1000; //milliseconds
                client.ReconnectionMaxRetries = _settings.ReconnectionMaxRetries;
                client.ReconnectionFailureDelay = _settings.ReconnectionFailureDelay;
                // A fresh proxy is assigned on every connect. When the settings leave it blank,
                // the proxy from an earlier connection is not reused, and a WebProxyEx with no
                // server opens a direct socket.
                var proxy = new WebProxyEx();
                client.Proxy = proxy;

                // Both a server name and a positive port are needed. Otherwise the new proxy keeps
                // its defaults.
                if (_loginSettings.ProxyServer.Length > 0 && _loginSettings.ProxyPort > 0) {
                    proxy.Server = _loginSettings.ProxyServer;
                    proxy.Port = _loginSettings.ProxyPort;
                    proxy.UserName = _loginSettings.ProxyUser;
                    proxy.Password = _loginSettings.ProxyPassword;
                    proxy.Domain = _loginSettings.ProxyDomain;
                    proxy.ProxyType = _loginSettings.ProxyType;
                    proxy.AuthenticationMethod = _loginSettings.ProxyMethod;
                }

                // Tabs, menu and close button stay disabled while Connect blocks and any host key
                // dialog is open.
                EnableDialog(false);

                // Blocks the UI thread. During retries, client_Reconnecting pumps messages to keep
                // the form painted.
                client.Connect(_loginSettings.Server, _loginSettings.Port);

                if (String.IsNullOrEmpty(_loginSettings.PrivateKey)) {
                    // With no private key path set, only user name and password are sent.
                    client.Authenticate(_loginSettings.UserName, _loginSettings.Password);
                }
                else {
                    // Asks for the private key passphrase. Cancelling drops the half-open
                    // connection instead of trying without it.
                    var passwordPrompt = new PasswordPrompt();

                    if (passwordPrompt.ShowDialog() == DialogResult.OK) {
                        try {
                            // An empty password is passed as null for key authentication. This
                            // changes _loginSettings, which SaveConfig writes back on close.
                            if (_loginSettings.Password.Length == 0) _loginSettings.Password = null;

                            // The passphrase typed in the prompt unlocks the key file, and the
                            // password goes along with it, possibly as null.
                            client.Authenticate(_loginSettings.UserName, _loginSettings.Password,
                                new SecureShellPrivateKey(_loginSettings.PrivateKey, passwordPrompt.Password));
                        }
                        catch (Exception ex) {
                            // A key or authentication failure is handled here rather than by the
                            // outer catch, so Disconnect resets the UI instead of leaving a
                            // half-open session.
                            Util.ShowError(ex);
                            Disconnect();
                            return;
                        }
                    }
                    else {
                        MessageBox.Show("Password has not been provided\r\nThe connection will be closed", "Login");
                        Disconnect();
                        return;
                    }
                }

                // Only now do the tabs become usable and the button text switch, which later
                // handlers read as "connected".
                EnableDialog(true);
                loginToolStripMenuItem.Text = "Disconnect";
                loginToolStripMenuItem.Image = ScpClient.Properties.Resources.Disconnect;
            }
            catch (Exception ex) {
                Util.ShowError(ex);
                // After a failure the tabs stay disabled, but the menu and close button come back
                // so the user can retry. The menu text stays "Connect".
                tabControl.Enabled = false;
                EnableAppMenu(true);
                Util.EnableCloseButton(this, true);
            }
        }

        /// <summary>
        /// Can be called from any failure path, and also when nothing is connected, as in the
        /// cancelled-passphrase branch.
        /// </summary>
        private void Disconnect() {
            try {
                client.Disconnect();
            }
            catch (Exception ex) {
                Util.ShowError(ex);
            }

            // The UI is reset even when client.Disconnect throws, so the form always returns to
            // the disconnected state.
            EnableProgress(false);
            tabControl.Enabled = false;
            EnableAppMenu(true);
            Util.EnableCloseButton(this, true);
            loginToolStripMenuItem.Text = "Connect";
            // Restores the original Connect image under the same resource key InitializeComponent
            // uses.
            var resources = new ComponentResourceManager(typeof (Main));
            loginToolStripMenuItem.Image = ((Image) (resources.GetObject("loginToolStripMenuItem.Image")));
        }

        /// <summary>
        /// Enables or disables the dialog controls including the close button.
        /// </summary>
        /// <param name="enable"></param>
        private void EnableDialog(bool enable) {
            // All three parts toggle together; Util.EnableCloseButton also remembers the state so
            // a resize cannot re-enable the close item.
            tabControl.Enabled = enable;
            Util.EnableCloseButton(this, enable);
            EnableAppMenu(enable);
        }

        /// <summary>
        /// Progress mode and dialog mode are opposites: enabling progress locks the tabs, menu and
        /// close button. Both bars restart at 0.
        /// </summary>
        private void EnableProgress(bool enable) {
            btnAbort.Enabled = enable;
            progressBar.Enabled = enable;
            progressBar.Value = 0;
            progressBarTotal.Enabled = enable;
            progressBarTotal.Value = 0;
            EnableDialog(!enable);
        }

        /// <summary>
        /// Covers the Connect/Disconnect and Settings buttons; Abort is handled separately by
        /// EnableProgress.
        /// </summary>
        private void EnableAppMenu(bool enable) {
            loginToolStripMenuItem.Enabled = enable;
            settingsToolStripMenuItem.Enabled = enable;
        }

        /// <summary>
        /// The check uses the trimmed text, but the untrimmed text is sent. For example, "  " is
        /// rejected while " logs " is created with its spaces.
        /// </summary>
        private void btnMakeDir_Click(object sender, EventArgs e) {
            if (txtMakeDir.Text.Trim().Length == 0) {
                MessageBox.Show("Directory name cannot be empty", "SCP Demo");
                return;
            }

            EnableDialog(false);
            try {
                client.CreateDirectory(txtMakeDir.Text);
            }
            catch (Exception ex) {
                Util.ShowError(ex);
                // Only a fatal error drops the link. Disconnect already resets the UI, so the
                // return skips re-enabling tabs on a closed connection.
                if (client.EncounteredFatalError) {
                    Disconnect();
                    return;
                }
            }
            EnableDialog(true);
        }

        /// <summary>
        /// No text check here: an empty txtUploadFile combines with the file name alone, so
        /// "C:\a\b.txt" becomes "b.txt".
        /// </summary>
        private void btnUploadFile_Click(object sender, EventArgs e) {
            // Progress mode starts before the file dialog, so a cancelled dialog still reaches
            // EnableProgress(false).
            EnableProgress(true);
            try {
                var dlg = new OpenFileDialog();
                dlg.Title = "Select a file to upload";
                dlg.Filter = "All files|*.*";
                dlg.FilterIndex = 1;

                if (dlg.ShowDialog() == DialogResult.OK) {
                    // The uploaded file keeps its local name under the remote directory typed in
                    // txtUploadFile.
                    client.UploadFile(dlg.FileName, FileSystemPath.Combine(txtUploadFile.Text, Path.GetFileName(dlg.FileName)));
                }
            }
            catch (Exception ex) {
                Util.ShowError(ex);
                if (client.EncounteredFatalError) {
                    Disconnect();
                    return;
                }
            }
            EnableProgress(false);
        }

        /// <summary>
        /// The dialog starts at the typed path, and cancelling leaves the text box unchanged.
        /// </summary>
        private void btnLocalDirBrowse_Click(object sender, EventArgs e) {
            var dlg = new FolderBrowserDialog();
            dlg.SelectedPath = txtLocalDir.Text;
            dlg.Description = "Select local directory";

            if (dlg.ShowDialog() == DialogResult.OK) {
                txtLocalDir.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// Both checks run before progress mode, so a rejected input never locks the form.
        /// </summary>
        private void btnUploadFiles_Click(object sender, EventArgs e) {
            if (txtLocalDir.Text.Trim().Length == 0) {
                MessageBox.Show("Local directory path cannot be empty", "SCP Client Demo", MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
                return;
            }

            if (txtSearchPattern.Text.Trim().Length == 0) {
                MessageBox.Show("Search pattern cannot be empty", "SCP Client Demo", MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
                return;
            }

            EnableProgress(true);
            try {
                // Existing remote files and symlinks are skipped. Only names matching the search
                // pattern are sent, and subfolders only when Recursive is checked.
                var options = new TransferOptions(
                    true,
                    chkRecursive.Checked ? RecursionMode.Enabled : RecursionMode.Disabled,
                    true,
                    new NameSearchCondition(txtSearchPattern.Text),
                    FileExistsResolveAction.Skip,
                    SymlinksResolveAction.Skip);

                // An empty txtRemoteDir is passed through as is; no check is made on it.
                client.UploadFiles(txtLocalDir.Text, txtRemoteDir.Text,
                    options);
            }
            catch (Exception ex) {
                Util.ShowError(ex);
                if (client.EncounteredFatalError) {
                    Disconnect();
                    return;
                }
            }
            EnableProgress(false);
        }

        /// <summary>
        /// The remote path is checked before the save dialog, and progress mode starts before it so
        /// a cancel still ends in EnableProgress(false).
        /// </summary>
        private void btnDownload_Click(object sender, EventArgs e) {
            if (txtRemote.Text.Trim().Length == 0) {
                MessageBox.Show("Remote file path cannot be empty", "SCP Client Demo", MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
                return;
            }
            EnableProgress(true);
            try {
                var dlg = new SaveFileDialog();
                dlg.Title = "Save remote file as";
                dlg.Filter = "All files|*.*";
                dlg.FilterIndex = 1;

                if (dlg.ShowDialog() == DialogResult.OK) {
                    client.DownloadFile(txtRemote.Text, dlg.FileName);
                }
            }
            catch (Exception ex) {
                Util.ShowError(ex);
                if (client.EncounteredFatalError) {
                    Disconnect();
                    return;
                }
            }

            EnableProgress(false);
        }

        /// <summary>
        /// Only enabled in progress mode. The click is processed during DoEvents inside
        /// client_Progress while the transfer call is still running, and the transfer's own handler
        /// restores the UI afterwards.
        /// </summary>
        private void btnAbort_Click(object sender, EventArgs e) {
            client.Cancel();
        }

        /// <summary>
        /// Only the Login dialog's OK result leads to Connect; cancelling changes nothing.
        /// </summary>
        private void loginToolStripMenuItem_Click(object sender, EventArgs e) {
            // The button text is the connection state: "Connect" means disconnected.
            if (loginToolStripMenuItem.Text == "Connect") {
                var login = new Login(_loginSettings);
                if (login.ShowDialog() == DialogResult.Cancel) {
                    return;
                }
                // The log is cleared only after the Login dialog is accepted, so a cancelled login
                // keeps the previous log.
                txtLog.Clear();
                Connect();
            }
            else {
                Disconnect();
            }
        }

        /// <summary>
        /// The Setting dialog edits _settings in place, so even values not applied here are saved
        /// on close.
        /// </summary>
        private void settingsToolStripMenuItem_Click(object sender, EventArgs e) {
            var setting = new Setting(_settings);
            if (setting.ShowDialog() == DialogResult.OK) {
                // Only the timeout is applied at once. The reconnection settings take effect at
                // the next Connect.
                client.Timeout = _settings.Timeout * 1000; //milliseconds
            }
        }
        #endregion

        #region client events
        /// <summary>
        /// The cast truncates, so 57.9 percent shows as 57.
        /// </summary>
        private void client_Progress(object sender, FileSystemProgressEventArgs e) {
            // The bars keep their default 0 to 100 range, so the percentages are used directly.
            progressBar.Value = (int)e.Percentage;
            progressBarTotal.Value = (int)e.TotalPercentage;
            // Transfers run on the UI thread. Pumping messages here keeps the form painting and
            // lets an Abort click reach client.Cancel mid-transfer.
            Application.DoEvents();
        }

        /// <summary>
        /// Runs during client.Connect and any reconnect, on the UI thread, so the modal prompt
        /// blocks the connection until answered.
        /// </summary>
        private void client_HostKeyVerifying(object sender, HostKeyVerifyingEventArgs e) {
            var receivedKey = e.HostKey;
            // A key is accepted without prompting if the user marked it "always accept" earlier in
            // this run, or if the same key was already accepted during the current Connect call, so
            // later checks of it in the same session, such as reconnects, do not prompt again.
            if (_acceptedKeys.ContainsKey(receivedKey) || receivedKey == _sessionKey) {
                e.Accept = true;
            }
            else {
                // The prompt shows the configured server and port, not an address reported by the
                // client.
                var promptForKey = new UnknownHostKey(_loginSettings.Server, _loginSettings.Port, receivedKey);
                if (promptForKey.ShowDialog() == DialogResult.OK) {
                    if (promptForKey.AlwaysAccept) {
                        // Keys kept here last only for the life of the form. Add cannot meet a
                        // duplicate because ContainsKey was checked above.
                        _acceptedKeys.Add(receivedKey, true);
                    }
                    e.Accept = true;
                    // Accepting once, even without "always accept", skips the prompt for the same
                    // key until the next Connect clears _sessionKey.
                    _sessionKey = receivedKey;
                }
            }
        }

        /// <summary>
        /// Only pumps messages; the retry count and delay were set in Connect.
        /// </summary>
        private void client_Reconnecting(object sender, ReconnectingEventArgs e) {
            // Keeps the form responsive while the client waits between reconnection attempts.
            Application.DoEvents();
        }
        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Disposes resources used by the form.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            // client was created with the components container, so disposing the form disposes the
            // client too.
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        IContainer components;
        private ToolStripButton loginToolStripMenuItem;
        private ToolStripButton settingsToolStripMenuItem;
        private ToolStripButton btnAbort;
        private ProgressBar progressBar;
        public RichTextBox txtLog;
        private TextBox txtRemote;
        private Label lblRemote;
        private Button btnDownload;
        private Button btnUploadFile;
        private TextBox txtUploadFile;
        private Label lblUploadFile;
        private Button btnMakeDir;
        private TextBox txtMakeDir;
        private Label lblMakeDir;
        private TextBox txtLocalDir;
        private Label lblLocalDir;
        private TextBox txtRemoteDir;
        private Label lblUploadFiles;
        private Button btnUploadFiles;
        private TextBox txtSearchPattern;
        private Label lblPattern;
        private Button btnLocalDirBrowse;
        /// <summary>
        /// Built in InitializeComponent inside components, with its host key, progress and
        /// reconnecting handlers attached there.
        /// </summary>
        private Scp client;
        private CheckBox chkRecursive;
        private ProgressBar progressBarTotal;
        private TabControl tabControl;
        private TabPage tabPageUploadDir;
        private TabPage tabPageMkDir;
        private TabPage tabPageUploadFile;
        private TabPage tabPageDownloadFile;
        private ToolStrip toolbarButton;
        /// <summary>
        /// Lays out the form and wires events. The tabs and Abort start disabled and the button
        /// reads "Connect", which matches the disconnected state that Disconnect later restores.
        /// </summary>
        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof (Main));
            var secureShellConfig1 = new ComponentPro.Net.SecureShellConfig();
            tabControl = new System.Windows.Forms.TabControl();
            tabPageMkDir = new System.Windows.Forms.TabPage();
            btnMakeDir = new System.Windows.Forms.Button();
            lblMakeDir = new System.Windows.Forms.Label();
            txtMakeDir = new System.Windows.Forms.TextBox();
            tabPageUploadFile = new System.Windows.Forms.TabPage();
            txtUploadFile = new System.Windows.Forms.TextBox();
            lblUploadFile = new System.Windows.Forms.Label();
            btnUploadFile = new System.Windows.Forms.Button();
            tabPageUploadDir = new System.Windows.Forms.TabPage();
            chkRecursive = new System.Windows.Forms.CheckBox();
            txtRemoteDir = new System.Windows.Forms.TextBox();
            btnLocalDirBrowse = new System.Windows.Forms.Button();
            btnUploadFiles = new System.Windows.Forms.Button();
            txtSearchPattern = new System.Windows.Forms.TextBox();
            lblUploadFiles = new System.Windows.Forms.Label();
            lblPattern = new System.Windows.Forms.Label();
            lblLocalDir = new System.Windows.Forms.Label();
            txtLocalDir = new System.Windows.Forms.TextBox();
            tabPageDownloadFile = new System.Windows.Forms.TabPage();
            btnDownload = new System.Windows.Forms.Button();
            txtRemote = new System.Windows.Forms.TextBox();
            lblRemote = new System.Windows.Forms.Label();
            progressBarTotal = new System.Windows.Forms.ProgressBar();
            progressBar = new System.Windows.Forms.ProgressBar();
            txtLog = new System.Windows.Forms.RichTextBox();
            loginToolStripMenuItem = new System.Windows.Forms.ToolStripButton();
            settingsToolStripMenuItem = new System.Windows.Forms.ToolStripButton();
            btnAbort = new System.Windows.Forms.ToolStripButton();
            client = new ComponentPro.Net.Scp(components);
            toolbarButton = new System.Windows.Forms.ToolStrip();
            tabControl.SuspendLayout();
            tabPageMkDir.SuspendLayout();
            tabPageUploadFile.SuspendLayout();
            tabPageUploadDir.SuspendLayout();
            tabPageDownloadFile.SuspendLayout();
            toolbarButton.SuspendLayout();
            SuspendLayout();
            // 
            // tabControl
            // 
            tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)
            (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            tabControl.Controls.Add(tabPageMkDir);
            tabControl.Controls.Add(tabPageUploadFile);
            tabControl.Controls.Add(tabPageUploadDir);
            tabControl.Controls.Add(tabPageDownloadFile);
            tabControl.Enabled = false;
            tabControl.Location = new System.Drawing.Point(8, 50);
            tabControl.Name = "tabControl";
            tabControl.SelectedIndex = 0;
            tabControl.Size = new System.Drawing.Size(551, 115);
            tabControl.TabIndex = 64;
            tabControl.Text = "tabControl";
            // 
            // tabPageMkDir
            // 
            tabPageMkDir.Controls.Add(btnMakeDir);
            tabPageMkDir.Controls.Add(lblMakeDir);
            tabPageMkDir.Controls.Add(txtMakeDir);
            tabPageMkDir.Location = new System.Drawing.Point(4, 22);
            tabPageMkDir.Name = "tabPageMkDir";
            tabPageMkDir.Size = new System.Drawing.Size(543, 89);
            tabPageMkDir.TabIndex = 0;
            tabPageMkDir.Text = "Make Dir";
            // 
            // btnMakeDir
            // 
            btnMakeDir.Location = new System.Drawing.Point(437, 12);
            btnMakeDir.Name = "btnMakeDir";
            btnMakeDir.Size = new System.Drawing.Size(99, 21);
            btnMakeDir.TabIndex = 2;
            btnMakeDir.Text = "Make directory";
            btnMakeDir.Click += btnMakeDir_Click;
            // 
            // lblMakeDir
            // 
            lblMakeDir.Location = new System.Drawing.Point(8, 17);
            lblMakeDir.Name = "lblMakeDir";
            lblMakeDir.Size = new System.Drawing.Size(63, 13);
            lblMakeDir.TabIndex = 57;
            lblMakeDir.Text = "Remote Dir:";
            // 
            // txtMakeDir
            // 
            txtMakeDir.Location = new System.Drawing.Point(82, 12);
            txtMakeDir.Name = "txtMakeDir";
            txtMakeDir.Size = new System.Drawing.Size(349, 20);
            txtMakeDir.TabIndex = 1;
            // 
            // tabPageUploadFile
            // 
            tabPageUploadFile.Controls.Add(txtUploadFile);
            tabPageUploadFile.Controls.Add(lblUploadFile);
            tabPageUploadFile.Controls.Add(btnUploadFile);
            tabPageUploadFile.Location = new System.Drawing.Point(4, 22);
            tabPageUploadFile.Name = "tabPageUploadFile";
            tabPageUploadFile.Size = new System.Drawing.Size(543, 89);
            tabPageUploadFile.TabIndex = 1;
            tabPageUploadFile.Text = "Upload File";
            // 
            // txtUploadFile
            // 
            txtUploadFile.Location = new System.Drawing.Point(97, 13);
            txtUploadFile.Name = "txtUploadFile";
            txtUploadFile.Size = new System.Drawing.Size(437, 20);
            txtUploadFile.TabIndex = 3;
            // 
            // lblUploadFile
            // 
            lblUploadFile.Location = new System.Drawing.Point(7, 18);
            lblUploadFile.Name = "lblUploadFile";
            lblUploadFile.Size = new System.Drawing.Size(63, 13);
            lblUploadFile.TabIndex = 54;
            lblUploadFile.Text = "Remote Dir:";
            // 
            // btnUploadFile
            // 
            btnUploadFile.Location = new System.Drawing.Point(97, 41);
            btnUploadFile.Name = "btnUploadFile";
            btnUploadFile.Size = new System.Drawing.Size(99, 21);
            btnUploadFile.TabIndex = 4;
            btnUploadFile.Text = "Upload a file...";
            btnUploadFile.Click += btnUploadFile_Click;
            // 
            // tabPageUploadDir
            // 
            tabPageUploadDir.Controls.Add(chkRecursive);
            tabPageUploadDir.Controls.Add(txtRemoteDir);
            tabPageUploadDir.Controls.Add(btnLocalDirBrowse);
            tabPageUploadDir.Controls.Add(btnUploadFiles);
            tabPageUploadDir.Controls.Add(txtSearchPattern);
            tabPageUploadDir.Controls.Add(lblUploadFiles);
            tabPageUploadDir.Controls.Add(lblPattern);
            tabPageUploadDir.Controls.Add(lblLocalDir);
            tabPageUploadDir.Controls.Add(txtLocalDir);
            tabPageUploadDir.Location = new System.Drawing.Point(4, 22);
            tabPageUploadDir.Name = "tabPageUploadDir";
            tabPageUploadDir.Size = new System.Drawing.Size(543, 89);
            tabPageUploadDir.TabIndex = 2;
            tabPageUploadDir.Text = "Upload Directory";
            // 
            // chkRecursive
            // 
            chkRecursive.Location = new System.Drawing.Point(256, 57);
            chkRecursive.Name = "chkRecursive";
            chkRecursive.Size = new System.Drawing.Size(74, 26);
            chkRecursive.TabIndex = 60;
            chkRecursive.Text = "Recursive";
            // 
            // txtRemoteDir
            // 
            txtRemoteDir.Location = new System.Drawing.Point(100, 8);
            txtRemoteDir.Name = "txtRemoteDir";
            txtRemoteDir.Size = new System.Drawing.Size(436, 20);
            txtRemoteDir.TabIndex = 5;
            // 
            // btnLocalDirBrowse
            // 
            btnLocalDirBrowse.Location = new System.Drawing.Point(510, 34);
            btnLocalDirBrowse.Name = "btnLocalDirBrowse";
            btnLocalDirBrowse.Size = new System.Drawing.Size(26, 20);
            btnLocalDirBrowse.TabIndex = 7;
            btnLocalDirBrowse.Text = "...";
            btnLocalDirBrowse.Click += btnLocalDirBrowse_Click;
            // 
            // btnUploadFiles
            // 
            btnUploadFiles.Location = new System.Drawing.Point(437, 59);
            btnUploadFiles.Name = "btnUploadFiles";
            btnUploadFiles.Size = new System.Drawing.Size(99, 21);
            btnUploadFiles.TabIndex = 9;
            btnUploadFiles.Text = "Upload directory";
            btnUploadFiles.Click += btnUploadFiles_Click;
            // 
            // txtSearchPattern
            // 
            txtSearchPattern.Location = new System.Drawing.Point(100, 60);
            txtSearchPattern.Name = "txtSearchPattern";
            txtSearchPattern.Size = new System.Drawing.Size(143, 20);
            txtSearchPattern.TabIndex = 8;
            txtSearchPattern.Text = "*.*";
            // 
            // lblUploadFiles
            // 
            lblUploadFiles.Location = new System.Drawing.Point(8, 10);
            lblUploadFiles.Name = "lblUploadFiles";
            lblUploadFiles.Size = new System.Drawing.Size(63, 13);
            lblUploadFiles.TabIndex = 54;
            lblUploadFiles.Text = "Remote Dir:";
            // 
            // lblPattern
            // 
            lblPattern.Location = new System.Drawing.Point(8, 62);
            lblPattern.Name = "lblPattern";
            lblPattern.Size = new System.Drawing.Size(81, 13);
            lblPattern.TabIndex = 59;
            lblPattern.Text = "Search Pattern:";
            // 
            // lblLocalDir
            // 
            lblLocalDir.Location = new System.Drawing.Point(8, 36);
            lblLocalDir.Name = "lblLocalDir";
            lblLocalDir.Size = new System.Drawing.Size(52, 13);
            lblLocalDir.TabIndex = 57;
            lblLocalDir.Text = "Local Dir:";
            // 
            // txtLocalDir
            // 
            txtLocalDir.Location = new System.Drawing.Point(100, 34);
            txtLocalDir.Name = "txtLocalDir";
            txtLocalDir.Size = new System.Drawing.Size(406, 20);
            txtLocalDir.TabIndex = 6;
            // 
            // tabPageDownloadFile
            // 
            tabPageDownloadFile.Controls.Add(btnDownload);
            tabPageDownloadFile.Controls.Add(txtRemote);
            tabPageDownloadFile.Controls.Add(lblRemote);
            tabPageDownloadFile.Location = new System.Drawing.Point(4, 22);
            tabPageDownloadFile.Name = "tabPageDownloadFile";
            tabPageDownloadFile.Size = new System.Drawing.Size(543, 89);
            tabPageDownloadFile.TabIndex = 3;
            tabPageDownloadFile.Text = "Download File";
            // 
            // btnDownload
            // 
            btnDownload.Location = new System.Drawing.Point(98, 41);
            btnDownload.Name = "btnDownload";
            btnDownload.Size = new System.Drawing.Size(99, 21);
            btnDownload.TabIndex = 11;
            btnDownload.Text = "Download";
            btnDownload.Click += btnDownload_Click;
            // 
            // txtRemote
            // 
            txtRemote.Location = new System.Drawing.Point(98, 12);
            txtRemote.Name = "txtRemote";
            txtRemote.Size = new System.Drawing.Size(437, 20);
            txtRemote.TabIndex = 10;
            // 
            // lblRemote
            // 
            lblRemote.Location = new System.Drawing.Point(6, 14);
            lblRemote.Name = "lblRemote";
            lblRemote.Size = new System.Drawing.Size(66, 13);
            lblRemote.TabIndex = 51;
            lblRemote.Text = "Remote File:";
            // 
            // progressBarTotal
            // 
            progressBarTotal.Anchor = ((System.Windows.Forms.AnchorStyles)
            (((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            progressBarTotal.Location = new System.Drawing.Point(9, 434);
            progressBarTotal.Name = "progressBarTotal";
            progressBarTotal.Size = new System.Drawing.Size(550, 12);
            progressBarTotal.TabIndex = 63;
            // 
            // progressBar
            // 
            progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)
            (((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            progressBar.Location = new System.Drawing.Point(9, 420);
            progressBar.Name = "progressBar";
            progressBar.Size = new System.Drawing.Size(550, 12);
            progressBar.TabIndex = 26;
            // 
            // txtLog
            // 
            txtLog.Anchor = ((System.Windows.Forms.AnchorStyles)
            (((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right))));
            txtLog.BackColor = System.Drawing.Color.Black;
            txtLog.Cursor = System.Windows.Forms.Cursors.IBeam;
            txtLog.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            txtLog.ForeColor = System.Drawing.Color.Silver;
            txtLog.Location = new System.Drawing.Point(8, 171);
            txtLog.MaxLength = 0;
            txtLog.Name = "txtLog";
            txtLog.ReadOnly = true;
            txtLog.RightToLeft = System.Windows.Forms.RightToLeft.No;
            txtLog.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            txtLog.Size = new System.Drawing.Size(552, 246);
            txtLog.TabIndex = 20;
            txtLog.Text = "";
            // 
            // loginToolStripMenuItem
            // 
            loginToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("loginToolStripMenuItem.Image")));
            loginToolStripMenuItem.Name = "loginToolStripMenuItem";
            loginToolStripMenuItem.Size = new System.Drawing.Size(83, 36);
            loginToolStripMenuItem.Text = "Connect";
            loginToolStripMenuItem.Click += loginToolStripMenuItem_Click;
            // 
            // settingsToolStripMenuItem
            // 
            settingsToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("settingsToolStripMenuItem.Image")));
            settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            settingsToolStripMenuItem.Size = new System.Drawing.Size(82, 36);
            settingsToolStripMenuItem.Text = "Settings";
            settingsToolStripMenuItem.Click += settingsToolStripMenuItem_Click;
            // 
            // btnAbort
            // 
            btnAbort.Enabled = false;
            btnAbort.Image = ((System.Drawing.Image)(resources.GetObject("btnAbort.Image")));
            btnAbort.Name = "btnAbort";
            btnAbort.Size = new System.Drawing.Size(70, 36);
            btnAbort.Text = "Abort";
            btnAbort.Click += btnAbort_Click;
            // 
            // client
            // 
            client.Config = secureShellConfig1;
            client.HostKeyVerifying += client_HostKeyVerifying;
            client.Progress += client_Progress;
            client.Reconnecting += client_Reconnecting;
            // 
            // toolbarButton
            // 
            toolbarButton.ImageScalingSize = new System.Drawing.Size(32, 32);
            toolbarButton.Items.AddRange(new ToolStripItem[] { loginToolStripMenuItem, settingsToolStripMenuItem, btnAbort });
            toolbarButton.Location = new System.Drawing.Point(0, 0);
            toolbarButton.Name = "toolbarButton";
            toolbarButton.Size = new System.Drawing.Size(567, 39);
            toolbarButton.TabIndex = 65;
            // 
            // Main
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(567, 454);
            Controls.Add(tabControl);
            Controls.Add(progressBarTotal);
            Controls.Add(progressBar);
            Controls.Add(txtLog);
            Controls.Add(toolbarButton);
            MinimumSize = new System.Drawing.Size(575, 323);
            Name = "Main";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "SSH SCP Client Demo";
            tabControl.ResumeLayout(false);
            tabPageMkDir.ResumeLayout(false);
            tabPageMkDir.PerformLayout();
            tabPageUploadFile.ResumeLayout(false);
            tabPageUploadFile.PerformLayout();
            tabPageUploadDir.ResumeLayout(false);
            tabPageUploadDir.PerformLayout();
            tabPageDownloadFile.ResumeLayout(false);
            tabPageDownloadFile.PerformLayout();
            toolbarButton.ResumeLayout(false);
            toolbarButton.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion

    }
}
