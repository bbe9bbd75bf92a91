/*
 * Exercises TerminalControl. Two tests drive SshTerminalControl against an SSH server at
 * Local.Host. The rest use Small, which builds a control with no handle and feeds it UTF-8 bytes
 * through Receive, then compare the result with Text, which joins the rows with '\n' after
 * trimming trailing blanks from each. The cases cover wrapping and control characters, cursor
 * motion, erase, insert and delete, scroll regions, SGR attributes, modes and saved cursors, the
 * alternate screen, local writes and resize requests, key sequences, saving to files and
 * recording. Text and Row are internal so the telnet tests can read the screen the same way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ComponentPro;
using ComponentPro.IO;
using ComponentPro.Net.Terminal;
using Xunit;

public class TerminalControlTests
{
    /// <summary>
    /// Returns every cell's character, trailing blanks included; Text trims them, so a blank 3-row
    /// screen reads as "\n\n".
    /// </summary>
    internal static string Row(TerminalControl tc, int y)
    {
        return new string(tc.Screen.Lines[y].Select(c => c.Char).ToArray());
    }

    internal static string Text(TerminalControl tc)
    {
        return string.Join("\n", Enumerable.Range(0, tc.Screen.Rows).Select(y => Row(tc, y).TrimEnd()));
    }

    /// <summary>A control of the given size with no handle: fed bytes are shown at once.</summary>
    private static TerminalControl Small(int columns, int rows, string input)
    {
        TerminalControl tc = new TerminalControl();
        tc.SetSize(columns, rows);
        Feed(tc, input);
        return tc;
    }

    private static void Feed(TerminalControl tc, string input)
    {
        // Non-ASCII characters therefore arrive as multi-byte sequences.
        tc.Receive(Encoding.UTF8.GetBytes(input));
    }

    [Fact]
    public void ShellOverSshShowsOutputInColourAnswersTheCursorQueryAndClosesOnExit()
    {
        Local.OnUiThread(delegate
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (SshTerminalControl tc = new SshTerminalControl())
            {
                tc.CreateControl();
                tc.SetSize(80, 24);
                List<ShellSessionState> states = new List<ShellSessionState>();
                AsyncCompletedEventArgs completed = null;
                tc.StateChanged += (sender, e) => states.Add(e.State);
                tc.ConnectCompleted += (sender, e) => completed = e;
                tc.AuthenticateCompleted += (sender, e) => completed = e;

                // Connect and authenticate are awaited one after the other through the shared
                // completed variable, which is cleared in between.
                tc.ConnectAsync(Local.Host, 22);
                Local.Pump(() => completed != null);
                Assert.Null(completed.Error);
                completed = null;
                tc.AuthenticateAsync(Local.User, Local.Password, null);
                Local.Pump(() => completed != null);
                Assert.Null(completed.Error);

                // printf asks for the cursor position. read takes the reply up to its final R, and
                // ${pos#??} drops the leading ESC[, so the echo prints "at-<row>;1", since the
                // cursor sits at the start of its line.
                tc.ConsoleSendText("printf '\\033[6n'; read -rs -dR pos; echo \"at-${pos#??}\"; ls --color=always -d /etc\n");
                Local.Pump(() => Regex.IsMatch(Text(tc), "\n/etc\n"));
                Assert.Matches("\nat-[0-9]+;1\n", Text(tc));
                int row = Enumerable.Range(0, 24).First(y => Row(tc, y).TrimEnd() == "/etc");
                Cell etc = tc.Screen.Lines[row][1];
                // ls colours the directory, which must appear as palette index 4 with only the
                // Bold flag set.
                Assert.Equal(4, etc.Fore);
                Assert.Equal(Cell.Bold, etc.Flags);

                tc.ConsoleSendText("exit\n");
                Local.Pump(() => states.Contains(ShellSessionState.Closed));
                // Exactly two state changes are raised: Connected, then Closed.
                Assert.Equal(new[] { ShellSessionState.Connected, ShellSessionState.Closed }, states.ToArray());
            }
        });
    }

    [Fact]
    public void AWrongPasswordIsReportedAndNoSessionIsOpen()
    {
        Local.OnUiThread(delegate
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (SshTerminalControl tc = new SshTerminalControl())
            {
                tc.CreateControl();
                AsyncCompletedEventArgs completed = null;
                tc.ConnectCompleted += (sender, e) => completed = e;
                tc.AuthenticateCompleted += (sender, e) => completed = e;
                tc.ConnectAsync(Local.Host, 22);
                Local.Pump(() => completed != null);
                completed = null;
                tc.AuthenticateAsync(Local.User, "wrong", null);
                Local.Pump(() => completed != null);

                // The server's refusal text reaches completed.Error, and no session state is
                // entered.
                Assert.Contains("Permission denied", completed.Error.Message);
                Assert.Equal(ShellSessionState.Disconnected, tc.SessionState);
            }
        });
    }

    [Fact]
    public void TextWrapsAndControlCharactersMoveTheCursor()
    {
        Local.OnUiThread(delegate
        {
            // At 5 by 3, "abcdefghij" fills row 0 and wraps "fghij" onto row 1. On row 2, the tab
            // takes the cursor to column 4, where Y is written and the cursor stays. \b steps back
            // to column 3, Z overwrites there, and \a prints nothing, giving "X  ZY".
            TerminalControl tc = Small(5, 3, "abcdefghij\r\nX\tY\bZ\a");
            Assert.Equal("abcde\nfghij\nX  ZY", Text(tc));

            // A newline on the bottom row scrolls: row 0 drops off and a blank row appears at the
            // bottom.
            Feed(tc, "\n");
            Assert.Equal("fghij\nX  ZY\n", Text(tc));

            tc.AutoWrap = false;
            // With AutoWrap off, 1234 fill the first four columns and 5 through 8 keep overwriting
            // the last column, leaving "12348".
            Feed(tc, "\r12345678");
            Assert.Equal("12348", Row(tc, 2));
        });
    }

    [Fact]
    public void CursorMovesEraseInsertAndDelete()
    {
        Local.OnUiThread(delegate
        {
            TerminalControl tc = Small(10, 4, "");
            for (int y = 1; y <= 4; y++)
                Feed(tc, "\x1b[" + y + "H0123456789");
            // Each tuple gives a sequence and the expected X and Y. Moves clamp at the edges:
            // ESC[9D from column 5 stops at 0, and ESC[9;99f lands at (9,3).
            var moves = new[] { ("\x1b[2;3H", 2, 1), ("\x1b[A", 2, 0), ("\x1b[2B", 2, 2), ("\x1b[3C", 5, 2), ("\x1b[9D", 0, 2),
                ("\x1b[E", 0, 3), ("\x1b[2F", 0, 1), ("\x1b[7G", 6, 1), ("\x1b[4d", 6, 3), ("\x1b[9;99f", 9, 3), ("\x1b[2;2H", 1, 1) };
            foreach (var (input, x, y) in moves)
            {
                Feed(tc, input);
                Assert.Equal((x, y), (tc.Screen.X, tc.Screen.Y));
            }

            // Traced: ESC[K at (1,1) leaves row 1 as "0". ESC[1K at (4,2) blanks columns 0 to 4.
            // ESC[3X at (0,0) blanks three cells. ESC[2@ on row 3 pushes "89" off the end. ESC[P
            // at column 7 of row 0 removes the '7'.
            Feed(tc, "\x1b[K\x1b[3;5H\x1b[1K\x1b[1;1H\x1b[3X\x1b[4;1H\x1b[2@\x1b[1;8H\x1b[P");
            Assert.Equal("   345689\n0\n     56789\n  01234567", Text(tc));
            // Clears from (2,2) to the end of the screen; columns 0 to 4 of row 2 were already
            // blank, so the whole row ends up empty.
            Feed(tc, "\x1b[3;3H\x1b[J");
            Assert.Equal("   345689\n0\n\n", Text(tc));
            // Clears from the start of the screen through the cursor at column 3, so the "3" on
            // row 0 goes too.
            Feed(tc, "\x1b[1;4H\x1b[1J");
            Assert.Equal("    45689\n0\n\n", Text(tc));
            Feed(tc, "\x1b[2J");
            Assert.Equal("\n\n\n", Text(tc));
        });
    }

    [Fact]
    public void ScrollRegionAndLineOperations()
    {
        Local.OnUiThread(delegate
        {
            TerminalControl tc = Small(3, 5, "a\r\nb\r\nc\r\nd\r\ne");
            // The region covers rows 1 to 3 (0-based). A newline on its bottom row scrolls only
            // the region, so b drops off while a and e stay put.
            Feed(tc, "\x1b[2;4r\x1b[4;1H\nX");
            Assert.Equal("a\nc\nd\nX\ne", Text(tc));
            // ESC M on the top line of the region scrolls the region down, pushing X out of it.
            Feed(tc, "\x1b[2;1H\x1bMY");
            Assert.Equal("a\nY\nc\nd\ne", Text(tc));
            // Insert and delete line act only inside the region. d is pushed out, and the deleted
            // lines are refilled with blanks at the region's bottom.
            Feed(tc, "\x1b[3;1H\x1b[L");
            Assert.Equal("a\nY\n\nc\ne", Text(tc));
            Feed(tc, "\x1b[2M");
            Assert.Equal("a\nY\n\n\ne", Text(tc));
            // ESC[S scrolls the region up by one, so Y drops off. ESC[2T then scrolls it down by
            // two, which pushes Z out.
            Feed(tc, "\x1b[4;1HZ\x1b[S");
            Assert.Equal("a\n\nZ\n\ne", Text(tc));
            Feed(tc, "\x1b[2T");
            Assert.Equal("a\n\n\n\ne", Text(tc));
            // ESC[r restores the full-screen region. ESC D on the bottom row scrolls and keeps
            // column 1, while ESC E scrolls and returns to column 0. The Replace removes the blank
            // left before Q.
            Feed(tc, "\x1b[r\x1b[5;2H\x1b" + "DQ\x1b" + "ER");
            Assert.Equal("\n\ne\nQ\nR", Text(tc).Replace(" ", ""));
        });
    }

    [Fact]
    public void SgrSetsColoursAndAttributes()
    {
        Local.OnUiThread(delegate
        {
            TerminalControl tc = Small(10, 2, "\x1b[31mA\x1b[1;34mB\x1b[38;5;200;48;5;17mC\x1b[0;7mD\x1b[93;104mE\x1b[39;49mF"
                + "\x1b[27;4mG\x1b[22;24;38;2;1;2;3;42mH\x1b[>4;2mI");
            var expected = new[] { (1, 0, 0), (4, 0, Cell.Bold), (200, 17, Cell.Bold), (7, 0, Cell.Reverse), (11, 12, Cell.Reverse),
                (7, 0, Cell.Reverse), (7, 0, Cell.Underline), (7, 2, 0), (7, 2, 0) };
            for (int x = 0; x < expected.Length; x++)
            {
                Cell c = tc.Screen.Lines[0][x];
                Assert.Equal(expected[x], (c.Fore, c.Back, c.Flags));
            }

            // Changing the default indices also changes the current attributes: J, written before
            // any reset, already has (2,4).
            tc.ForeColorIndex = 2;
            tc.BackColorIndex = 4;
            // K wraps onto row 1, and ESC[2K then clears that row with the default background of
            // 4.
            Feed(tc, "J\x1b[mK\x1b[2K");
            Assert.Equal((2, 4), (tc.Screen.Lines[0][9].Fore, tc.Screen.Lines[0][9].Back));
            Assert.Equal((' ', 4), (tc.Screen.Lines[1][0].Char, tc.Screen.Lines[1][0].Back));
        });
    }

    [Fact]
    public void ModesSavedCursorAndSkippedStrings()
    {
        Local.OnUiThread(delegate
        {
            TerminalControl tc = Small(6, 3, "\x1b[?1h");
            // ESC[?1h switches the cursor keys to the ESC O form.
            Assert.Equal("\x1bOA", tc.KeySequence(FunctionKey.Up, 1));
            Feed(tc, "\x1b[?1l\x1b[?25l");
            Assert.Equal("\x1b[A", tc.KeySequence(FunctionKey.Up, 1));
            Assert.False(tc.Screen.CursorVisible);

            // Wrap is off. The OSC title ended by BEL and the DCS string ended by ESC \ are
            // skipped, not printed. "cdefgh" then fills up to the last column and keeps
            // overwriting it, giving "abcdeh".
            Feed(tc, "\x1b[?7l\x1b]0;title\aab\x1bP+q436f\x1b\\cdefgh\x1b[?7h");
            Assert.Equal("abcdeh", Row(tc, 0));
            // ESC 7 saves (1,1), x goes to (2,2), and ESC 8 restores (1,1) for y. ESC[s saves
            // (2,1) and ESC[u restores it for z.
            Feed(tc, "\x1b[2;2H\x1b" + "7\x1b[3;3Hx\x1b" + "8y\x1b[s\x1b[1;1H\x1b[uz");
            Assert.Equal(" yz", Row(tc, 1).TrimEnd());

            // The alternate screen starts blank. Leaving it brings back the main screen's text and
            // the cursor as it was on entry, just after z.
            Feed(tc, "\x1b[?1049h");
            Assert.True(tc.Screen.Alternate);
            Assert.Equal("\n\n", Text(tc));
            Feed(tc, "top\x1b[?1049l");
            Assert.Equal("abcdeh\n yz\n  x", Text(tc));
            Assert.Equal((3, 1), (tc.Screen.X, tc.Screen.Y));

            // In insert mode, Q and its two repeats from ESC[2b each push " yz" further right.
            Feed(tc, "\r\x1b[4hQ\x1b[2b\x1b[4l");
            Assert.Equal("QQQ yz", Row(tc, 1));
            // ESC c is a full reset: the screen is cleared and the cursor is visible again.
            Feed(tc, "\x1b" + "c");
            Assert.Equal("\n\n", Text(tc));
            Assert.True(tc.Screen.CursorVisible);
        });
    }

    [Fact]
    public void LocalTextAndResetAndResizeRequests()
    {
        Local.OnUiThread(delegate
        {
            TerminalControl tc = Small(8, 3, "");
            // Screen.Write puts text on screen without Receive, yet escape sequences in it are
            // still obeyed, as the green "two" shows.
            tc.Screen.Write("one");
            tc.Screen.WriteLine();
            tc.Screen.Write("\x1b[32mtwo");
            Assert.Equal("one\ntwo\n", Text(tc));
            Assert.Equal(2, tc.Screen.Lines[1][0].Fore);

            ComponentPro.Ssh.ScreenResizeRequestedEventArgs request = null;
            tc.ScreenResizeRequested += (sender, e) => request = e;
            // ESC[8;rows;columns t does not resize by itself; it only raises the event, and the
            // handler's SetSize applies it while keeping the content.
            Feed(tc, "\x1b[8;30;100t");
            Assert.Equal((100, 30), (request.Columns, request.Rows));
            tc.SetSize(request.Columns, request.Rows);
            Assert.Equal((100, 30), (tc.Screen.Columns, tc.Screen.Rows));
            Assert.Equal("two", Row(tc, 1).TrimEnd());

            tc.Reset();
            Assert.Equal("", Text(tc).Trim());
            Assert.Equal((0, 0), (tc.Screen.X, tc.Screen.Y));
        });
    }

    [Fact]
    public void KeySequencesFollowTheSettings()
    {
        Local.OnUiThread(delegate
        {
            TerminalControl tc = new TerminalControl();
            var keys = new[] { FunctionKey.F1, FunctionKey.F5, FunctionKey.F12, FunctionKey.Home, FunctionKey.Insert, FunctionKey.Delete, FunctionKey.PageDown };
            var expected = new Dictionary<TerminalKeysMode, string>
            {
                { TerminalKeysMode.EscNumberWithControlKeys, "[11~ [15~ [24~ [1~ [2~ [3~ [6~" },
                { TerminalKeysMode.EscNumber, "[11~ [15~ [24~ [1~ [2~ [3~ [6~" },
                { TerminalKeysMode.Linux, "[[A [[E [24~ [1~ [2~ [3~ [6~" },
                { TerminalKeysMode.XtermR6, "OP [15~ [24~ [1~ [2~ [3~ [6~" },
                { TerminalKeysMode.Vt400, "[11~ [15~ [24~ [2~ [1~ [4~ [6~" },
                { TerminalKeysMode.Vt100Plus, "OP OT O[ [1~ [2~ [3~ [6~" },
                { TerminalKeysMode.Sco, "[M [Q [X [H [L \x7f [G" },
                { TerminalKeysMode.Vt52, "P T [ [1~ [2~ [3~ [6~" },
            };
            foreach (var mode in expected)
            {
                tc.KeysMode = mode.Key;
                // The seven keys' sequences are joined with spaces after the ESC bytes are
                // stripped; under Sco, Delete is the single byte 0x7f.
                Assert.Equal(mode.Value, string.Join(" ", keys.Select(k => tc.KeySequence(k, 1).Replace("\x1b", ""))));
            }
            // UnixCentOS has the same value as Linux.
            Assert.Equal(TerminalKeysMode.Linux, TerminalKeysMode.UnixCentOS);

            // The loop leaves KeysMode at the last entry visited, Vt52 in insertion order, under
            // which Up is ESC A.
            Assert.Equal("\x1b" + "A", tc.KeySequence(FunctionKey.Up, 1));
            tc.KeysMode = TerminalKeysMode.EscNumberWithControlKeys;
            // The second argument becomes the modifier parameter: F5 with 5 gives ESC[15;5~ and
            // Left with 2 gives ESC[1;2D.
            Assert.Equal("\x1b[15;5~ \x1b[1;2D", tc.KeySequence(FunctionKey.F5, 5) + " " + tc.KeySequence(FunctionKey.Left, 2));
            tc.CursorKeys = TerminalCursorKeys.Application;
            tc.HomeAndEndKeys = TerminalHomeAndEndKeys.Rxvt;
            tc.BackspaceKey = TerminalBackspaceKey.Delete;
            tc.NewLineType = TerminalNewLineType.CrLf;
            // Application cursor keys give ESC O B; the Rxvt setting gives ESC[H for Home and ESC
            // O w for End. Tab and Escape are unaffected by these settings.
            Assert.Equal("\x1bOB \x1b[H \x1bOw \x7f \r\n \t \x1b", string.Join(" ", new[] { FunctionKey.Down, FunctionKey.Home,
                FunctionKey.End, FunctionKey.Backspace, FunctionKey.Enter, FunctionKey.Tab, FunctionKey.Escape }.Select(k => tc.KeySequence(k, 1))));
            tc.BackspaceKey = TerminalBackspaceKey.ControlH;
            tc.NewLineType = TerminalNewLineType.Cr;
            Assert.Equal("\b\r", tc.KeySequence(FunctionKey.Backspace, 1) + tc.KeySequence(FunctionKey.Enter, 1));
        });
    }

    [Fact]
    public void SaveWritesImagesHtmlAnsiAndText()
    {
        Local.OnUiThread(delegate
        {
            TerminalControl tc = Small(12, 3, "plain \x1b[1;31mred\x1b[0m\r\n<&> \x1b[7mrev");
            string dir = Path.Combine(Path.GetTempPath(), "t-term-save");
            Directory.CreateDirectory(dir);
            Size size = tc.GetSize(12, 3);
            foreach (ScreenshotFileFormat format in new[] { ScreenshotFileFormat.Bmp, ScreenshotFileFormat.Gif, ScreenshotFileFormat.Jpeg,
                ScreenshotFileFormat.Png, ScreenshotFileFormat.Tiff })
            {
                string path = Path.Combine(dir, "screen." + format);
                // Every raster format is written at the pixel size GetSize gives for 12 by 3
                // cells.
                tc.Save(path, format);
                using (Image image = Image.FromFile(path))
                    Assert.Equal(size, image.Size);
            }
            using (Bitmap png = new Bitmap(Path.Combine(dir, "screen.Png")))
                Assert.Equal(tc.GetPaletteColor(7).ToArgb(), png.GetPixel(size.Width / 3 + 1, size.Height / 3 + 1).ToArgb()); // "rev" lies under it

            tc.Save(Path.Combine(dir, "screen.html"), ScreenshotFileFormat.Html);
            string html = File.ReadAllText(Path.Combine(dir, "screen.html"));
            Assert.Contains("<span style=\"color:#ff0000;background-color:#000000\">red</span>", html);
            // Special characters are escaped, and each run becomes a span with both colours;
            // reverse video swaps them.
            Assert.Contains("&lt;&amp;&gt; </span><span style=\"color:#000000;background-color:#e5e5e5\">rev", html);

            tc.Save(Path.Combine(dir, "screen.ans"), ScreenshotFileFormat.Ansi);
            // In the ANSI form, every run starts with a reset and uses the 256-colour form, with
            // bold added after the colours.
            Assert.StartsWith("\x1b[0;38;5;7;48;5;0mplain \x1b[0;38;5;1;48;5;0;1mred\x1b[0m" + Environment.NewLine,
                File.ReadAllText(Path.Combine(dir, "screen.ans")));

            tc.Save(Path.Combine(dir, "screen.txt"), ScreenshotFileFormat.None);
            // Plain text keeps each row with trailing blanks trimmed, including the empty third
            // row.
            Assert.Equal("plain red\n<&> rev\n\n", File.ReadAllText(Path.Combine(dir, "screen.txt")).Replace(Environment.NewLine, "\n"));
            Directory.Delete(dir, true);
        });
    }

    [Fact]
    public void RecordingWritesWhatIsReceivedUntilStopped()
    {
        Local.OnUiThread(delegate
        {
            TerminalControl tc = Small(10, 2, "before ");
            tc.StopRecording(true);
            StringWriter writer = new StringWriter();
            tc.StartRecording(writer);
            // Text written locally is not recorded; only what comes through Receive is.
            tc.Screen.Write("local ");
            Feed(tc, "\x1b[31mh\u00e9");
            // An é split across two Receive calls is put back together. The recording keeps
            // received escape sequences, while "before" and "after", fed outside the recording,
            // are left out.
            tc.Receive(new byte[] { 0xc3 });
            tc.Receive(new byte[] { 0xa9, (byte)'\n' });
            tc.StopRecording(false);
            Feed(tc, "after");

            Assert.Equal("\x1b[31mh\u00e9\u00e9\n", writer.ToString());
        });
    }
}
