/*
 * Run creates the client by reflection, connects and logs it in, then feeds MainLoop scripted
 * commands through Local.Run and returns everything it printed. The constructor rebuilds the
 * remote tree for the test user and the local directory, which then becomes current, so the
 * client's local paths land there. Dispose restores the old directory and deletes both trees.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using ComponentPro.IO;
using ComponentPro.Net;
using ComponentPro.Security;
using ComponentPro.Security.Certificates;
using Xunit;

/// <summary>
/// The FTP/SFTP console client against the local servers. Each test gets a fresh remote directory
/// in the test user's home and a fresh local working directory.
/// </summary>
public class FtpSftpConsoleTests : IDisposable
{
    private const string Remote = "/home/tester/t-sftp";
    private static readonly string LocalDir = Path.Combine(Path.GetTempPath(), "t-sftp-local");
    private static readonly Type Client = Type.GetType("FtpSftpSamples.FtpSftpConsoleClient, FtpSftpConsoleClient");
    private static readonly byte[] Big = new byte[300000];
    private readonly string _oldDir = Environment.CurrentDirectory;

    /// <summary>
    /// Each entry is Run's open argument, split on spaces. Only the three-word entries get the y
    /// answer to a certificate prompt, and only the port 22 entry must print no "passive" anywhere.
    /// </summary>
    public static TheoryData<string> Servers = new TheoryData<string> { "127.0.0.1 22", "127.0.0.1", "127.0.0.1 21 ex", "127.0.0.1 990 im" };

    public FtpSftpConsoleTests()
    {
        // A fixed seed gives the same bytes in every constructor call, so Part and the comparisons
        // against Big agree across tests.
        new Random(5).NextBytes(Big);
        Clean();
        Directory.CreateDirectory(Remote + "/tree/sub");
        File.WriteAllBytes(Remote + "/big.bin", Big);
        File.WriteAllText(Remote + "/a.txt", "hello\n");
        File.WriteAllText(Remote + "/tree/x.txt", "x");
        File.WriteAllText(Remote + "/tree/z.dat", "zz");
        File.WriteAllText(Remote + "/tree/sub/y.txt", "yyyyy");
        // Waits for chown, so the test user that Run logs in as owns the whole tree before any
        // command touches it.
        Process.Start("chown", "-R tester: " + Remote).WaitForExit();
        Directory.CreateDirectory(LocalDir);
        File.WriteAllBytes(Path.Combine(LocalDir, "half.bin"), Part(100000));
        Environment.CurrentDirectory = LocalDir;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _oldDir;
        Clean();
    }

    private static void Clean()
    {
        foreach (string dir in new[] { Remote, LocalDir })
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
    }

    private static byte[] Part(int length)
    {
        byte[] part = new byte[length];
        Array.Copy(Big, part, length);
        return part;
    }

    /// <summary>
    /// Runs the client's command loop with the console redirected, after opening the connection with
    /// the client's own OpenConnection (open's arguments) and logging in. The login is called
    /// directly: the client reads the password with Console.ReadKey, which Mono answers with empty
    /// keys forever when the input is redirected. A TLS connection's certificate prompt gets "y".
    /// </summary>
    private static string Run(string open, string input)
    {
        object client = Activator.CreateInstance(Client, true);
        string[] args = open.Split(' ');
        return Local.Run(() =>
        {
            // An empty open skips connecting, so MainLoop starts unconnected. "".Split(' ') still
            // gives one element, so no y is added.
            if (open.Length > 0)
            {
                Assert.True((bool)Client.GetMethod("OpenConnection", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, new object[] { args }));
                ((IRemoteFileSystem)Client.GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client))
                    .Authenticate(Local.User, Local.Password);
            }
            Client.GetMethod("MainLoop").Invoke(client, null);
        }, (args.Length == 3 ? "y\n" : "") + input + "quit\n");
    }

    [Theory, MemberData(nameof(Servers))]
    public void BrowsesTheServer(string open)
    {
        string output = Run(open, "help\ncd " + Remote + "\nmkdir made\ndir\ndir tree\nls\nls -l\ncd tree\ncd..\ncd/\n");

        Assert.Contains("putdir", output);
        Assert.True(Directory.Exists(Remote + "/made"));
        // a.txt holds hello and a line break, 6 bytes. The symbolic mode column is optional, so
        // listings with or without it match.
        Assert.Matches(@"\n(-rw-r--r-- )?644 \d{4}-\d\d-\d\d \d\d:\d\d +6 B a\.txt\n", output);
        Assert.Matches(@"\n(drwxr-xr-x )?755 [-\d :]{16} +4 KB tree\n", output);
        // After mkdir, the remote directory holds big.bin, a.txt, tree and made, which is 4
        // entries. tree holds x.txt, z.dat and sub, which is 3. Plain ls prints bare names.
        Assert.Matches("(?s)4 ftp file\\(s\\) found - .*3 ftp file\\(s\\) found - .*\na.txt\n.*4 ftp file\\(s\\) found", output);
        Assert.Matches("(?s)Current directory: \"" + Remote + "\".*Current directory: \"" + Remote + "/tree\""
            + ".*Current directory: \"" + Remote + "\".*Current directory: \"/\"", output);
        Assert.Equal(!open.EndsWith(" 22"), output.Contains("passive"));
    }

    [Theory, MemberData(nameof(Servers))]
    public void TransfersFilesAndTreesAndResumes(string open)
    {
        // rget fetches 300000 bytes, then finds nothing left. After the renames, the remote
        // big.bin has 100000 bytes, so rput sends 200000 more. The full file, renamed to half.bin,
        // outgrows the local 100000 bytes, and rget completes the local copy. Finally the remote
        // big.bin is the 6-byte a.txt.
        string output = Run(open, "cd " + Remote + "\nrget big.bin\nrget big.bin\nget a.txt\nput half.bin\n"
            + "ren big.bin orig.bin\nren half.bin big.bin\nrput big.bin\nrput big.bin\n"
            + "ren orig.bin half.bin\nrput half.bin\nrget half.bin\ndel big.bin\nren a.txt big.bin\nrget big.bin\n"
            + "getdir tree\nrmdir -r tree\nputdir tree\n");

        Assert.Matches(@"\n\d\d\.\d% completed\.\n(.*\n)*300000 byte\(s\) downloaded\n", output);
        Assert.Contains("File has been already downloaded", output);
        Assert.Contains("200000 byte(s) uploaded", output);
        Assert.Contains("File has been already uploaded", output);
        Assert.Contains("Remote file is larger than local file", output);
        Assert.Contains("200000 byte(s) downloaded", output);
        Assert.Contains("Local file is larger than remote file", output);
        Assert.Equal(Big, File.ReadAllBytes("big.bin"));
        Assert.Equal(Big, File.ReadAllBytes("half.bin"));
        Assert.Equal("hello\n", File.ReadAllText("a.txt"));
        Assert.Equal("yyyyy", File.ReadAllText("tree/sub/y.txt"));
        // rmdir -r deleted the remote tree, so these files exist again only through putdir, from
        // the local copy that getdir made.
        Assert.Equal("yyyyy", File.ReadAllText(Remote + "/tree/sub/y.txt"));
        Assert.Equal("zz", File.ReadAllText(Remote + "/tree/z.dat"));
    }

    [Theory, MemberData(nameof(Servers))]
    public void DeletesRenamesAndSizesUp(string open)
    {
        string output = Run(open, "cd " + Remote + "\ncalc tree\ncalc -r tree\ncalc *.txt\nren a.txt b.txt\ndel b.txt\n"
            + "del tree/*.txt\ncalc -r tree\ndel -r tree\nn\ncalc -r tree\ndel -r tree\ny\ncalc -r tree\nrmdir tree/sub\n"
            + "mkdir tree/again\nrmdir -r tree\ndel\n");

        // In order: x.txt 1 + z.dat 2 = 3; plus sub/y.txt 5 = 8; a.txt 6; 7 without x.txt, twice;
        // 0 once the tree is gone.
        Assert.Matches("(?s)Total size: 3 B.*Total size: 8 B.*Total size: 6 B.*Total size: 7 B.*Total size: 7 B.*Total size: 0 B", output);
        Assert.Contains("Usage: del [-r] names", output);
        Assert.False(File.Exists(Remote + "/a.txt") || File.Exists(Remote + "/b.txt") || Directory.Exists(Remote + "/tree"));
        Assert.True(File.Exists(Remote + "/big.bin"));
    }

    [Theory, MemberData(nameof(Servers))]
    public void MeasuresTheClockSwitchesTypesAndCloses(string open)
    {
        string output = Run(open, "timedif\nascii\nbinary\nclose\npwd\n");

        // "and the server: " is 16 characters long, so the substring starts at the time difference
        // and runs to the end of that line.
        string dif = output.Substring(output.IndexOf("and the server: ") + 16).Split('\n')[0];
        Assert.InRange(TimeSpan.Parse(dif).TotalSeconds, -3, 3);
        Assert.Contains("Transfer type is switched to ASCII.\n", output);
        Assert.Contains("Transfer type is switched to BINARY.\n", output);
        Assert.Matches("Disconnecting...\n(.*\n)*Ftp-Sftp> Not connected.\n", output);
        Assert.Empty(Directory.GetFiles("/home/tester", "timedif-*"));
    }

    [Fact]
    public void FtpSetsPermissionsListsActiveAndPassiveAndRefusesCcc()
    {
        // Plain FTP only. chmod -r sets 640 on every file down to tree/sub/y.txt, and active, then
        // passive, switch the listing's data mode back and forth.
        string output = Run("127.0.0.1", "cd " + Remote + "\nchmod 600 a.txt\nchmod -r 640 tree\nactive\nls\ndir\ndir tree/sub\npassive\nls\nccc\n");

        Assert.Matches(@"\n-rw------- 600 [-\d :]{16} +6 B a\.txt\n", output);
        Assert.Matches(@"\n-rw-r----- 640 [-\d :]{16} +5 B y\.txt\n", output);
        Assert.Matches("(?s)Passive mode is off.*\nbig.bin\n.*Passive mode is on.*\nbig.bin\n", output);
        Assert.Contains("The control connection is not secured.", output);
        Assert.Contains("500 Unknown command.", Run("127.0.0.1 21 ex", "ccc\n"));
    }

    [Fact]
    public void HarmlessMistakesPrintTheirMessage()
    {
        // With no connection, a port of x and a port of 0 are both refused. StartsWith proves that
        // nothing is printed before the first prompt.
        string output = Run("", "pwd\nopen 127.0.0.1 x\nopen 127.0.0.1 0\nfoo\nhelp\n");

        Assert.StartsWith("Ftp-Sftp> Not connected.\nFtp-Sftp> Invalid port number.\nFtp-Sftp> Invalid port number.\n"
            + "Ftp-Sftp> 'foo' is not recognized as a supported command.\nFtp-Sftp> ?         open", output);
    }

    [Fact]
    public void EachProtocolFallsBackToTheOtherOnItsMessage()
    {
        // 2121 must end at an Ftp> prompt and 991 at an Sftp> prompt. Yet the Ftp class alone,
        // connecting to 991, throws with a message about an SSH server.
        Assert.Contains("Ftp>Current directory: \"/home/tester\"", Run("127.0.0.1 2121", "pwd\n"));
        Assert.Contains("Sftp>PWD\nOK\nCurrent directory: \"/home/tester\"", Run("127.0.0.1 991", "pwd\n"));
        Exception ex = Assert.ThrowsAny<Exception>(() => new Ftp().Connect(Local.Host, 991));
        Assert.Contains("connect to an SSH server", ex.Message);
    }

    [Fact]
    public void TheCertificateStatusTellsAnUnknownAuthorityAndAddToTrustedRootStoresIt()
    {
        CertificateVerificationStatus status = CertificateVerificationStatus.EvthrGeneric;
        X509Certificate2 certificate = null;
        Ftp ftp = new Ftp();
        ftp.CertificateReceived += (sender, e) => { status = e.Status; certificate = e.ServerCertificates[0]; };
        ftp.Connect(Local.Host, 21, SecurityMode.Explicit);
        // This handler leaves AddToTrustedRoot unset, and the login must throw. The status and the
        // first server certificate are kept for the checks below.
        Assert.ThrowsAny<Exception>(() => ftp.Authenticate(Local.User, Local.Password));
        Assert.Equal(CertificateVerificationStatus.EvthrUnknownCa, status);
        Assert.Equal("CN=127.0.0.1", certificate.Subject);

        int stored;
        try
        {
            ftp = new Ftp();
            // Only this connection's handler sets AddToTrustedRoot, and its login must then
            // succeed over a secured connection.
            ftp.CertificateReceived += (sender, e) => e.AddToTrustedRoot = true;
            ftp.Connect(Local.Host, 21, SecurityMode.Explicit);
            ftp.Authenticate(Local.User, Local.Password);
            Assert.True(ftp.IsConnectionSecured);
        }
        finally
        {
            // The count is taken before the removal, and the removal sits in finally, so the
            // CurrentUser Root store loses this certificate even when the login fails.
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            stored = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count;
            store.Remove(certificate);
            store.Close();
        }
        Assert.Equal(1, stored);
    }
}
