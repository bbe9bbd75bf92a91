/*
 * Runs the two console SSH samples with scripted input and checks their output and exit codes,
 * then tests the terminal shell and client directly. OpenShell connects, authenticates with the
 * password, and opens a shell with the given echo flag. The shell tests depend on ReadToEnd
 * returning what arrived up to the next prompt or the timeout, and null once the session is over.
 */
using System;
using System.ComponentModel;
using System.Threading;
using ComponentPro.Net.Terminal;
using Xunit;

public class SshConsoleTests
{
    [Fact]
    public void ConsoleShellRunsCommandsUntilExit()
    {
        int code = -1;
        // Commands are fed one per line. exit ends the shell loop, and Main returns 0.
        string output = Local.Run(() => code = Samples.ConsoleShell.Main(new[] { Local.Host, Local.User, Local.Password }),
            "echo hello-shell\nls /\ncd /tmp\npwd\nexit\n");

        Assert.Equal(0, code);
        Assert.Contains("Shell command: hello-shell\n", output);
        Assert.Contains("proc", output);
        Assert.Contains("Shell command: /tmp\n", output);
        Assert.EndsWith("Connection has been closed" + Environment.NewLine, output);
    }

    [Fact]
    public void ConsoleShellAsksForWhatIsMissingAndReportsAWrongPassword()
    {
        int code = -1;
        // With no arguments, Main asks for server, user name and password in turn, and each prompt
        // takes one input line.
        string output = Local.Run(() => code = Samples.ConsoleShell.Main(new string[0]), Local.Host + "\n" + Local.User + "\nwrong\n");

        // A failed login makes Main return 1.
        Assert.Equal(1, code);
        Assert.Contains("Server: User Name: Password: ", output);
        Assert.Contains("An exception occurred: Permission denied", output);
    }

    [Fact]
    public void ConsoleRemoteExecRunsCommands()
    {
        int code = -1;
        string output = Local.Run(() => code = ComponentProSshShellTelnetSamples.ConsoleRemoteExec.Main(
            new[] { Local.Host, Local.User, Local.Password }), "echo hello-exec\ncd /tmp\npwd\nexit\n");

        Assert.Equal(0, code);
        Assert.Contains("Command: hello-exec\n", output);
        Assert.Contains("Command: /tmp\n", output);
    }

    [Fact]
    public void ConsoleRemoteExecReportsAWrongPassword()
    {
        int code = -1;
        string output = Local.Run(() => code = ComponentProSshShellTelnetSamples.ConsoleRemoteExec.Main(
            new[] { Local.Host, Local.User, "wrong" }), "");

        Assert.Equal(1, code);
        Assert.Contains("An exception occurred: Permission denied", output);
    }

    private static TerminalShell OpenShell(bool echo)
    {
        SshClient client = new SshClient();
        client.Connect(Local.Host);
        client.Authenticate(Local.User, Local.Password);
        return client.CreateShell(echo);
    }

    [Fact]
    public void ReadToEndFindsAChangedPromptAndGivesNullAfterExit()
    {
        TerminalShell shell = OpenShell(true);
        shell.WriteCommand("PS1='ready% '");
        // Setting the new prompt produces no output, yet ReadToEnd still returns, so it recognises
        // the changed prompt.
        Assert.Equal("", shell.ReadToEnd());
        shell.WriteCommand("echo one; sleep 1; echo two");
        // The sleep between the two echoes shows that ReadToEnd waits for the prompt, not just for
        // the first data.
        Assert.Equal("one\ntwo\n", shell.ReadToEnd());
        shell.WriteCommand("clear");
        // clear arrives as a single form feed.
        Assert.Equal("\f", shell.ReadToEnd());

        shell.WriteCommand("exit");
        Assert.Equal("logout\n", shell.ReadToEnd());
        Assert.Null(shell.ReadToEnd());
    }

    [Fact]
    public void ReadToEndReturnsWhatCameWhenTheTimeoutElapses()
    {
        TerminalShell shell = OpenShell(true);
        shell.Timeout = 1500;
        // cat waits for input and no prompt follows, so ReadToEnd returns only after the 1500 ms
        // timeout, with what it received so far.
        shell.WriteCommand("echo waiting; cat");
        DateTime start = DateTime.Now;

        Assert.Equal("waiting\n", shell.ReadToEnd());
        Assert.InRange((DateTime.Now - start).TotalMilliseconds, 1400, 3000);
    }

    [Fact]
    public void TheEchoFlagSetsTheTerminalsEcho()
    {
        TerminalShell echoOn = OpenShell(true);
        // grep extracts the echo flag as stty reports it: "echo" when on, "-echo" when off.
        echoOn.WriteCommand("stty -a | grep -o -- ' -*echo '");
        Assert.Equal(" echo \n", echoOn.ReadToEnd());

        TerminalShell echoOff = OpenShell(false);
        echoOff.WriteCommand("stty -a | grep -o -- ' -*echo '");
        Assert.Equal(" -echo \n", echoOff.ReadToEnd());
    }

    [Fact]
    public void ConnectAsyncReportsAnErrorThroughItsEvent()
    {
        SshClient client = new SshClient();
        AsyncCompletedEventArgs completed = null;
        ManualResetEvent done = new ManualResetEvent(false);
        client.ConnectCompleted += (sender, e) => { completed = e; done.Set(); };

        // Nothing listens on port 2 here. The refusal therefore arrives through ConnectCompleted
        // instead of being thrown.
        client.ConnectAsync(Local.Host, 2);

        Assert.True(done.WaitOne(10000));
        Assert.Contains("refused", completed.Error.Message);
        Assert.False(client.IsConnected);
    }
}
