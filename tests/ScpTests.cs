/*
 * Tests the SCP window and its client against the local sshd, calling the form's private handlers
 * through reflection on the UI thread. The constructor builds the form and a fresh local temp
 * folder containing an empty sub folder. It also recreates an empty remote t-scp folder and swaps
 * in known login and settings objects. Click runs a handler while a timer answers each modal
 * dialog it opens: the dialog is recorded in _shown, passed to _answer, and closed with the button
 * whose DialogResult matches. Shell checks and prepares the remote side over a separate SSH
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ComponentPro.IO;
using ComponentPro.Net;
using ScpDemo;
using Xunit;

/// <summary>
/// The SCP window through its own handlers, and its client, against the local sshd. Remote files
/// go under ~tester/t-scp.
/// </summary>
public class ScpTests : IDisposable
{
    const string Dir = "t-scp";
    /// <summary>
    /// Each test instance gets its own uniquely named folder, so runs never share local files.
    /// </summary>
    readonly string _local = Path.Combine(Path.GetTempPath(), "t-scp-" + Guid.NewGuid().ToString("N"));
    ScpDemo.Main _form;
    // What each dialog the form opened showed: a message box's text, else the dialog's class.
    readonly List<string> _shown = new List<string>();
    // Fills a dialog the form opened and says which button to press.
    Func<Form, DialogResult> _answer = dialog => DialogResult.OK;

    public ScpTests()
    {
        Local.OnUiThread(delegate
        {
            _form = new ScpDemo.Main();
            Directory.CreateDirectory(Path.Combine(_local, "sub"));
            // Any remote folder left over from an earlier run is deleted before the folder is made
            // again.
            Shell("rm -rf " + Dir + "; mkdir " + Dir);
            // Replacing the form's settings objects fixes the server, password login and a 30 s
            // timeout for every test.
            Set("_loginSettings", new LoginInfo { Server = Local.Host, Port = 22, UserName = Local.User, Password = Local.Password, PrivateKey = "", ProxyServer = "" });
            Set("_settings", new SettingInfo { Timeout = 30 });
        });
    }

    public void Dispose()
    {
        Local.OnUiThread(delegate
        {
            Client.Disconnect();
            _form.Dispose();
            Directory.Delete(_local, true);
            // The remote folder is removed over the separate Shell connection, whatever state the
            // client was left in.
            Shell("rm -rf " + Dir);
        });
    }

    Scp Client { get { return Get<Scp>("client"); } }
    /// <summary>
    /// Its Text switches between Connect and Disconnect, and the tests read it as the login state.
    /// </summary>
    ToolStripButton Menu { get { return Get<ToolStripButton>("loginToolStripMenuItem"); } }
    LoginInfo Login { get { return Get<LoginInfo>("_loginSettings"); } }

    /// <summary>
    /// Get also searches public fields, while Set searches only non-public ones.
    /// </summary>
    T Get<T>(string field) { return (T)typeof(ScpDemo.Main).GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(_form); }
    void Set(string field, object value) { typeof(ScpDemo.Main).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_form, value); }

    /// <summary>Runs a method of the form, answering each dialog it opens.</summary>
    void Click(string handler, EventArgs e = null)
    {
        // The message box form is an internal WinForms type. Its msgbox_text field holds the text
        // the box showed.
        FieldInfo message = typeof(Form).Assembly.GetType("System.Windows.Forms.MessageBox+MessageBoxForm")
            .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        // Each Click gets a new timer. It ticks only while the handler's modal loop processes
        // messages.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate
        {
            // Only a visible modal form without a result yet is answered, so a dialog that is
            // already closing is not recorded twice.
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && f.DialogResult == DialogResult.None);
            if (dialog == null)
                return;
            // A message box is recorded by its text, and any other dialog by its class name, for
            // example Login or UnknownHostKey.
            _shown.Add(message.DeclaringType.IsInstanceOfType(dialog) ? (string)message.GetValue(dialog) : dialog.GetType().Name);
            DialogResult result = _answer(dialog);
            // A matching button is clicked so the dialog's own click code runs. Without one,
            // setting DialogResult closes the modal form directly.
            Button button = dialog.Controls.OfType<Button>().FirstOrDefault(b => b.DialogResult == result);
            if (button != null)
                button.PerformClick();
            else
                dialog.DialogResult = result;
        };
        timer.Start();
        try
        {
            MethodInfo method = typeof(ScpDemo.Main).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance);
            // Handlers that take parameters get a null sender and the given args, so client event
            // handlers can receive real event data. Parameterless methods are invoked with no
            // arguments.
            method.Invoke(_form, method.GetParameters().Length == 0 ? null : new object[] { null, e ?? EventArgs.Empty });
        }
        finally
        {
            // Disposing the timer stops it, so it cannot answer a dialog opened later.
            timer.Dispose();
        }
    }

    void Connect()
    {
        Click("loginToolStripMenuItem_Click");
        Assert.Equal("Disconnect", Menu.Text);
        // Connect first confirms the login worked, then empties _shown so each test sees only its
        // own dialogs.
        _shown.Clear();
    }

    static string Shell(string command)
    {
        using (var ssh = new Renci.SshNet.SshClient(Local.Host, Local.User, Local.Password))
        {
            ssh.Connect();
            // This returns standard output only. For example, "test -d x && echo yes" gives
            // "yes\n" when x is a directory and "" when it is not.
            return ssh.RunCommand(command).Result;
        }
    }

    string MakeLocal(string name, string text)
    {
        string path = Path.Combine(_local, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ConnectsWithPasswordLogsAndDisconnectsAndAlwaysAcceptSkipsThePrompt()
    {
        Local.OnUiThread(delegate
        {
            // Every checkbox on every dialog is ticked, which includes the host key dialog's
            // option to always accept.
            _answer = dialog =>
            {
                foreach (CheckBox always in dialog.Controls.OfType<CheckBox>())
                    always.Checked = true;
                return DialogResult.OK;
            };
            Click("loginToolStripMenuItem_Click");
            // The first connect shows the login dialog and then the unknown host key prompt.
            Assert.Equal(new[] { "Login", "UnknownHostKey" }, _shown);
            Assert.Equal("Disconnect", Menu.Text);
            Assert.True(Get<TabControl>("tabControl").Enabled);
            Assert.Contains("Information SCP: Logged in.", Get<RichTextBox>("txtLog").Text);

            Click("loginToolStripMenuItem_Click");
            Assert.Equal("Connect", Menu.Text);
            Assert.False(Get<TabControl>("tabControl").Enabled);

            Click("loginToolStripMenuItem_Click");
            // The reconnect shows only the login dialog, because the host key was kept as always
            // accepted.
            Assert.Equal(new[] { "Login", "UnknownHostKey", "Login" }, _shown);
            Assert.Equal("Disconnect", Menu.Text);
        });
    }

    [Fact]
    public void AnotherHostKeyLaterInTheSessionIsAskedForAgain()
    {
        Local.OnUiThread(delegate
        {
            Connect();
            _answer = dialog => DialogResult.Cancel;
            // This key differs from the one accepted when connecting.
            var other = new HostKeyVerifyingEventArgs("ssh-ed25519 another key");
            Click("client_HostKeyVerifying", other);

            Assert.Equal(new[] { "UnknownHostKey" }, _shown);
            // Cancelling the prompt leaves the new key rejected.
            Assert.False(other.Accept);
        });
    }

    [Fact]
    public void ConnectsWithTheKeyAndItsPassphrase()
    {
        Local.OnUiThread(delegate
        {
            Login.PrivateKey = Local.KeyPath;
            Login.Password = "";
            _answer = dialog =>
            {
                if (dialog.GetType().Name == "PasswordPrompt")
                    dialog.Controls.OfType<TextBox>().Single().Text = Local.KeyPassphrase;
                return DialogResult.OK;
            };
            Click("loginToolStripMenuItem_Click");
            // The passphrase is asked for after the login dialog and before the host key check.
            Assert.Equal(new[] { "Login", "PasswordPrompt", "UnknownHostKey" }, _shown);
            Assert.Equal("Disconnect", Menu.Text);
        });
    }

    [Fact]
    public void WrongPasswordOrRejectedHostKeyShowsTheErrorAndLeavesTheWindowReadyToRetry()
    {
        Local.OnUiThread(delegate
        {
            Login.Password = "wrong";
            Click("loginToolStripMenuItem_Click");
            Assert.Equal("An error occurred: Permission denied (password).", _shown.Last());
            Assert.True(Menu.Enabled);
            Assert.Equal("Connect", Menu.Text);

            _shown.Clear();
            Login.Password = Local.Password;
            // Rejecting the host key makes the connect fail with its own message box, and the menu
            // stays usable.
            _answer = dialog => dialog is UnknownHostKey ? DialogResult.Cancel : DialogResult.OK;
            Click("loginToolStripMenuItem_Click");
            Assert.Equal(new[] { "Login", "UnknownHostKey", "An error occurred: The server's host key was not accepted." }, _shown);
            Assert.True(Menu.Enabled);

            _answer = dialog => DialogResult.OK;
            Connect();
        });
    }

    [Fact]
    public void MakesADirectoryAndReportsOneThatExists()
    {
        Local.OnUiThread(delegate
        {
            Connect();
            Get<TextBox>("txtMakeDir").Text = Dir + "/made";
            Click("btnMakeDir_Click");
            Assert.Equal("yes\n", Shell("test -d " + Dir + "/made && echo yes"));
            Assert.Empty(_shown);

            // Creating the same directory again is reported in a message box but does not count as
            // a fatal error, and the tabs stay enabled.
            Click("btnMakeDir_Click");
            Assert.Contains("File exists", _shown.Single());
            Assert.False(Client.EncounteredFatalError);
            Assert.True(Get<TabControl>("tabControl").Enabled);
        });
    }

    [Fact]
    public void UploadsAndDownloadsAFile()
    {
        Local.OnUiThread(delegate
        {
            Connect();
            // The form's file dialogs are bypassed: these are the calls they lead to.
            Client.UploadFile(MakeLocal("a.txt", "alpha"), FileSystemPath.Combine(Dir, "a.txt"));
            Assert.Equal("alpha", Shell("cat " + Dir + "/a.txt"));

            Client.DownloadFile(Dir + "/a.txt", Path.Combine(_local, "back.txt"));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_local, "back.txt")));
        });
    }

    [Fact]
    public void UploadsADirectoryByPatternSkippingExistingFilesAndLinks()
    {
        Local.OnUiThread(delegate
        {
            Connect();
            MakeLocal("a.txt", "alpha");
            MakeLocal("b.log", "beta");
            MakeLocal("sub/c.txt", "gamma");
            // This symbolic link to a.txt matches *.txt, yet the form's upload leaves it out.
            Process.Start("ln", "-s a.txt " + Path.Combine(_local, "link.txt")).WaitForExit();
            // A remote a.txt with different content already exists, so the upload has to skip it.
            Shell("mkdir " + Dir + "/up; echo remote > " + Dir + "/up/a.txt");
            Get<TextBox>("txtLocalDir").Text = _local;
            Get<TextBox>("txtRemoteDir").Text = Dir + "/up";
            Get<TextBox>("txtSearchPattern").Text = "*.txt";

            Click("btnUploadFiles_Click");
            // Without recursion, a.txt is skipped because it exists, link.txt is left out, and
            // b.log does not match the pattern. The remote folder therefore holds only the
            // original a.txt.
            Assert.Equal("./a.txt\n", Shell("cd " + Dir + "/up && find . -type f | sort"));

            Get<CheckBox>("chkRecursive").Checked = true;
            Click("btnUploadFiles_Click");
            Assert.Equal("./a.txt\n./sub/c.txt\n", Shell("cd " + Dir + "/up && find . -type f | sort"));
            // a.txt still holds the remote text, which shows it was skipped rather than
            // overwritten.
            Assert.Equal("remote\ngamma", Shell("cd " + Dir + "/up && cat a.txt sub/c.txt"));
            Assert.Empty(_shown);
        });
    }

    [Fact]
    public void UploadFilesHonoursOverwriteFollowAndNoEmptyDirectories()
    {
        Local.OnUiThread(delegate
        {
            Connect();
            MakeLocal("a.txt", "alpha");
            Process.Start("ln", "-s a.txt " + Path.Combine(_local, "link.txt")).WaitForExit();
            Shell("mkdir " + Dir + "/up; echo remote > " + Dir + "/up/a.txt");

            // The client is called directly with Overwrite and Follow: a.txt is replaced, and the
            // link is uploaded as a regular file.
            Client.UploadFiles(_local, Dir + "/up", new TransferOptions(false, RecursionMode.Enabled, false,
                new NameSearchCondition("*.txt"), FileExistsResolveAction.Overwrite, SymlinksResolveAction.Follow));
            // grep / drops find's "." entry. The local sub folder is empty and is not created
            // remotely.
            Assert.Equal("./a.txt\n./link.txt\n", Shell("cd " + Dir + "/up && find . | sort | grep /"));
            Assert.Equal("alphaalpha", Shell("cd " + Dir + "/up && cat a.txt link.txt"));
        });
    }

    [Fact]
    public void AbortStopsALargeUploadAndKeepsTheConnection()
    {
        Local.OnUiThread(delegate
        {
            Connect();
            string big = Path.Combine(_local, "big.bin");
            using (FileStream file = File.Create(big))
                file.SetLength(200 << 20);
            // Pressed while the upload runs: the form's Progress handler pumps the messages.
            var abort = new System.Windows.Forms.Timer { Interval = 500 };
            // The timer stops before clicking so it fires only once while Click pumps messages.
            abort.Tick += delegate { abort.Stop(); Click("btnAbort_Click"); };
            abort.Start();
            Assert.Throws<OperationCanceledException>(() => Client.UploadFile(big, Dir + "/big.bin"));
            Assert.False(Client.EncounteredFatalError);

            // A small upload after the abort shows that the same session still works.
            Client.UploadFile(MakeLocal("after.txt", "after"), Dir + "/after.txt");
            Assert.Equal("after", Shell("cat " + Dir + "/after.txt"));
        });
    }

    [Fact]
    public void SettingsApplyAndAreKeptForTheNextRun()
    {
        Local.OnUiThread(delegate
        {
            // The stored configurations are read here and written back in finally, so stored
            // settings end up as they were.
            SettingInfo savedSettings = SettingInfo.LoadConfig();
            LoginInfo savedLogin = LoginInfo.LoadConfig();
            try
            {
                _answer = dialog =>
                {
                    if (!(dialog is Setting))
                        return DialogResult.OK;
                    // These are the dialog's three number fields in control order: timeout in
                    // seconds, reconnection retries, and retry delay.
                    NumericUpDown[] fields = dialog.Controls.OfType<NumericUpDown>().ToArray();
                    fields[0].Value = 7;
                    fields[1].Value = 2;
                    fields[2].Value = 300;
                    return DialogResult.OK;
                };
                Click("settingsToolStripMenuItem_Click");
                // The timeout is entered in seconds and applied in milliseconds, so 7 becomes
                // 7000.
                Assert.Equal(7000, Client.Timeout);

                Connect();
                Assert.Equal(2, Client.ReconnectionMaxRetries);
                Assert.Equal(300, Client.ReconnectionFailureDelay);

                // Calling OnClosed directly runs the form's close handling without disposing the
                // form. That handling disconnects and saves both configurations.
                typeof(Form).GetMethod("OnClosed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { EventArgs.Empty });
                Assert.Equal("Connect", Menu.Text);
                SettingInfo loaded = SettingInfo.LoadConfig();
                Assert.Equal(new[] { 7, 2, 300 }, new[] { loaded.Timeout, loaded.ReconnectionMaxRetries, loaded.ReconnectionFailureDelay });
                Assert.Equal(Local.User, LoginInfo.LoadConfig().UserName);
            }
            finally
            {
                savedSettings.SaveConfig();
                savedLogin.SaveConfig();
            }
        });
    }

    [Fact]
    public void EmptyFieldsShowTheirMessages()
    {
        Local.OnUiThread(delegate
        {
            // A name made only of spaces counts as empty.
            Get<TextBox>("txtMakeDir").Text = " ";
            Click("btnMakeDir_Click");
            // txtLocalDir has not been filled yet, so the upload stops at the local directory
            // check.
            Click("btnUploadFiles_Click");
            Get<TextBox>("txtLocalDir").Text = _local;
            Get<TextBox>("txtSearchPattern").Text = "";
            Click("btnUploadFiles_Click");
            Click("btnDownload_Click");
            Assert.Equal(new[] { "Directory name cannot be empty", "Local directory path cannot be empty",
                "Search pattern cannot be empty", "Remote file path cannot be empty" }, _shown);
        });
    }

    [Fact]
    public void ReconnectsWhenTheConnectionIsLostAndFailsForGoodWhenItCannot()
    {
        Local.OnUiThread(delegate
        {
            // This is a standalone client connected through a relay the test can cut, set to 2
            // retries 100 ms apart.
            using (var relay = new Relay())
            using (var scp = new Scp(new System.ComponentModel.Container()) { ReconnectionMaxRetries = 2, ReconnectionFailureDelay = 100 })
            {
                int reconnects = 0;
                scp.Reconnecting += delegate { reconnects++; };
                scp.Connect(Local.Host, relay.Port);
                scp.Authenticate(Local.User, Local.Password);

                // Cutting the open links makes the next call reconnect once through the relay,
                // which is still listening.
                relay.Cut();
                scp.CreateDirectory(Dir + "/again");
                Assert.Equal(1, reconnects);
                Assert.Equal("yes\n", Shell("test -d " + Dir + "/again && echo yes"));
                Assert.False(scp.EncounteredFatalError);

                relay.Dispose();
                Assert.ThrowsAny<Exception>(() => scp.CreateDirectory(Dir + "/never"));
                // One earlier reconnect plus two failed retries gives 3 Reconnecting events, after
                // which the error is fatal.
                Assert.Equal(3, reconnects);
                Assert.True(scp.EncounteredFatalError);
            }
        });
    }

    /// <summary>
    /// Relays connections to the local sshd, so a test can cut them; once disposed, it takes no more.
    /// </summary>
    sealed class Relay : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back after Start.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// This holds both ends of each relayed link. It is locked because the accept loop adds to
        /// it on its own thread while Cut runs on the test's thread.
        /// </summary>
        readonly List<TcpClient> _open = new List<TcpClient>();
        public readonly int Port;

        public Relay()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Run(delegate
            {
                while (true)
                {
                    // Each accepted client gets its own connection to port 22 and two copy
                    // threads, one for each direction.
                    TcpClient client = _listener.AcceptTcpClient();
                    TcpClient server = new TcpClient(Local.Host, 22);
                    lock (_open)
                        _open.AddRange(new[] { client, server });
                    Run(() => client.GetStream().CopyTo(server.GetStream()));
                    Run(() => server.GetStream().CopyTo(client.GetStream()));
                }
            });
        }

        static void Run(ThreadStart work)
        {
            // Background threads do not keep the process alive. An exception, for example from a
            // closed socket or a stopped listener, ends the thread quietly.
            new Thread(() => { try { work(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        public void Cut()
        {
            lock (_open)
            {
                foreach (TcpClient connection in _open)
                    connection.Close();
                _open.Clear();
            }
        }

        public void Dispose()
        {
            // Stopping the listener ends the accept loop, so no new link is relayed after the cut.
            _listener.Stop();
            Cut();
        }
    }
}
