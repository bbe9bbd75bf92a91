/*
 * Tests the remote-exec window against the local sshd by calling its private handlers and reading
 * its private fields through reflection, all on the UI thread. Run opens a fresh window, starts a
 * timer that answers modal dialogs, runs the test body, and closes the window even when an
 * assertion fails. Connect fills the window's login settings and calls its private Connect, then
 * waits until the main toolbar is enabled again. Send types a command, presses Send and waits
 * until Send is enabled again. Message boxes that appear along the way are closed and their text
 * is kept in _messages for the assertions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ComponentPro.Net.Terminal;
using SshShellTelnetSamples;
using Xunit;

/// <summary>
/// The remote-exec window, driven through its own handlers against the local sshd. The
/// message boxes it shows are closed and their text kept; its other dialogs get Input typed in, then OK.
/// </summary>
public class RemoteExecTests
{
    /// <summary>
    /// These reflection flags select the window's private instance members, and every field and
    /// handler lookup below uses them.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// This holds the text of every message box the timer closed, in order. xUnit creates a new
    /// instance for each test, so assertions such as Assert.Single see only that test's boxes.
    /// </summary>
    private readonly List<string> _messages = new List<string>();
    private RemoteExec _form;
    /// <summary>
    /// AnswerDialogs types this text into any dialog that is not a message box. A NumericUpDown
    /// gets it through int.Parse, so it must be a whole number whenever such a dialog can open.
    /// </summary>
    private string _input;

    /// <summary>Runs a test with the window open on the UI thread; closes the window after.</summary>
    private void Run(Action test)
    {
        Local.OnUiThread(delegate
        {
            // The WinForms synchronization context makes work posted to it run on this thread
            // whenever the thread processes messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The timer ticks only while this thread processes messages, for example inside a
            // modal dialog's loop. That is how a dialog opened by a handler gets answered without
            // a second thread.
            using (System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                answer.Tick += AnswerDialogs;
                answer.Start();
                Open();
                try
                {
                    test();
                }
                finally
                {
                    // Closing the window in finally keeps a failed assertion from leaving the
                    // window and its connection open.
                    _form.Close();
                }
            }
        });
    }

    private void Open()
    {
        _form = new RemoteExec();
        _form.Show();
    }

    private void AnswerDialogs(object sender, EventArgs e)
    {
        // The list is copied first because closing a dialog or clicking OK changes
        // Application.OpenForms during the loop.
        foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
        {
            // Only message box forms carry the private msgbox_text field. Any other modal form is
            // filled in as an input dialog.
            FieldInfo text = dialog.GetType().GetField("msgbox_text", Flags);
            if (text != null)
            {
                _messages.Add((string)text.GetValue(dialog));
                dialog.Close();
                continue;
            }
            // Only controls placed directly on the dialog are filled, and each one gets the same
            // _input. For example, "2" sets a number field to 2.
            foreach (Control field in dialog.Controls)
                if (field is NumericUpDown)
                    ((NumericUpDown)field).Value = int.Parse(_input);
                else if (field is TextBox)
                    field.Text = _input;
            // Pressing the accept button runs the dialog's own OK code, rather than only setting
            // its result.
            dialog.AcceptButton.PerformClick();
        }
    }

    private T Field<T>(string name)
    {
        return (T)typeof(RemoteExec).GetField(name, Flags).GetValue(_form);
    }

    private void Click(string handler)
    {
        // The handler gets a null sender and empty event args, which is the same signature a click
        // uses to reach it.
        typeof(RemoteExec).GetMethod(handler, Flags).Invoke(_form, new object[] { null, EventArgs.Empty });
    }

    /// <summary>
    /// Connects as the Connect button does once its dialog is accepted, with a time-out of 30 s; waits
    /// for the outcome.
    /// </summary>
    private void Connect(string password, string key)
    {
        // A 30 s timeout is set here; the settings test later sets 2 and then restores 30.
        Field<SettingInfo>("_settings").Timeout = 30;
        LoginInfo login = Field<LoginInfo>("_loginSettings");
        login.SshServer = Local.Host;
        login.SshPort = 22;
        login.UserName = Local.User;
        login.Password = password;
        login.PrivateKey = key;
        login.ProxyServer = "";
        typeof(RemoteExec).GetMethod("Connect", Flags).Invoke(_form, null);
        // The toolbar is enabled again once the connect attempt ends, whether it succeeded or
        // failed. The wrong-password test depends on this wait returning.
        Local.Pump(() => Field<ToolStrip>("toolbarMain").Enabled);
    }

    /// <summary>Types a command and presses Send; returns the response box once Send is back.</summary>
    private string Send(string command)
    {
        Field<TextBox>("txtCommand").Text = command;
        Click("btnSend_Click");
        // Send stays disabled while a command runs, so waiting for it means the response box
        // already holds the whole output.
        Local.Pump(() => Field<Button>("btnSend").Enabled);
        return Field<TextBox>("txtResponse").Text;
    }

    [Fact]
    public void PasswordLoginAppendsEachOutputIgnoresEmptyCommandsAndClears()
    {
        Run(delegate
        {
            Connect(Local.Password, "");
            Send("echo one");
            string shown = Send("echo two");

            // Both outputs come after the ready line, which shows that each Send appends to the
            // box instead of replacing it.
            Assert.EndsWith("Authenticated and ready to send command\r\none\r\ntwo\r\n", shown);
            // A command made only of spaces leaves the response unchanged, while "clear" empties
            // the box.
            Assert.Equal(shown, Send("  "));
            Assert.Equal("", Send("clear"));
        });
    }

    [Fact]
    public void KeyLoginAsksForThePassphraseAndConnectsAgainAfterDisconnect()
    {
        Run(delegate
        {
            // AnswerDialogs types this passphrase into the dialog that opens for the key.
            _input = Local.KeyPassphrase;
            Connect("", Local.KeyPath);
            Assert.EndsWith("\r\n" + Local.User + "\r\n", Send("whoami"));

            Click("tsbLogout_Click");
            // The login button reappears once the logout is complete, so the second Connect starts
            // from the logged-out state.
            Local.Pump(() => Field<ToolStripButton>("tsbLogin").Visible);
            Connect("", Local.KeyPath);
            Assert.EndsWith("\r\nagain\r\n", Send("echo again"));
        });
    }

    [Fact]
    public void WrongPasswordShowsTheErrorAndReturnsToLoggedOut()
    {
        Run(delegate
        {
            Connect("wrong", "");

            Assert.Contains("Permission denied", Assert.Single(_messages));
            Assert.True(Field<ToolStripButton>("tsbLogin").Visible);
            Assert.False(Field<TextBox>("txtCommand").Enabled);
            Assert.EndsWith("Disconnected\r\n", Field<TextBox>("txtResponse").Text);
        });
    }

    [Fact]
    public void ADisconnectThatEndsInAnErrorIsShownAndLeavesTheWindowLoggedOut()
    {
        Run(delegate
        {
            Connect(Local.Password, "");
            // Calling the completion handler directly with an error stands in for a link lost
            // during the session.
            typeof(RemoteExec).GetMethod("client_DisconnectCompleted", Flags)
                .Invoke(_form, new object[] { null, new AsyncCompletedEventArgs(new Exception("link lost"), false, null) });

            Assert.Contains("link lost", Assert.Single(_messages));
            Assert.True(Field<ToolStripButton>("tsbLogin").Visible);
            Assert.False(Field<bool>("_connected"));
        });
    }

    [Fact]
    public void SettingsTimeoutEndsTheNextWaitingCommandAndIsKeptWhenClosingDisconnects()
    {
        Run(delegate
        {
            Connect(Local.Password, "");
            // The settings dialog's number field gets 2, so the next command waits about 2 s at
            // most.
            _input = "2";
            Click("tsbSettings_Click");
            Stopwatch watch = Stopwatch.StartNew();

            // Nothing ever answers "read x", so only the timeout ends the command. The 1500 to
            // 5000 ms range allows for the 2 s limit plus overhead.
            Assert.EndsWith("\r\nwaiting\r\n", Send("echo waiting; read x"));
            Assert.InRange(watch.ElapsedMilliseconds, 1500, 5000);

            SshClient client = Field<SshClient>("client");
            // Closing the window must disconnect the client that was read from it beforehand.
            _form.Close();
            Assert.False(client.IsConnected);
            // A new window loads the kept settings, so the 2 shows up again; it is then reset to
            // 30 so later windows get the longer timeout.
            Open();
            Assert.Equal(2, Field<SettingInfo>("_settings").Timeout);
            Field<SettingInfo>("_settings").Timeout = 30;
        });
    }
}
