/*
 * Runs the SftpList console program's Main by reflection with given arguments and typed input,
 * then checks its output and trace log against the local server. The tests cover listing, the /i
 * and /l options, prompts for missing credentials, errors and help text, and refusal of an FTP
 * port.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using ComponentPro.Diagnostics;
using ComponentPro.Net;
using Xunit;

public class SftpListTests
{
    private static readonly Type Program = Type.GetType("ComponentPro.Samples.Program, SftpList");
    /// <summary>
    /// The address has the form user:password@host:port, so the program needs no prompts.
    /// </summary>
    private const string Address = Local.User + ":" + Local.Password + "@" + Local.Host + ":22";

    /// <summary>Runs SftpList's Main; its item count is static, so it starts again from 0 here.</summary>
    private static string List(string input, params string[] args)
    {
        Program.GetField("_count", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        MethodInfo main = Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // Local.Run feeds the input to the program and returns what the program wrote.
        return Local.Run(() => main.Invoke(null, new object[] { args }), input);
    }

    [Fact]
    public void ListsADirectoryWithModeDateSizeAndName()
    {
        string output = List("", Address + "/etc");

        Assert.Contains(" SFTP server: 127.0.0.1:22\r\n", output);
        Assert.Contains(" Directory of /etc\r\n", output);
        // The mode is shown in octal digits, followed by date and time, a size in B or KB, and the
        // name.
        Assert.Matches(@"\n644 \d{4}-\d\d-\d\d \d\d:\d\d +[\d.]+ (B|KB) passwd\n", output);
        Assert.Matches(@"\n755 [-\d :]{16} +4 KB \.\.\n", output);
        // The server runs on this host, so the item count equals the number of local /etc entries.
        Assert.EndsWith(Directory.GetFileSystemEntries("/etc").Length + " items found.\n", output);
    }

    [Fact]
    public void TheEventGivesTheSameEntriesAndTheLogTracesTheRequests()
    {
        string log = AppDomain.CurrentDomain.BaseDirectory + "SftpList.log";
        File.Delete(log);
        string listed = List("", Address + "/etc");
        string received = List("", Address + "/etc", "/i", "/l");
        // The /l run adds a trace listener that writes SftpList.log. Removing and closing it
        // ensures the file is complete before it is read.
        TraceListener listener = XTrace.Listeners.Last();
        XTrace.Listeners.Remove(listener);
        listener.Close();

        // Lines are compared after sorting, so the event-based listing may produce them in another
        // order.
        Assert.Equal(listed.Split('\n').OrderBy(l => l), received.Split('\n').OrderBy(l => l));
        string trace = File.ReadAllText(log);
        Assert.Contains("Connecting to 127.0.0.1:22", trace);
        Assert.Contains("Authenticated as tester", trace);
        Assert.Contains("> LIST /etc", trace);
    }

    [Fact]
    public void AsksForWhatTheAddressLeavesOut()
    {
        // Prompts appear in the output without a newline because the typed answers are not echoed.
        Assert.StartsWith("Password:  SFTP server", List(Local.Password + "\n", Local.User + "@" + Local.Host + "/tmp"));
        Assert.StartsWith("Username: Password:  SFTP server", List(Local.User + "\n" + Local.Password + "\n", Local.Host + "/tmp"));
    }

    [Fact]
    public void ReportsAMissingPathAWrongPasswordAndGivesHelp()
    {
        Assert.StartsWith("Unable to list contents of /no-such-dir. Check if the path is correct. Error: No such file",
            List("", Address + "/no-such-dir"));
        Assert.StartsWith("Password: Unable to connect to 127.0.0.1:22. Error: Permission denied",
            List("wrong\n", Local.User + "@" + Local.Host + "/"));
        Assert.StartsWith("Display a list of files", List(""));
        Assert.StartsWith("Display a list of files", List("", Address + "/", "/x"));
    }

    [Fact]
    public void AnFtpServerIsRefusedAtOnce()
    {
        // Port 2121 is expected to be an FTP server, and the Sftp connect rejects it.
        Exception ex = Assert.ThrowsAny<Exception>(() => new Sftp().Connect(Local.Host, 2121));
        Assert.Contains("SFTP does not support FTP", ex.Message);
    }
}
