/*
 * Runs TelnetTerminalControl against a telnet server at Local.Host, with each test's body passed
 * to Local.OnUiThread, and waits for results by pumping until the screen text, as read by
 * TerminalControlTests.Text, matches a pattern. Create installs a Windows Forms synchronization
 * context, creates the control's handle and sizes it to 80 by 24 cells. LogIn then answers the
 * login and password prompts in order, each only after its prompt is on screen. The tests cover a
 * shell session with colour and a resize, asynchronous connect and its completion arguments, a
 * refused port, argument and timeout checks, and logging in through each proxy type.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ComponentPro;
using ComponentPro.Net;
using ComponentPro.Net.Terminal;
using Xunit;

/// <summary>
/// The telnet terminal control against the local telnetd (port 23), as the example window joins it.
/// </summary>
public class TelnetTerminalControlTests
{
    private static TelnetTerminalControl Create()
    {
        // Set before the control is built, so that a Windows Forms context is current on this
        // thread while the control is created and used.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        TelnetTerminalControl tc = new TelnetTerminalControl();
        tc.CreateControl();
        // GetSize turns a count of cells into a pixel size; 80 by 24 is what stty later reports as
        // "24 80".
        tc.Size = tc.GetSize(80, 24);
        return tc;
    }

    private static void WaitFor(TerminalControl tc, string pattern)
    {
        // Polls through Local.Pump until the pattern matches. The patterns end in \s*$, so a
        // prompt matches at the end of the text even with blank rows after it.
        Local.Pump(() => Regex.IsMatch(TerminalControlTests.Text(tc), pattern));
    }

    private static void LogIn(TerminalControl tc)
    {
        WaitFor(tc, @"login:\s*$");
        // Each reply is sent only after its prompt appears, so input can't arrive before the
        // server asks for it.
        tc.ConsoleSendText(Local.User + "\n");
        WaitFor(tc, @"Password:\s*$");
        tc.ConsoleSendText(Local.Password + "\n");
        WaitFor(tc, @"\$\s*$");
    }

    [Fact]
    public void LogsInRunsACommandInColourFollowsAResizeAndClosesOnExit()
    {
        Local.OnUiThread(delegate
        {
            using (TelnetTerminalControl tc = Create())
            {
                ShellSessionState state = ShellSessionState.Disconnected;
                // Keeps only the latest state; the test ends once exit drives it to Closed.
                tc.StateChanged += (sender, e) => state = e.State;
                tc.Connect(Local.Host);
                LogIn(tc);

                // stty size prints rows before columns, so the 80 by 24 control shows as "24 80".
                tc.ConsoleSendText("ls --color=always -d /etc; stty size\n");
                WaitFor(tc, "\n24 80\n");
                int row = Array.FindIndex(TerminalControlTests.Text(tc).Split('\n'), line => line == "/etc");
                // The directory name must not carry foreground 7, the colour that an SGR reset
                // leaves in TerminalControlTests.
                Assert.NotEqual(7, tc.Screen.Lines[row][0].Fore);

                // The new size of 100 by 30 cells must reach the server, and stty then reports it
                // as "30 100".
                tc.Size = tc.GetSize(100, 30);
                tc.ConsoleSendText("stty size\n");
                WaitFor(tc, "\n30 100\n");

                tc.ConsoleSendText("exit\n");
                Local.Pump(() => state == ShellSessionState.Closed);
            }
        });
    }

    [Fact]
    public void ConnectAsyncCompletesAndRefusesASecondConnect()
    {
        Local.OnUiThread(delegate
        {
            using (TelnetTerminalControl tc = Create())
            {
                AsyncCompletedEventArgs completed = null;
                tc.ConnectCompleted += (sender, e) => completed = e;
                // The third argument comes back unchanged as completed.UserState.
                tc.ConnectAsync(Local.Host, 23, "state");
                Local.Pump(() => completed != null);

                Assert.Null(completed.Error);
                Assert.Equal("state", completed.UserState);
                Assert.Equal(23, tc.ServerPort);
                // Once connected, a second Connect throws instead of reconnecting.
                Assert.Equal("Already connected to the server.",
                    Assert.Throws<TelnetException>(() => tc.Connect(Local.Host)).Message);
                WaitFor(tc, @"login:\s*$");
                tc.Disconnect();
            }
        });
    }

    [Fact]
    public void ARefusedPortIsReportedAsATelnetException()
    {
        Local.OnUiThread(delegate
        {
            using (TelnetTerminalControl tc = Create())
            {
                AsyncCompletedEventArgs completed = null;
                tc.ConnectCompleted += (sender, e) => completed = e;
                tc.ConnectAsync(Local.Host, 1);
                Local.Pump(() => completed != null);

                Assert.IsType<TelnetException>(completed.Error);
                // ServerPort still reads 23 after the failure, not the refused port 1.
                Assert.Equal(23, tc.ServerPort);
            }
        });
    }

    [Fact]
    public void TheArgumentsAndTheTimeoutAreChecked()
    {
        Local.OnUiThread(delegate
        {
            // Built without Create, since the argument checks need no handle and no context.
            TelnetTerminalControl tc = new TelnetTerminalControl();
            Assert.Throws<ArgumentNullException>(() => tc.Connect(null));
            Assert.Throws<ArgumentException>(() => tc.Connect("   "));
            Assert.Throws<ArgumentException>(() => tc.Connect("bad host!"));
            // Ports outside 1 to 65535 are rejected before any connection is tried.
            Assert.Throws<ArgumentOutOfRangeException>(() => tc.Connect(Local.Host, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => tc.Connect(Local.Host, 65536));

            // Timeout rules as observed here: 0 reads back as -1, 500 is raised to 1000, and -2
            // throws and keeps the previous value.
            tc.Timeout = 0;
            Assert.Equal(-1, tc.Timeout);
            tc.Timeout = 500;
            Assert.Equal(1000, tc.Timeout);
            Assert.Throws<ArgumentOutOfRangeException>(() => tc.Timeout = -2);
            Assert.Equal(1000, tc.Timeout);
        });
    }

    [Theory]
    [InlineData(ProxyType.Socks4)]
    [InlineData(ProxyType.Socks5)]
    [InlineData(ProxyType.HttpConnect)]
    public void LogsInThroughEachProxy(ProxyType type)
    {
        Local.OnUiThread(delegate
        {
            using (TelnetTerminalControl tc = Create())
            {
                // ProxyTests.Proxy supplies a proxy of the given type; the login then follows the
                // same prompts as a direct connection.
                tc.Proxy = ProxyTests.Proxy(type);
                tc.Connect(Local.Host);
                LogIn(tc);
                tc.Disconnect();
            }
        });
    }
}
