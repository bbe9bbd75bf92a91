/*
 * Drives the SSH terminal window through its private handlers and fields on the UI thread, against
 * the local sshd. Open shows a window with its login settings replaced; Connect is then called by
 * reflection, and Local.Pump waits on the status label until it reads Ready or Not Connected.
 * WhenShown arms a timer that acts on the next visible form of a given class, so it must be armed
 * before the action that opens that form. NextMessage and SaveAs are built on it. Screen text is
 * read through TerminalControlTests helpers.
 */
extern alias SshTerminal;

using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ComponentPro.Net.Terminal;
using Xunit;
using LoginInfo = SshTerminal::SshShellTelnetSamples.LoginInfo;
using TerminalWindow = SshTerminal::SshShellTelnetSamples.Main;

/// <summary>The SSH terminal window, driven through its own handlers; its dialogs answered as they open.</summary>
public class SshTerminalWindowTests
{
    /// <summary>
    /// Despite its name, this set includes public members, so Field and Call find either kind.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

    private static object Field(object o, string name)
    {
        // The loop walks up the base classes because GetField does not return private fields
        // declared in a base type.
        for (Type t = o.GetType(); ; t = t.BaseType)
            if (t.GetField(name, Private) != null)
                return t.GetField(name, Private).GetValue(o);
    }

    private static void Call(object o, string method, params object[] args)
    {
        o.GetType().GetMethod(method, Private).Invoke(o, args);
    }

    private static void Click(object o, string handler)
    {
        Call(o, handler, null, EventArgs.Empty);
    }

    /// <summary>Runs act on the next form of that type to open, e.g. a dialog the code under test shows.</summary>
    private static void WhenShown(string typeName, Action<Form> act)
    {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate
        {
            // Forms are matched by class name, so internal types such as the message box form can
            // be found.
            Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName && f.Visible);
            if (form != null)
            {
                // The timer stops first so act runs only once, even if act opens a modal form
                // while ticks keep coming.
                timer.Stop();
                act(form);
            }
        };
        timer.Start();
    }

    /// <summary>Closes the next message box; the result gives its text once it has been shown.</summary>
    private static Func<string> NextMessage()
    {
        // This stays null until the box has been shown, and callers pump until the returned
        // function gives non-null.
        string message = null;
        WhenShown("MessageBoxForm", f =>
        {
            message = (string)Field(f, "msgbox_text");
            f.Close();
        });
        return () => message;
    }

    /// <summary>Answers the file dialog with path (through Mono's dialog, by its own fields).</summary>
    private static void SaveAs(FileDialog dialog, string path)
    {
        dialog.InitialDirectory = Path.GetDirectoryName(path);
        // The file dialog appears as a DialogForm. Its name box and save button are fields of the
        // FileDialog object itself.
        WhenShown("DialogForm", f =>
        {
            ((ComboBox)Field(dialog, "fileNameComboBox")).Text = path;
            ((Button)Field(dialog, "openSaveButton")).PerformClick();
        });
    }

    private static string Status(TerminalWindow window)
    {
        return ((ToolStripStatusLabel)Field(window, "toolStripStatusLabel")).Text;
    }

    private static SshTerminalControl Terminal(TerminalWindow window)
    {
        return (SshTerminalControl)Field(window, "tc");
    }

    private static TerminalWindow Open(string password, string key)
    {
        // The WinForms synchronization context runs work posted to it on this thread as the thread
        // processes messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // This registers the code-page encodings, such as 1252 used in the settings test, which
        // .NET Core does not include by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        TerminalWindow window = new TerminalWindow();
        window.Show();
        LoginInfo login = (LoginInfo)Field(window, "_loginSettings");
        login.SshServer = Local.Host;
        login.SshPort = 22;
        login.UserName = Local.User;
        login.Password = password;
        login.PrivateKey = key;
        login.ProxyServer = "";
        return window;
    }

    /// <summary>Waits for the shell's prompt, so that what is typed next is not read by the program before it.</summary>
    private static void Prompt(SshTerminalControl tc)
    {
        // Trailing blanks after the $ prompt are trimmed before the check.
        Local.Pump(() => TerminalControlTests.Text(tc).TrimEnd().EndsWith("$"));
    }

    private static void Run(TerminalWindow window, string command, string seen)
    {
        // The text goes to the terminal as if typed at the keyboard, and the newline runs the
        // command.
        Terminal(window).ConsoleSendText(command + "\n");
        Local.Pump(() => TerminalControlTests.Text(Terminal(window)).Contains(seen));
    }

    [Fact]
    public void PasswordSessionRunsCommandsKeysAndTopAndEndsOnExit()
    {
        Local.OnUiThread(delegate
        {
            TerminalWindow window = Open(Local.Password, "");
            SshTerminalControl tc = Terminal(window);
            // xterm and the CentOS key mode are set before Connect so the session starts with
            // them.
            tc.TerminalName = "xterm";
            tc.KeysMode = TerminalKeysMode.UnixCentOS;
            Call(window, "Connect");
            Local.Pump(() => Status(window) == "Ready");

            Run(window, "ls --color=always -d /etc", "\n/etc\n");
            // The row that holds only /etc is the ls output, not the command line.
            int row = Enumerable.Range(0, tc.Screen.Rows).First(y => TerminalControlTests.Row(tc, y).TrimEnd() == "/etc");
            // With --color=always, the directory name's cell at column 1 has foreground colour
            // index 4.
            Assert.Equal(4, tc.Screen.Lines[row][1].Fore);
            // top is a full-screen program; q quits it, and the prompt must come back.
            Run(window, "top", "Tasks:");
            tc.ConsoleSendText("q");
            Prompt(tc);

            WhenShown("EnterText", f =>
            {
                // The shell expands 6*7, so a line starting with sent-42 proves the text was run,
                // not just echoed.
                f.Controls.OfType<TextBox>().First().Text = "echo sent-$((6*7))\n";
                f.DialogResult = DialogResult.OK;
            });
            Click(window, "tsbSendText_Click");
            Local.Pump(() => TerminalControlTests.Text(tc).Contains("\nsent-42"));
            WhenShown("PressKey", f =>
            {
                // Up recalls the last command and Enter runs it again, so sent-42 appears as a
                // whole line twice.
                f.Controls.OfType<ComboBox>().First().SelectedItem = FunctionKey.Up;
                f.DialogResult = DialogResult.OK;
            });
            Click(window, "tsbPressKey_Click");
            tc.ConsolePressKey(FunctionKey.Enter);
            Local.Pump(() => Regex.Matches(TerminalControlTests.Text(tc), "^sent-42$", RegexOptions.Multiline).Count == 2);

            // cat -v shows control characters visibly. F1 in this key mode arrives as ESC [[A,
            // which is displayed as ^[[[A.
            Run(window, "cat -v", "cat -v\n");
            tc.ConsolePressKey(FunctionKey.F1);
            tc.ConsolePressKey(FunctionKey.Enter);
            Local.Pump(() => TerminalControlTests.Text(tc).Contains("\n^[[[A\n"));
            // Ctrl+C ends cat.
            tc.ConsoleSendText("\u0003");
            Prompt(tc);

            // The escape sequence asks for 30 rows by 100 columns. stty size then reports "30
            // 100", and the control's pixel size matches that grid.
            Run(window, "printf '\\033[8;30;100t'; sleep 1; stty size", "\n30 100\n");
            Assert.Equal(tc.GetSize(100, 30), tc.Size);

            Run(window, "exit", "Session has been closed.");
            Local.Pump(() => Status(window) == "Not Connected");
            Assert.True(((ToolStripButton)Field(window, "tsbLogin")).Visible);
            window.Close();
        });
    }

    [Fact]
    public void KeySessionAsksForThePassphraseAndDisconnects()
    {
        Local.OnUiThread(delegate
        {
            TerminalWindow window = Open("", Local.KeyPath);
            // The passphrase prompt opens during the connect, so this is armed before Connect.
            WhenShown("PasswordPrompt", f =>
            {
                ((TextBox)Field(f, "txtPassword")).Text = Local.KeyPassphrase;
                f.DialogResult = DialogResult.OK;
            });
            Call(window, "Connect");
            Local.Pump(() => Status(window) == "Ready");
            Run(window, "whoami", "\n" + Local.User + "\n");

            Click(window, "tsbLogout_Click");
            Local.Pump(() => Status(window) == "Not Connected");
            window.Close();
        });
    }

    [Fact]
    public void AWrongPasswordIsShownAndTheWindowCanRetry()
    {
        Local.OnUiThread(delegate
        {
            TerminalWindow window = Open("wrong", "");
            Func<string> message = NextMessage();
            Call(window, "Connect");
            // The wait requires both conditions: the message box has been seen and the status is
            // back to Not Connected.
            Local.Pump(() => message() != null && Status(window) == "Not Connected");
            Assert.Contains("Permission denied", message());
            // An enabled toolbar means a new Connect can be started.
            Assert.True(((ToolStrip)Field(window, "toolbar")).Enabled);

            ((LoginInfo)Field(window, "_loginSettings")).Password = Local.Password;
            Call(window, "Connect");
            Local.Pump(() => Status(window) == "Ready");
            window.Close();
            Local.Pump(() => !window.Visible);
        });
    }

    [Fact]
    public void ADisconnectThatEndsInAnErrorIsShownAndLeavesTheWindowLoggedOut()
    {
        Local.OnUiThread(delegate
        {
            TerminalWindow window = Open(Local.Password, "");
            Call(window, "Connect");
            Local.Pump(() => Status(window) == "Ready");
            Func<string> message = NextMessage();
            // This simulates a disconnect that completes with an error.
            Call(window, "client_DisconnectCompleted", null, new AsyncCompletedEventArgs(new Exception("link lost"), false, null));

            Assert.Contains("link lost", message());
            Assert.Equal("Not Connected", Status(window));
            Assert.True(((ToolStripButton)Field(window, "tsbLogin")).Visible);
            window.Close();
        });
    }

    [Fact]
    public void CancellingThePassphraseClosesTheConnection()
    {
        Local.OnUiThread(delegate
        {
            TerminalWindow window = Open("", Local.KeyPath);
            WhenShown("PasswordPrompt", f => f.DialogResult = DialogResult.Cancel);
            Func<string> message = NextMessage();
            Call(window, "Connect");
            Local.Pump(() => message() != null && Status(window) == "Not Connected");
            Assert.Equal("Password has not been provided\r\nThe connection will be closed", message());
            window.Close();
        });
    }

    [Fact]
    public void CaptureAndRecordingWriteTheirFiles()
    {
        Local.OnUiThread(delegate
        {
            string dir = Path.Combine(Path.GetTempPath(), "t-term-window");
            Directory.CreateDirectory(dir);
            TerminalWindow window = Open(Local.Password, "");
            SshTerminalControl tc = Terminal(window);
            Call(window, "Connect");
            Local.Pump(() => Status(window) == "Ready");

            // The recording's file dialog is answered before Start opens it.
            SaveAs((FileDialog)Field(window, "saveAniDialog"), Path.Combine(dir, "session.ans"));
            Click(window, "tsbStart_Click");
            Run(window, "echo recorded-$((2+3))", "\nrecorded-5");
            Click(window, "tsbStop_Click");
            // The recording stores its line ends as CR LF.
            Assert.Contains("recorded-5\r\n", File.ReadAllText(Path.Combine(dir, "session.ans")));

            SaveFileDialog screen = (SaveFileDialog)Field(window, "saveScreenDialog");
            // FilterIndex selects the format: 1 is PNG, 6 is HTML and 7 is ANSI, as the file
            // checks below show.
            foreach (var (index, name) in new[] { (1, "screen.png"), (6, "screen.html"), (7, "screen.ans") })
            {
                screen.FilterIndex = index;
                SaveAs(screen, Path.Combine(dir, name));
                Click(window, "tsbCapture_Click");
            }
            using (Image png = Image.FromFile(Path.Combine(dir, "screen.png")))
                Assert.Equal(tc.GetSize(tc.Screen.Columns, tc.Screen.Rows), png.Size);
            Assert.Contains("<pre", File.ReadAllText(Path.Combine(dir, "screen.html")));
            // The ANSI capture puts 256-colour foreground and background codes before the text.
            Assert.Matches("\x1b\\[0;38;5;[0-9]+;48;5;[0-9]+mrecorded-5", File.ReadAllText(Path.Combine(dir, "screen.ans")));

            Click(window, "tsbLogout_Click");
            Local.Pump(() => Status(window) == "Not Connected");
            window.Close();
            Directory.Delete(dir, true);
        });
    }

    [Fact]
    public void SettingsGoThroughThePagesAndSurviveARestart()
    {
        Local.OnUiThread(delegate
        {
            TerminalWindow window = Open(Local.Password, "");
            WhenShown("Config", f =>
            {
                // Page 0 of _pages holds the terminal options, and page 1 holds colours and
                // cursor.
                object[] pages = (object[])Field(f, "_pages");
                ((TextBox)Field(pages[0], "txtTerminalName")).Text = "vt220";
                foreach (var (name, index) in new[] { ("cbxNewLineType", 1), ("cbxCursorKey", 1), ("cbxKeyMode", 5), ("cbxHomeEndKeys", 1),
                    ("cbxBackspaceKey", 1), ("cbxEncoding", 10) })
                    ((ComboBox)Field(pages[0], name)).SelectedIndex = index;
                ((CheckBox)Field(pages[0], "chkLocalEcho")).Checked = true;
                ((CheckBox)Field(pages[0], "chkAutoWrap")).Checked = false;
                ((TextBox)Field(pages[0], "txtTimeout")).Text = "12";
                foreach (var (name, index) in new[] { ("cbxCursorColor", 9), ("cbxBackColor", 4), ("cbxForeColor", 15) })
                    ((ComboBox)Field(pages[1], name)).SelectedIndex = index;
                ((RadioButton)Field(pages[1], "rbtCursorBlock")).Checked = true;
                ((CheckBox)Field(pages[1], "chkAllowCopy")).Checked = false;
                ((CheckBox)Field(pages[1], "chkAllowPaste")).Checked = true;
                ((Button)Field(f, "btnOK")).PerformClick();
            });
            Click(window, "tsbSettings_Click");
            // This is the expected Settings string after the changes. For example, timeout 12 is
            // stored as 12000, and encoding index 10 appears as iso-8859-1.
            const string changed = "vt220 CrLf Application Vt100Plus Rxvt Delete iso-8859-1 True False 12000 9 4 15 Block False True";
            Assert.Equal(changed, Settings(Terminal(window)));
            window.Close();

            // A new window loads the settings saved by the first one.
            window = Open(Local.Password, "");
            Assert.Equal(changed, Settings(Terminal(window)));
            // The encoding's body name is iso-8859-1, but its code page is 1252.
            Assert.Equal(1252, Terminal(window).Encoding.CodePage);
            int shownEncoding = -1;
            WhenShown("Config", f =>
            {
                shownEncoding = ((ComboBox)Field(((object[])Field(f, "_pages"))[0], "cbxEncoding")).SelectedIndex;
                ((Button)Field(f, "btnReset")).PerformClick();
                ((Button)Field(f, "btnOK")).PerformClick();
            });
            Click(window, "tsbSettings_Click");
            // The dialog showed the saved encoding choice before Reset was pressed.
            Assert.Equal(10, shownEncoding);
            // After Reset and OK the defaults return, for example timeout 30000, Vt400 keys and an
            // underline cursor.
            Assert.Equal("tterm CrLf Application Vt400 Standard ControlH iso-8859-1 False True 30000 10 0 7 Underline True True",
                Settings(Terminal(window)));
            window.Close();
        });
    }

    private static string Settings(SshTerminalControl tc)
    {
        // The control's settings are joined in a fixed order, so a whole configuration compares as
        // one string.
        return string.Join(" ", tc.TerminalName, tc.NewLineType, tc.CursorKeys, tc.KeysMode, tc.HomeAndEndKeys, tc.BackspaceKey,
            tc.Encoding.BodyName, tc.LocalEcho, tc.AutoWrap, tc.Timeout, tc.NormalCursorColorIndex, tc.BackColorIndex, tc.ForeColorIndex,
            tc.CursorStyles, tc.AllowCopyingToClipboard, tc.AllowPastingFromClipboard);
    }
}
