/*
 * Runs an interactive console client for FTP and SFTP servers on top of the ComponentPro remote
 * file system API. Main can connect and log in using the command-line arguments, then hands
 * control to MainLoop, which reads a line, splits it into a command word, a parameter array and a
 * raw parameter string, and calls one handler per command. Every handler works through the single
 * _client field, which OpenConnection replaces through Init: it picks Ftp or Sftp by port and, if
 * the error message says the server speaks the other protocol, retries with the other type. Init
 * wires progress, command-response and certificate events to handlers that print to the console
 * and prompt the user. _operationTime is shared: transfer handlers reset it and Progress uses it
 * to throttle output, while exceptions from handlers end in MainLoop's catch, which prints them
 * and may disconnect.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ComponentPro.IO;
using ComponentPro.Net;
using ComponentPro.Security;
using ComponentPro.Security.Certificates;
using ComponentPro.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FtpSftpSamples
{
    /// <summary>
    /// Holds the one active client and every command handler; Main creates a single instance that
    /// lives for the whole session.
    /// </summary>
    class FtpSftpConsoleClient
    {
        /// <summary>
        /// The current connection, typed as the shared interface so most handlers work for both
        /// protocols. It is null before the first open and after close, and handlers that read its
        /// State then throw into MainLoop's catch.
        /// </summary>
        private ComponentPro.IO.IRemoteFileSystem _client;
        /// <summary>
        /// Time of the last progress line printed. Most transfer handlers set it to now before
        /// starting, so Progress waits a full second before its first report; the initial MinValue
        /// lets the very first report print at once.
        /// </summary>
        private DateTime _operationTime = DateTime.MinValue;

        /// <summary>
        /// Makes the given client current. Any previous client is disconnected first, which matters
        /// on OpenConnection's retry path, where the first attempt's client is replaced. Timeout is
        /// set to 25 * 1000, Progress is subscribed, and then the protocol-specific handlers are
        /// added.
        /// </summary>
        public void Init(ComponentPro.IO.IRemoteFileSystem client)
        {
            if (_client != null)
                _client.Disconnect();

            _client = client;
            _client.Timeout = 25 * 1000;
            _client.Progress += Progress;

            // Anything that is not Ftp is treated as Sftp. Only Ftp gets the two certificate
            // events used during secure connections; both types get CommandResponse, so the
            // protocol dialogue is echoed either way.
            Ftp ftp = _client as Ftp;
            if (ftp == null)
            {
                Sftp sftp = _client as Sftp;

                sftp.CommandResponse += CommandResponse;
            }
            else
            {
                ftp.CertificateReceived += _client_CertificateReceived;
                ftp.CertificateRequired += _client_CertificateRequired;
                ftp.CommandResponse += CommandResponse;
            }
        }

        /// <summary>
        /// Prints a banner, then, if arguments were given, treats them as "hostname [port]
        /// [security]" and tries to connect and log in before the interactive loop starts. Errors
        /// in that first attempt are printed, and the loop still runs so the user can retry with
        /// open.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Ftp-Sftp Console Client Demo");
            Console.WriteLine("UltimateFtp and UltimateSftp are available at http://www.componentpro.com");
            Console.WriteLine();
            Console.ResetColor();

            FtpSftpConsoleClient client = new FtpSftpConsoleClient();

            if (args.Length > 0)
            {
                try
                {
                    if (client.OpenConnection(args))
                    {
                        // Passing null makes AuthenticateUser prompt for the user name as well as
                        // the password.
                        client.AuthenticateUser(null);
                    }
                }
                catch (Exception ex)
                {
                    ConsoleUtil.WriteError(ex.Message);
                }
            }

            // Returns only when a quit command is entered.
            client.MainLoop();
        }


        /// <summary>
        /// Splits command arguments into options (words starting with '-') and plain parameters,
        /// then checks three ranges: total count min..max, options minopts..maxopts and parameters
        /// minparams..maxparams. An empty output comes back as null rather than an empty array,
        /// which callers rely on when they test roptions != null. Example: del passes ['-r','logs']
        /// with limits 1,2,0,1,1,1 and gets options ['-r'], params ['logs'] and true; ['a','b']
        /// fails because two params exceed maxparams 1.
        /// </summary>
        static bool GetOptionsAndParams(string[] parameters, int min, int max, int minopts, int maxopts, out string[] outOptions, int minparams, int maxparams, out string[] outParams)
        {
            // A null argument list is accepted only when the command allows zero arguments.
            if (parameters == null)
            {
                outOptions = null;
                outParams = null;
                return (min == 0);
            }

            if ((parameters.Length < min) || (parameters.Length > max))
            {
                outOptions = null;
                outParams = null;
                return false;
            }

            List<string> foundOptions = new List<string>();
            List<string> foundParams = new List<string>();

            foreach (string param in parameters)
            {
                // Any word whose first character is '-' counts as an option, whatever follows, so
                // callers compare the option against '-r' themselves, and a parameter can never
                // start with '-'.
                if (param[0] == '-')
                    foundOptions.Add(param);
                else
                    foundParams.Add(param);
            }

            // All four count limits are checked together; breaking any one of them gives false
            // with both outputs null.
            if ((foundOptions.Count < minopts) || (foundOptions.Count > maxopts) || (foundParams.Count < minparams) || (foundParams.Count > maxparams))
            {
                outOptions = null;
                outParams = null;
                return false;
            }

            outOptions = foundOptions.Count == 0 ? null : foundOptions.ToArray();
            outParams = foundParams.Count == 0 ? null : foundParams.ToArray();
            return true;
        }

        /// <summary>
        /// Reads a line from the keyboard for password entry, printing '*' for each accepted
        /// character instead of the character itself. Enter ends input. Backspace removes the last
        /// character and erases one star. Other keys are kept only if printable or Tab, so control
        /// characters below space are dropped.
        /// </summary>
        public static string ReadLine()
        {
            StringBuilder line = new StringBuilder();
            bool endOfLine = false;

            while (!endOfLine)
            {
                // ReadKey(true) suppresses the console's own echo, so typed characters never
                // appear.
                ConsoleKeyInfo keyInfo = Console.ReadKey(true);
                switch (keyInfo.Key)
                {
                    case ConsoleKey.Enter:
                        endOfLine = true;
                        break;
                    case ConsoleKey.Backspace:
                        if (line.Length > 0)
                        {
                            line = line.Remove(line.Length - 1, 1);
                            // KeyChar here is the backspace character, so backspace, space,
                            // backspace steps left, blanks the star and steps left again.
                            Console.Write(keyInfo.KeyChar);
                            Console.Write(" ");
                            Console.Write(keyInfo.KeyChar);
                        }
                        break;
                    default:
                        if ((keyInfo.KeyChar >= ' ') || (keyInfo.Key == ConsoleKey.Tab))
                        {
                            line = line.Append(keyInfo.KeyChar);
                            Console.Write("*");
                        }
                        break;
                }
            }

            Console.WriteLine();
            return line.ToString();
        }

        /// <summary>
        /// Echoes protocol traffic in dark grey. Each event carries either a command sent or a
        /// response received, and the command text is used whenever it is present.
        /// </summary>
        public void CommandResponse(object sender, CommandResponseEventArgs e)
        {
            if (e.Command != null)
                ConsoleUtil.WriteLine(ConsoleColor.DarkGray, e.Command);
            else
                ConsoleUtil.WriteLine(ConsoleColor.DarkGray, e.Response);
        }

        /// <summary>
        /// Prints transfer progress at most about once a second, using _operationTime as the time
        /// of the last print and moving it on each print. The Transferred states always print a
        /// final 100% line, so completion shows even when the last throttled report was lower.
        /// Example: after a handler resets the mark, a report at 0.6 s is skipped, and one at 1.2 s
        /// prints and moves the mark to that moment.
        /// </summary>
        public void Progress(object sender, FileSystemProgressEventArgs e)
        {
            switch (e.State)
            {
                case TransferState.Transferring:
                case TransferState.TransferringResume:
                    if ((DateTime.Now - _operationTime).TotalSeconds > 1)
                    {
                        // The 00.0 format pads to two integer digits and one decimal, so 7.5
                        // prints as "07.5% completed."
                        ConsoleUtil.WriteInfo(string.Format("{0:00.0}% completed.", e.Percentage));
                        _operationTime = DateTime.Now;
                    }
                    break;
                case TransferState.Transferred:
                case TransferState.TransferredResume:
                    ConsoleUtil.WriteInfo(string.Format("{0:00.0}% completed.", 100.0f)); // display 100% complete
                    break;
            }
        }

        /// <summary>
        /// Prints the command list for the current client type; with no client, only the commands
        /// usable before connecting are listed. The Ftp list includes active, passive and ccc,
        /// which the Sftp list leaves out.
        /// </summary>
        void ShowHelp()
        {
            Console.ForegroundColor = ConsoleColor.Green;

            if (_client is Ftp)
            {
                Console.WriteLine("!         disconnect   rmdir       timedif");
                Console.WriteLine("?         exit         user        ccc");
                Console.WriteLine("ascii     help         chmod       connect");
                Console.WriteLine("active    ls           get         del");
                Console.WriteLine("binary    mkdir        put         cls");
                Console.WriteLine("bye       open         rget        ren");
                Console.WriteLine("cd        passive      rput        calc");
                Console.WriteLine("close     pwd          putdir      ");
                Console.WriteLine("dir       quit         getdir");
            }
            else if (_client is Sftp)
            {
                Console.WriteLine("!         disconnect   rmdir       timedif");
                Console.WriteLine("?         exit         user        cls");
                Console.WriteLine("ascii     help         connect     del");
                Console.WriteLine("ls        get          put         chmod");
                Console.WriteLine("binary    mkdir        rget");
                Console.WriteLine("bye       open         ren");
                Console.WriteLine("cd        rput         putdir");
                Console.WriteLine("close     pwd          getdir");
                Console.WriteLine("dir       quit         calc");
            }
            else
            {
                Console.WriteLine("?         open         help        quit");
                Console.WriteLine("bye");
            }

            Console.ResetColor();
        }

        /// <summary>
        /// Disconnects and drops the client, so the prompt falls back to "Ftp-Sftp&gt; " and the
        /// next open chooses a protocol from scratch. A client that is already NotConnected is kept
        /// as it is, and only the error is printed.
        /// </summary>
        void CloseConnection()
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            ConsoleUtil.WriteInfo("Disconnecting...");

            _client.Disconnect();
            // Clearing the field lets a later open pass the "Already connected" check.
            _client = null;
        }

        /// <summary>
        /// Parses "hostname [port] [security]", prompting for it when no parameters were given,
        /// then picks the protocol by port. Ports 21, 990 and 991 create an Ftp client with the
        /// chosen security mode, and any other port creates an Sftp client. Returns true only after
        /// a successful Connect; every failure is printed and returns false, so callers
        /// authenticate only on true.
        /// </summary>
        bool OpenConnection(string[] parameters)
        {
            try
            {
                // A client that exists but is NotConnected may be replaced; only a live connection
                // blocks opening.
                if ((_client != null) && (_client.State != RemoteFileSystemState.NotConnected))
                {
                    ConsoleUtil.WriteError("Already connected. Disconnect first.");
                    return false;
                }

                string hostName;

                if ((parameters == null) || (parameters.Length == 0))
                {
                    ConsoleUtil.WriteInfo("Usage: hostname [port] [security]\r\n   port       The server port (eg. 21 or 22)\r\n   security   This can be explicit(ex) or implicit(im).");

                    // Keeps asking until a line with non-blank text is entered.
                    while (true)
                    {
                        Console.Write("Connect to: ");
                        hostName = Console.ReadLine();

                        if (hostName.Trim().Length != 0)
                            break;

                        ConsoleUtil.WriteError("Host name cannot be empty");
                    }

                    // The typed line is split with the same parser MainLoop uses, so "host 22"
                    // becomes two parameters.
                    parameters = ConsoleUtil.ParseParams(hostName);

                    if (parameters.Length == 0)
                    {
                        ConsoleUtil.WriteError("Host cannot be empty");
                        return false;
                    }
                }

                // More than three words cannot match the usage, so only the usage text is printed.
                if (parameters.Length > 3)
                {
                    ConsoleUtil.WriteInfo("Usage: hostname [port] [security]\r\n   port    The server port (eg. 21 or 22)\r\n   security   This can be explicit(ex) or implicit(im).");
                    return false;
                }

                hostName = parameters[0];
                int port = 0;
                SecurityMode securityMode = SecurityMode.None;

                // Example traces: "host" alone gives port 21 and plain FTP; "host 2222" gives Sftp
                // on 2222; "host 990 im" gives Ftp with implicit security. With two words, the
                // security mode stays None.
                switch (parameters.Length)
                {
                    case 1:
                        port = 21;
                        break;

                    case 2:
                        // A parse failure becomes -1, so the single range check rejects both
                        // non-numbers and values outside 1..65535.
                        try { port = int.Parse(parameters[1]); }
                        catch { port = -1; }

                        if ((port <= 0) || (port > 65535))
                        {
                            ConsoleUtil.WriteError("Invalid port number.");
                            return false;
                        }

                        break;

                    case 3:
                        try { port = int.Parse(parameters[1]); }
                        catch { port = -1; }

                        if ((port <= 0) || (port > 65535))
                        {
                            ConsoleUtil.WriteError("Invalid port number.");
                            return false;
                        }

                        // The long forms are compared ignoring case, while the short "im" and "ex"
                        // use the case-sensitive default. Any other word leaves SecurityMode.None
                        // without an error.
                        if ((string.Compare(parameters[2], "implicit", true) == 0) || (string.Compare(parameters[2], "im") == 0))
                            securityMode = SecurityMode.Implicit;
                        else if ((string.Compare(parameters[2], "explicit", true) == 0) || (string.Compare(parameters[2], "ex") == 0))
                            securityMode = SecurityMode.Explicit;

                        break;
                }

                try
                {
                    // Only these three ports select FTP; 22 and every other value select SFTP, and
                    // only Ftp's Connect receives the security mode.
                    switch (port)
                    {
                        case 21:
                        case 990:
                        case 991:
                            Init(new Ftp());
                            _client.Connect(hostName, port, securityMode);
                            break;

                        default:
                            Init(new Sftp());
                            _client.Connect(hostName, port);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The fallback works by matching text inside the exception message; any other
                    // error is rethrown to the outer catch, which prints it. The retried Connect
                    // is not wrapped, so its own failure also lands in the outer catch and returns
                    // false.
                    if (ex.Message.IndexOf("SFTP does not support FTP") != -1)
                    {
                        Init(new Ftp());
                        _client.Connect(hostName, port, securityMode);
                    }
                    else if (ex.Message.IndexOf("connect to an SSH server") != -1)
                    {
                        Init(new Sftp());
                        _client.Connect(hostName, port);
                    }
                    else
                        throw;
                }

                return true;
            }
            catch (Exception ex)
            {
                ConsoleUtil.WriteError(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Turns a single verification status flag into a readable sentence. The generic case adds
        /// the error code in hexadecimal, so code 255 prints as "ff". Any flag without a case falls
        /// back to its enum name.
        /// </summary>
        static string GetCertProblem(CertificateVerificationStatus status, int code)
        {
            switch (status)
            {
                case CertificateVerificationStatus.EvthrNotTimeValid:
                    return "Server's certificate has expired or is not valid yet.";

                case CertificateVerificationStatus.EvthrRevoked:
                    return "Server's certificate has been revoked.";

                case CertificateVerificationStatus.EvthrUnknownCa:
                    return "Server's certificate was issued by an unknown authority.";

                case CertificateVerificationStatus.EvthrUntrusted:
                    return "Server's certificate was issued by an untrusted authority.";

                case CertificateVerificationStatus.EvthrUnknown:
                    return "Server's certificate does not chain up to a trusted root authority.";

                case CertificateVerificationStatus.EvthrBadFormat:
                    return "Server's certificate is malformed.";

                case CertificateVerificationStatus.EvthrWrongHost:
                    return "Server hostname does not match the certificate.";

                case CertificateVerificationStatus.EvthrGeneric:
                    return string.Format("Error {0:x} encountered while validating server's certificate.", code);

                default:
                    return status.ToString();
            }
        }

        /// <summary>
        /// Answers a server's request for a client certificate by listing the current user's
        /// personal store and letting the user pick one. An empty store, or choice 0, leaves no
        /// certificate set, so none is offered.
        /// </summary>
        static void _client_CertificateRequired(object sender, CertificateRequiredEventArgs e)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certificates = store.Certificates;

            if (certificates.Count == 0)
            {
                e.Certificates = null;
                return;
            }

            Console.WriteLine("Select certificate:");

            // The loop runs Count + 1 times: entry 0 is the skip choice and entry i shows
            // certificate i - 1, so the printed numbers match the numbers accepted below. Example:
            // with two certificates the menu lists 0, 1 and 2, and entering 2 picks
            // certificates[1].
            for (int i = 0; i <= certificates.Count; i++)
            {
                if (i == 0)
                    Console.WriteLine(string.Format("{0}. [Nothing, skip this step]", i));
                else
                    Console.WriteLine(string.Format("{0}. {1}", i, certificates[i - 1].SubjectName.Name));
            }

            // Repeats until a valid choice. Non-numeric input and numbers outside 0..Count print
            // an error and ask again.
            while (true)
            {
                Console.Write(string.Format("Select certificate [0 - {0}]: ", certificates.Count));
                int index;
                try
                {
                    index = int.Parse(Console.ReadLine());
                }
                catch
                {
                    Console.WriteLine("ERROR: Wrong certificate index input!");
                    continue;
                }

                if (index > 0 && index <= certificates.Count)
                {
                    e.Certificates = new X509Certificate2Collection();
                    e.Certificates.Add(certificates[index - 1]);
                    break;
                }
                else if (index == 0)
                    break;
                else
                    Console.WriteLine(string.Format("ERROR: You must enter number between 0 and {0}.", certificates.Count));
            }
        }

        /// <summary>
        /// Reports why the server certificate raised verification, shows its subject, issuer and
        /// validity dates, and asks whether to accept it. Only the first entry of
        /// ServerCertificates is shown. "a" sets AddToTrustedRoot, "y" sets Accept, and any other
        /// answer sets neither flag.
        /// </summary>
        static void _client_CertificateReceived(object sender, CertificateReceivedEventArgs e)
        {
            X509Certificate2 serverCert = e.ServerCertificates[0];
            CertificateVerificationStatus status = e.Status;
            // Status is treated as a flag set: each enum value found in it is cleared with XOR and
            // described on its own line. A status combining EvthrNotTimeValid and EvthrWrongHost
            // therefore yields two lines, and a zero-valued member never matches because the AND
            // is zero.
            CertificateVerificationStatus[] statuses = (CertificateVerificationStatus[])Enum.GetValues(typeof(CertificateVerificationStatus));

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < statuses.Length; i++)
            {
                if ((status & statuses[i]) != 0)
                {
                    status ^= statuses[i];
                    sb.AppendFormat("{0}\r\n", GetCertProblem(statuses[i], e.ErrorCode));
                }
            }

            Console.WriteLine("Issue: " + sb.ToString());

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Subject: " + serverCert.SubjectName.Name);
            Console.WriteLine("Issuer: " + serverCert.IssuerName.Name);
            Console.WriteLine("Effective Date: " + serverCert.NotBefore);
            Console.WriteLine("Expiry Date: " + serverCert.NotAfter);
            Console.ResetColor();

            Console.Write("Do you want to accept this certificate (Add to trusted list, Yes, No) [a,y,n]?");
            // Trimming and lowering first means answers such as " A" or "Y" are accepted.
            string yesNoRes = Console.ReadLine().Trim().ToLower();

            if (yesNoRes == "a")
                e.AddToTrustedRoot = true;
            else if (yesNoRes == "y")
                e.Accept = true;
        }

        /// <summary>
        /// Sends the FTP clear-command-channel request, which returns the control connection to
        /// plain text; it only runs on an Ftp client whose control connection is currently secured.
        /// For any other client type it returns silently.
        /// </summary>
        void Ccc()
        {
            Ftp ftp = _client as Ftp;
            if (ftp == null)
                return;

            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (!ftp.IsConnectionSecured)
            {
                ConsoleUtil.WriteError("The control connection is not secured.");
                return;
            }

            ftp.ClearCommandChannel();
        }

        /// <summary>
        /// Logs in on the open connection. With no parameters the user name is read from the
        /// console, with one parameter it is that word, and with more only the usage is printed.
        /// The password is always read through the masked ReadLine, and failures from Authenticate
        /// propagate to the caller.
        /// </summary>
        void AuthenticateUser(string[] parameters)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            string username = null;

            if ((parameters == null) || (parameters.Length == 0))
            {
                Console.Write("User: ");
                username = Console.ReadLine();
            }
            else if (parameters.Length == 1)
                username = parameters[0];
            else
            {
                ConsoleUtil.WriteInfo("Usage: auth [username]");
                return;
            }

            Console.Write("Password: ");
            string password = ReadLine();
            _client.Authenticate(username, password);
        }

        void ShowCurrentDirectory()
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            string path = _client.GetCurrentDirectory();
            ConsoleUtil.WriteInfo("Current directory: \"" + path + "\"");
        }

        /// <summary>
        /// Implements chmod for FTP only, and does nothing for other client types. It accepts an
        /// optional '-r' and exactly two parameters, the mode and a path. If the path's last
        /// segment holds * or ?, that segment becomes a name mask for a bulk change; otherwise one
        /// file is changed. With -r and no wildcard, the whole path is treated as a directory and
        /// every file under it is matched with "*.*".
        /// </summary>
        void SetFilePermissions(string[] parameters)
        {
            Ftp ftp = _client as Ftp;
            if (ftp == null)
                return;

            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            string[] rparams;
            string[] roptions;

            // Limits: two or three words in all, at most one option, and exactly two parameters.
            if (!GetOptionsAndParams(parameters, 2, 3, 0, 1, out roptions, 2, 2, out rparams))
            {
                ConsoleUtil.WriteInfo("Usage: chmod [-r] mode names\r\n" +
                  "   -r           Set permissions of specified files from all subdirectories.\r\n" +
                  "   mode         The desired numeric permissions (e.g 644 - This gives the file\r\n" +
                  "                read/write by the owner and only read by everyone else\r\n" +
                  "                (-rw-r--r--)).\r\n" +
                  "   names        Specifies a list of one or more files or directories.\r\n" +
                  "                Wildcards may be used to set multiple files. If a directory\r\n" +
                  "                is specified, all files within the directory will be set.");

                return;
            }

            // Only the exact option "-r" turns on recursion; any other single option passes the
            // parser but is ignored here.
            RecursionMode recursion = (roptions != null) && (roptions[0] == "-r") ? RecursionMode.AllSubdirectories : RecursionMode.CurrentDirectory;
            string attributes = rparams[0];
            string name = rparams[1];
            string rremoteDirectory = FileSystemPath.GetRemoteDirectoryName(name);
            string rfileNameMask = FileSystemPath.GetRemoteFileName(name);

            if (recursion != RecursionMode.CurrentDirectory)
            {
                if (rfileNameMask.IndexOfAny(new Char[] { '*', '?' }) == -1)
                {
                    rremoteDirectory = name;
                    rfileNameMask = "*.*";
                }
            }

            if (rfileNameMask.IndexOfAny(new Char[] { '*', '?' }) != -1)
            {
                ftp.SetMultipleFilesPermissions(rremoteDirectory, attributes, recursion, new NameSearchCondition(rfileNameMask));
            }
            else
            {
                ftp.SetFilePermissions(name, attributes);
            }
        }

        /// <summary>
        /// Changes to rawParams, which keeps inner spaces with surrounding quotes removed, then
        /// prints the new location. MainLoop passes a null parameters array for a fixed target ("/"
        /// for cd\ and cd/), so the change always happens. A non-null empty array, from a bare
        /// "cd", skips the change and only prints the current directory.
        /// </summary>
        void ChangeDirectory(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if ((parameters == null) || (parameters.Length >= 1))
                _client.SetCurrentDirectory(rawParams);

            ShowCurrentDirectory();
        }

        void ChangeDirectoryUp()
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            // ".." is passed to the server as a relative path, moving one level up from wherever
            // the session is.
            _client.SetCurrentDirectory("..");
            ShowCurrentDirectory();
        }

        /// <summary>
        /// Deletes one file, or the files matching a mask, optionally through all subdirectories.
        /// As in chmod, -r without a wildcard turns the whole path into a directory cleared with
        /// mask "*.*". Example: "del -r /tmp" asks for confirmation, then calls
        /// DeleteDirectory("/tmp", true, "*.*"), while "del a.txt" calls DeleteFile.
        /// </summary>
        void DeleteFiles(string[] parameters)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            string[] rparams;
            string[] roptions;
            string confirm;

            if (!GetOptionsAndParams(parameters, 1, 2, 0, 1, out roptions, 1, 1, out rparams))
            {
                ConsoleUtil.WriteInfo("Usage: del [-r] names\r\n   -r           Delete specified files from all subdirectories.\r\n   names        Specifies a list of one or more files or directories.\r\n                Wildcards may be used to delete multiple files. If a directory\r\n                is specified, all files within the directory will be deleted.");
                return;
            }

            bool recursive = (roptions != null) && (roptions[0] == "-r");

            string name = rparams[0];
            string rremoteDirectory = FileSystemPath.GetRemoteDirectoryName(name);
            string rfileNameMask = FileSystemPath.GetRemoteFileName(name);

            if (recursive)
            {
                if (rfileNameMask.IndexOfAny(new Char[] { '*', '?' }) == -1)
                {
                    rremoteDirectory = name;
                    rfileNameMask = "*.*";
                }
            }

            if (rfileNameMask.IndexOfAny(new Char[] { '*', '?' }) != -1)
            {
                // Only the exact mask "*.*" asks for confirmation; other masks such as "*" or
                // "*.log" delete without asking.
                if (rfileNameMask == "*.*")
                {
                    // Only a lowercase "y" or "n" ends the prompt; any other answer asks again.
                    do
                    {
                        Console.Write("Are you sure you want to delete all files [y/n]?");
                        confirm = Console.ReadLine();
                        if (confirm == "n")
                            return;
                    }
                    while (confirm != "y");
                }

                // Delete multiple files from the server.
                _client.DeleteDirectory(rremoteDirectory, recursive, rfileNameMask);
            }
            else
            {
                _client.DeleteFile(name);
            }
        }

        /// <summary>
        /// Computes the total size of matching remote files, using the same path splitting as del.
        /// With a mask, the directory and mask go to GetDirectorySize; otherwise the full path is
        /// passed as the directory. The result is printed through FormatSize.
        /// </summary>
        void CalculateFiles(string[] parameters)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            string[] rparams;
            string[] roptions;

            if (!GetOptionsAndParams(parameters, 1, 2, 0, 1, out roptions, 1, 1, out rparams))
            {
                ConsoleUtil.WriteInfo("Usage: calc [-r] names\r\n   -r           Calculate total size of the specified files from all\r\n                subdirectories.\r\n   names        Specifies a list of one or more files or directories.\r\n                Wildcards may be used to delete multiple files. If a directory\r\n                is specified, all files within the directory will be calculates.");
                return;
            }

            bool recursive = (roptions != null) && (roptions[0] == "-r");

            string name = rparams[0];
            string rremoteDirectory = FileSystemPath.GetRemoteDirectoryName(name);
            string rfileNameMask = FileSystemPath.GetRemoteFileName(name);

            if (recursive)
            {
                if (rfileNameMask.IndexOfAny(new Char[] { '*', '?' }) == -1)
                {
                    rremoteDirectory = name;
                    rfileNameMask = "*.*";
                }
            }

            long size = (rfileNameMask.IndexOfAny(new Char[] { '*', '?' }) != -1)
              ? _client.GetDirectorySize(rremoteDirectory, recursive, rfileNameMask) : _client.GetDirectorySize(name, recursive);

            ConsoleUtil.WriteInfo("Total size: " + FormatSize(size));
        }

        /// <summary>
        /// Closes a live connection before saying goodbye. With no client, or a client already
        /// disconnected, CloseConnection is skipped, so its "Not connected." message never appears
        /// here.
        /// </summary>
        void Quit()
        {
            if ((_client != null) && (_client.State != RemoteFileSystemState.NotConnected))
                CloseConnection();

            ConsoleUtil.WriteInfo("Thanks for using UltimateFtp and UltimateSftp for .NET");
        }

        /// <summary>
        /// The message is printed before the property is set, so it appears even if setting
        /// TransferType throws.
        /// </summary>
        void SwitchToAsciiTransMode()
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            ConsoleUtil.WriteInfo("Transfer type is switched to ASCII.");
            _client.TransferType = FileTransferType.Ascii;
        }

        /// <summary>
        /// As with ascii, the message comes before the assignment.
        /// </summary>
        void SwitchToBinaryTransMode()
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            ConsoleUtil.WriteInfo("Transfer type is switched to BINARY.");
            _client.TransferType = FileTransferType.Binary;
        }

        /// <summary>
        /// Requires an Ftp client and makes no connection-state check. With Sftp the cast throws,
        /// and with no client the property access throws; MainLoop reports either case.
        /// </summary>
        void SwitchToActiveMode()
        {
            ((Ftp)_client).Passive = false;
            ConsoleUtil.WriteInfo("Passive mode is off.");
        }

        /// <summary>
        /// Same Ftp-only cast as SwitchToActiveMode.
        /// </summary>
        void SwitchToPassiveMode()
        {
            ((Ftp)_client).Passive = true;
            ConsoleUtil.WriteInfo("Passive mode is on.");
        }

        /// <summary>
        /// Creates the directory named by rawParams so names with spaces work; parameters is only
        /// checked for emptiness.
        /// </summary>
        void MakeDirectory(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: mkdir dirname");
                return;
            }

            _client.CreateDirectory(rawParams);
        }

        /// <summary>
        /// Removes a directory. Without options the one-argument overload is used; with an option,
        /// the two-argument overload gets recursive true only for '-r', so any other option passes
        /// false.
        /// </summary>
        void RemoveDirectory(string[] parameters)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            string[] rparams;
            string[] roptions;

            if (!GetOptionsAndParams(parameters, 1, 2, 0, 1, out roptions, 1, 1, out rparams))
            {
                ConsoleUtil.WriteInfo("Usage: rmdir [-r] dirname\r\n   -r      Removes all directories and files in the specified directory\r\n           in addition to the directory itself. Used to remove a directory tree.");
                return;
            }

            bool recursive = (roptions != null) && (roptions[0] == "-r");

            string remotePath = rparams[0];

            if (roptions != null)
                _client.DeleteDirectory(remotePath, recursive);
            else
                _client.DeleteDirectory(remotePath);
        }

        /// <summary>
        /// Prints a long listing. When rawParams names a directory, it switches there, lists, and
        /// the finally block switches back. Each row shows permissions, modification time to the
        /// minute, size and name. The summary counts every entry except "." and "..", but its size
        /// total includes every row.
        /// </summary>
        void ShowFiles(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            string currentDirectory = null;
            _operationTime = DateTime.Now;

            if (!string.IsNullOrEmpty(rawParams))
            {
                // SetCurrentDirectory runs before the try, so if it fails no restore is attempted.
                // If the target string equals the starting directory, the saved value is cleared
                // because there is nothing to return to.
                currentDirectory = _client.GetCurrentDirectory();

                _client.SetCurrentDirectory(rawParams);

                if (currentDirectory == rawParams)
                    currentDirectory = null;
            }

            try
            {
                FileInfoCollection files = _client.ListDirectory();

                long totalSize = 0;
                int totalFiles = 0;

                for (int i = 0; i < files.Count; i++)
                {
                    AbstractFileInfo file = files[i];

                    FtpFileInfo ftpFile = file as FtpFileInfo;
                    if (ftpFile != null)
                    {
                        // Known FTP permissions print as the library's text form followed by the
                        // octal value, e.g. decimal 420 gives "644", and 7 is padded to "007".
                        // When the server gave none, a type letter s, d or - is followed by "???".
                        if (ftpFile.Permissions != FtpFilePermissions.None)
                            Console.Write(ftpFile.PermissionsString + " " +
                                Convert.ToString((int)ftpFile.Permissions, 8).PadLeft(3, '0') + " ");
                        else
                        {
                            if (file.IsSymlink)
                                Console.Write("s ");
                            else if (file.IsDirectory)
                                Console.Write("d ");
                            else
                                Console.Write("- ");

                            Console.Write("??? ");
                        }
                    }
                    else
                    {
                        // Any entry that is not FtpFileInfo is cast to SftpFileInfo here, and its
                        // permissions are printed in octal, as for FTP.
                        Console.Write(Convert.ToString((int)((SftpFileInfo)file).Permissions, 8).PadLeft(3, '0') + " ");
                    }

                    DateTime date = file.LastWriteTime;
                    // The "u" format starts with the date and a 24-hour time; the first 16
                    // characters keep year through minutes, dropping seconds and the trailing Z.
                    Console.Write(date.ToString("u").Substring(0, 16));
                    // Sizes are right-aligned in ten columns, so names line up.
                    Console.Write(FormatSize(file.Length).PadLeft(10, ' '));
                    Console.Write(" {0}", file.Name);

                    if (file.IsSymlink)
                        Console.Write(" -> " + file.SymlinkPath);

                    Console.WriteLine();

                    totalSize += file.Length;
                    if ((file.Name != ".") && (file.Name != ".."))
                        totalFiles++;
                }

                // The count excludes the directory self and parent entries.
                ConsoleUtil.WriteInfo("{0} ftp file(s) found - {1}", totalFiles, FormatSize(totalSize));
            }
            finally
            {
                // restore the working directory if we changed it
                if (currentDirectory != null)
                    _client.SetCurrentDirectory(currentDirectory);
            }
            
        }

        /// <summary>
        /// Prints one name per line for the current directory, with no filtering and no change of
        /// directory.
        /// </summary>
        void ListNameOnly()
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            _operationTime = DateTime.Now;

            FileInfoCollection files = _client.ListDirectory();

            for (int i = 0; i < files.Count; i++)
            {
                Console.WriteLine(files[i].Name);
            }
        }

        /// <summary>
        /// Downloads the remote path into the local working directory under its last segment, so
        /// "pub/docs/a.txt" is saved as "a.txt". FtpException is rethrown so MainLoop's catch can
        /// decide whether to disconnect; other exceptions are printed here and the loop continues.
        /// </summary>
        void GetFile(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: get remotePath");
                return;
            }

            try
            {
                _operationTime = DateTime.Now;
                string remotePath = rawParams;
                _client.DownloadFile(remotePath, System.IO.Path.GetFileName(remotePath));
            }
            catch (Exception ex)
            {
                if (ex is FtpException)
                    throw;

                ConsoleUtil.WriteError(ex.Message);
            }
        }

        /// <summary>
        /// Resumes a download into the same local name. The return value is read as -1 when the
        /// local file is larger, 0 when it is already complete, and otherwise as the number of
        /// bytes transferred. Unlike the other transfer handlers it leaves _operationTime as it
        /// was, so the first report can print at once if a second has passed since the previous
        /// print.
        /// </summary>
        void ResumeGetFile(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: rget remotePath");
                return;
            }

            string remotePath = rawParams;
            long result = _client.ResumeDownloadFile(remotePath, System.IO.Path.GetFileName(remotePath));
            switch (result)
            {
                case -1:
                    ConsoleUtil.WriteInfo("Local file is larger than remote file");
                    break;

                case 0:
                    ConsoleUtil.WriteInfo("File has been already downloaded - local file size is equal to remote file size");
                    break;

                default:
                    ConsoleUtil.WriteInfo("{0} byte(s) downloaded", result);
                    break;
            }
        }

        /// <summary>
        /// Uploads a local directory tree to a remote folder named after its last segment, relative
        /// to the current remote directory. Example: "putdir C:\data\site" uploads to "site". The
        /// local path is checked for existence before any network call.
        /// </summary>
        void UploadDirectory(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: putdir localPath");
                return;
            }

            string localPath = rawParams;

            if (!System.IO.Directory.Exists(localPath))
            {
                ConsoleUtil.WriteError("Path does not exist.");
                return;
            }

            _operationTime = DateTime.Now;
            string remotePath = System.IO.Path.GetFileName(localPath);

            _client.UploadFiles(localPath, remotePath);
        }

        /// <summary>
        /// Downloads a remote directory tree into a local folder named after the remote path's last
        /// segment, under the local working directory.
        /// </summary>
        void GetDirectory(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: getdir remotePath");
                return;
            }

            string remotePath = rawParams;

            _operationTime = DateTime.Now;

            string localPath = System.IO.Path.GetFileName(remotePath);
            _client.DownloadFiles(remotePath, localPath);
        }

        /// <summary>
        /// Prints the offset between the client clock and the server clock, as the TimeSpan the
        /// library reports.
        /// </summary>
        public void GetTimeDif()
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            TimeSpan dif = _client.GetServerTimeDifference();

            ConsoleUtil.WriteInfo("Time difference between the client PC and the server: " + dif.ToString());
        }

        /// <summary>
        /// Uploads a local file to the current remote directory under its own file name. The error
        /// split matches GetFile: FtpException goes to MainLoop's catch, and anything else is
        /// printed here.
        /// </summary>
        void UploadFile(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: put localPath");
                return;
            }

            string localPath = rawParams;

            try
            {
                _operationTime = DateTime.Now;
                _client.UploadFile(localPath, System.IO.Path.GetFileName(localPath));
            }
            catch (Exception ex)
            {
                if (ex is FtpException)
                    throw;

                ConsoleUtil.WriteError(ex.Message);
            }
        }

        /// <summary>
        /// Resumes an upload to the same remote name. The result is read like rget: -1 when the
        /// remote file is larger, 0 when it is already complete, and otherwise the bytes sent.
        /// </summary>
        void ResumePutFile(string[] parameters, string rawParams)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length == 0)
            {
                ConsoleUtil.WriteInfo("Usage: rput localPath");
                return;
            }

            _operationTime = DateTime.Now;
            string localPath = rawParams;
            long result = _client.ResumeUploadFile(localPath, System.IO.Path.GetFileName(localPath));
            switch (result)
            {
                case -1:
                    ConsoleUtil.WriteInfo("Remote file is larger than local file");
                    break;

                case 0:
                    ConsoleUtil.WriteInfo("File has been already uploaded - remote file size is equal to local file size");
                    break;

                default:
                    ConsoleUtil.WriteInfo("{0} byte(s) uploaded", result);
                    break;
            }
        }

        /// <summary>
        /// Renames using the split parameters rather than rawParams, and requires exactly two
        /// words: the old path and the new path.
        /// </summary>
        void RenameFile(string[] parameters)
        {
            if (_client.State == RemoteFileSystemState.NotConnected)
            {
                ConsoleUtil.WriteError("Not connected.");
                return;
            }

            if (parameters.Length != 2)
            {
                ConsoleUtil.WriteInfo("Usage: ren oldPath newPath");
                return;
            }

            _client.Rename(parameters[0], parameters[1]);
        }

        /// <summary>
        /// Reads and runs commands until a quit word. The prompt shows the client type. Each line
        /// gives two argument forms: parameters, the words after the command, and rawParams,
        /// everything after the first space or tab with surrounding blanks and quotes trimmed, so
        /// each handler takes whichever suits it. Exceptions are caught per command so the loop
        /// keeps going.
        /// </summary>
        public void MainLoop()
        {
            while (true)
            {
                if (_client == null)
                    Console.Write("Ftp-Sftp> ");
                else if (_client is Sftp)
                    Console.Write("Sftp>");
                else
                    Console.Write("Ftp>");

                // The line is trimmed first, so leading spaces do not shift the command or the
                // rawParams split.
                string line = Console.ReadLine().Trim();

                string[] parameters = ConsoleUtil.ParseParams(line);

                // An empty first word means a blank line, which just shows the prompt again.
                if (parameters[0].Length == 0)
                    continue;

                string command = parameters[0];
                // The command word is dropped, so handlers see only their own arguments starting
                // at index 0.
                string[] tempParams = new string[parameters.Length - 1];

                int i;
                for (i = 0; i < tempParams.Length; i++)
                    tempParams[i] = parameters[i + 1];

                parameters = tempParams;

                int pos;
                string rawParams;

                // Example: for get  "a b.txt" the split is at the first space, and trimming
                // spaces, tabs and quotes leaves rawParams as a b.txt.
                pos = line.IndexOfAny(new Char[] { '\t', ' ' });
                if (pos != -1)
                    rawParams = line.Substring(pos + 1).Trim(new Char[] { '\t', ' ', '\"' });
                else
                    rawParams = string.Empty;

                try
                {
                    switch (command)
                    {
                        case "bye":
                        case "!":
                        case "exit":
                        case "quit":
                            Quit();
                            return;

                        case "disconnect":
                        case "close":
                            CloseConnection();
                            break;

                        case "connect":
                        case "open":
                            // Login is attempted only after a successful connect, and the user
                            // name is prompted for.
                            if (OpenConnection(parameters))
                                AuthenticateUser(null);

                            break;

                        case "user":
                            AuthenticateUser(parameters);
                            break;
                        
                        case "?":
                        case "help":
                            ShowHelp();
                            break;
                        
                        case "del":
                            DeleteFiles(parameters);
                            break;
                        
                        case "ccc":
                            Ccc();
                            break;
                        
                        case "ascii":
                            SwitchToAsciiTransMode();
                            break;
                        
                        case "binary":
                            SwitchToBinaryTransMode();
                            break;
                        
                        case "active":
                            SwitchToActiveMode();
                            break;
                        
                        case "passive":
                            SwitchToPassiveMode();
                            break;
                        
                        case "cd":
                            ChangeDirectory(parameters, rawParams);
                            break;
                        
                        case "cd..":
                            ChangeDirectoryUp();
                            break;
                        
                        // Both root shortcuts pass null parameters, so ChangeDirectory always
                        // moves to "/".
                        case "cd\\":
                            ChangeDirectory(null, "/");
                            break;
                        
                        case "cd/":
                            ChangeDirectory(null, "/");
                            break;
                        
                        case "pwd":
                            ShowCurrentDirectory();
                            break;
                        
                        case "chmod":
                            SetFilePermissions(parameters);
                            break;
                        
                        case "mkdir":
                            MakeDirectory(parameters, rawParams);
                            break;
                        
                        case "rmdir":
                            RemoveDirectory(parameters);
                            break;
                        
                        case "get":
                            GetFile(parameters, rawParams);
                            break;
                        
                        case "put":
                            UploadFile(parameters, rawParams);
                            break;
                        
                        case "rget":
                            ResumeGetFile(parameters, rawParams);
                            break;
                        
                        case "rput":
                            ResumePutFile(parameters, rawParams);
                            break;
                        
                        case "putdir":
                            UploadDirectory(parameters, rawParams);
                            break;
                        
                        case "getdir":
                            GetDirectory(parameters, rawParams);
                            break;
                        
                        case "timedif":
                            GetTimeDif();
                            break;
                        
                        case "dir":
                            ShowFiles(parameters, rawParams);
                            break;
                        
                        case "ls":
                            // Only "ls -l" gives the long listing, of the current directory; any
                            // other argument list, including a path, falls back to names only.
                            if ((parameters.Length == 1) && (parameters[0] == "-l"))
                                ShowFiles(null, null);
                            else
                                ListNameOnly();

                            break;
                        
                        case "cls":
                            Console.Clear();
                            break;
                        
                        case "ren":
                            RenameFile(parameters);
                            break;
                        
                        case "calc":
                            CalculateFiles(parameters);
                            break;
                        default:
                            ConsoleUtil.WriteError(string.Format("'{0}' is not recognized as a supported command.", command));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    var ftpEx = ex as FtpException;
                    // Before open and after close there is no client: its commands end here.
                    ConsoleUtil.WriteError(_client == null ? "Not connected." : ex.Message);
                    // Disconnects only on an FtpException whose status is not an abort and whose
                    // message begins with "not supported"; every other error leaves the connection
                    // open for further commands.
                    if ((ftpEx != null) && (ftpEx.Status != FtpExceptionStatus.Aborted && ftpEx.Status != FtpExceptionStatus.TransferAborted && ftpEx.Message.IndexOf("not supported") == 0))
                        _client.Disconnect();
                }
            }
        }

        /// <summary>
        /// Formats a byte count with binary units. Below 1024 it prints the raw number with " B";
        /// otherwise it divides by powers of 1024, and "#.#" gives at most one decimal and drops a
        /// trailing zero. Examples: 512 gives "512 B", 1536 gives "1.5 KB", 2097152 gives "2 MB"
        /// and 1073741824 gives "1 GB". The GB test comes before MB, so the final branch covers 1
        /// MiB up to just under 1 GiB.
        /// </summary>
        public static string FormatSize(long size)
        {
            if (size < 1024)
                return size + " B";
            else if (size < 1048576)
                return string.Format("{0:#.#} KB", size / 1024F);
            else if (size >= 1073741824)
                return string.Format("{0:#.#} GB", size / 1024F / 1024 / 1024);
            else
                return string.Format("{0:#.#} MB", size / 1024F / 1024);
        }
    }
}
