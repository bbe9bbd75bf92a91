using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ComponentPro.Common;
using ComponentPro.Diagnostics;
using ComponentPro.IO;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace ComponentPro.Net
{
    /// <summary>
    /// An SCP client: connects to an SSH server, logs in and copies files. Every call runs on the
    /// caller's thread, and so do its events. What SCP has no message for (making a directory, finding
    /// whether a remote file exists) runs as a shell command, on a second SSH connection with the same
    /// login, since SSH.NET gives no way to run a command on the SCP client's own connection.
    /// </summary>
    public class Scp : Component
    {
        private const string Category = "SCP";
        private string _serverName;
        private int _serverPort;
        private Func<ConnectionInfo> _login;
        private ScpClient _scp;
        private Renci.SshNet.SshClient _ssh;
        private string _acceptedKey;
        private bool _keyRejected;
        private volatile bool _cancel;
        // Bytes of the files already sent in this call, and of all of them (0 for a one-file call);
        // the whole percent of the call last reported.
        private long _done, _total;
        private int _reported;
        // Host key checks, handed from SSH.NET's thread to the caller's.
        private readonly BlockingCollection<Task> _calls = new BlockingCollection<Task>();

        public Scp(IContainer container)
        {
            Timeout = 15000;
            container.Add(this);
        }

        public SecureShellConfig Config { get; set; }

        /// <summary>
        /// The time-out in milliseconds for connecting, logging in and each step of a transfer; 0 or
        /// less waits without limit.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>How many times a lost connection is made again before an operation fails.</summary>
        public int ReconnectionMaxRetries { get; set; }

        /// <summary>The wait in milliseconds before each try to connect again.</summary>
        public int ReconnectionFailureDelay { get; set; }

        /// <summary>The proxy to connect through; used when its Server is set.</summary>
        public WebProxyEx Proxy { get; set; }

        /// <summary>True once the connection is lost and could not be made again.</summary>
        public bool EncounteredFatalError { get; private set; }

        public event EventHandler<HostKeyVerifyingEventArgs> HostKeyVerifying;
        public event EventHandler<FileSystemProgressEventArgs> Progress;
        public event EventHandler<ReconnectingEventArgs> Reconnecting;

        /// <summary>
        /// Connects to the server and checks that it is an SSH server.
        /// </summary>
        public void Connect(string serverName, int serverPort)
        {
            if (_serverName != null)
                throw new InvalidOperationException("Already connected to the server.");
            serverName = serverName.Trim();
            XTrace.WriteLine(this, TraceEventType.Information, Category, "Connecting to {0}:{1}.", serverName, serverPort);
            string greeting = SshConnection.ReadGreeting(Proxy, serverName, serverPort, Timeout);
            XTrace.WriteLine(this, TraceEventType.Verbose, Category, "Server: {0}", greeting);
            SshConnection.CheckSshGreeting(greeting, serverName, serverPort);
            _serverName = serverName;
            _serverPort = serverPort;
        }

        /// <summary>
        /// Logs in with a password.
        /// </summary>
        public void Authenticate(string userName, string password)
        {
            Authenticate(userName, password, null);
        }

        /// <summary>
        /// Logs in with a private key; with a password too, when it is not null. A failed login closes
        /// the connection.
        /// </summary>
        public void Authenticate(string userName, string password, SecureShellPrivateKey privateKey)
        {
            if (_serverName == null)
                throw new InvalidOperationException("Not connected to the server.");
            if (_scp != null)
                throw new InvalidOperationException("Already authenticated.");
            _login = () => SshConnection.Create(_serverName, _serverPort, Timeout, Proxy, userName, password, privateKey);
            XTrace.WriteLine(this, TraceEventType.Information, Category, "Logging in as {0}.", userName);
            try
            {
                Login();
            }
            catch (Exception ex)
            {
                XTrace.WriteLine(this, TraceEventType.Error, Category, "Login failed: {0}", ex.Message);
                Disconnect();
                throw;
            }
            EncounteredFatalError = false;
        }

        // Makes both SSH.NET connections. SSH.NET checks the host key on its own thread: the check is
        // handed to this thread, which runs it while the connections are made, so HostKeyVerifying is
        // raised on the caller's thread.
        private void Login()
        {
            _acceptedKey = null;
            _keyRejected = false;
            ScpClient scp = new ScpClient(_login());
            Renci.SshNet.SshClient ssh = new Renci.SshNet.SshClient(_login());
            scp.HostKeyReceived += OnHostKeyReceived;
            ssh.HostKeyReceived += OnHostKeyReceived;
            scp.Uploading += (sender, e) => OnProgress(e.Uploaded, e.Size);
            scp.Downloading += (sender, e) => OnProgress(e.Downloaded, e.Size);
            Task connect = Task.Run(() => { scp.Connect(); ssh.Connect(); });
            while (!connect.IsCompleted)
            {
                Task call;
                if (_calls.TryTake(out call, 50))
                    call.RunSynchronously();
            }
            if (connect.IsFaulted)
            {
                scp.Dispose();
                ssh.Dispose();
                if (_keyRejected)
                    throw new SshConnectionException("The server's host key was not accepted.");
                connect.GetAwaiter().GetResult();
            }
            _scp = scp;
            _ssh = ssh;
            XTrace.WriteLine(this, TraceEventType.Information, Category, "Logged in.");
        }

        private void OnHostKeyReceived(object sender, HostKeyEventArgs e)
        {
            string key = e.HostKeyName + " SHA256:" + e.FingerPrintSHA256;
            if (key == _acceptedKey)
                return;
            Task call = new Task(() => e.CanTrust = VerifyHostKey(key));
            _calls.Add(call);
            call.Wait();
        }

        private bool VerifyHostKey(string key)
        {
            XTrace.WriteLine(this, TraceEventType.Verbose, Category, "Host key: {0}", key);
            HostKeyVerifyingEventArgs args = new HostKeyVerifyingEventArgs(key);
            if (HostKeyVerifying == null)
                args.Accept = true;
            else
                HostKeyVerifying(this, args);
            _keyRejected = !args.Accept;
            if (args.Accept)
                _acceptedKey = key;
            return args.Accept;
        }

        // Raised when a whole percent more of the call is done and at the end of each file, not for
        // every block, so a handler that repaints does not slow the transfer down.
        private void OnProgress(long transferred, long size)
        {
            double percentage = size == 0 ? 100 : transferred * 100.0 / size;
            double totalPercentage = _total == 0 ? percentage : (_done + transferred) * 100.0 / _total;
            if (Progress != null && ((int)totalPercentage != _reported || transferred == size))
            {
                _reported = (int)totalPercentage;
                Progress(this, new FileSystemProgressEventArgs(TransferState.Transferring, percentage, totalPercentage));
            }
            if (_cancel)
                throw new OperationCanceledException("The transfer was cancelled.");
        }

        /// <summary>
        /// Stops the transfer that is running: it fails with an error, and the connection stays.
        /// </summary>
        public void Cancel()
        {
            _cancel = true;
        }

        /// <summary>Makes a remote directory.</summary>
        public void CreateDirectory(string path)
        {
            Run(() => Execute("mkdir " + Quote(path), true));
        }

        /// <summary>Sends a local file to the remote path.</summary>
        public void UploadFile(string localPath, string remotePath)
        {
            Run(() => Send(new FileInfo(localPath), remotePath, false));
        }

        /// <summary>Fetches a remote file into the local path.</summary>
        public void DownloadFile(string remotePath, string localPath)
        {
            Run(delegate
            {
                XTrace.WriteLine(this, TraceEventType.Information, Category, "Downloading {0} to {1}.", remotePath, localPath);
                using (Stream stream = File.Create(localPath))
                    _scp.Download(remotePath, stream);
            });
        }

        /// <summary>
        /// Sends the files of a local directory that the options select into a remote directory,
        /// making the remote directories they need.
        /// </summary>
        public void UploadFiles(string localDir, string remoteDir, TransferOptions options)
        {
            Run(delegate
            {
                List<KeyValuePair<FileInfo, string>> files = new List<KeyValuePair<FileInfo, string>>();
                Collect(new DirectoryInfo(localDir), remoteDir, options, files);
                foreach (KeyValuePair<FileInfo, string> file in files)
                    _total += file.Key.Length;
                foreach (KeyValuePair<FileInfo, string> file in files)
                    Send(file.Key, file.Value, options.PreserveTimes);
            });
        }

        // Lists the files to send from a directory (and its subdirectories when the options say so),
        // and makes the remote directory when a file goes there or empty ones are wanted.
        private void Collect(DirectoryInfo dir, string remoteDir, TransferOptions options, List<KeyValuePair<FileInfo, string>> files)
        {
            int count = files.Count;
            foreach (FileInfo file in dir.GetFiles())
            {
                string remotePath = FileSystemPath.Combine(remoteDir, file.Name);
                if (!options.SearchCondition.IsMatch(file.Name) || IsSkippedLink(file, options))
                    continue;
                if (options.FileExistsResolveAction == FileExistsResolveAction.Skip && Execute("test -e " + Quote(remotePath), false))
                    XTrace.WriteLine(this, TraceEventType.Information, Category, "Skipping {0}: it exists.", remotePath);
                else
                    files.Add(new KeyValuePair<FileInfo, string>(file, remotePath));
            }
            if (remoteDir.Length > 0 && (options.CreateEmptyDirectories || files.Count > count))
                Execute("mkdir -p " + Quote(remoteDir), true);
            if (options.RecursionMode == RecursionMode.Enabled)
                foreach (DirectoryInfo subdir in dir.GetDirectories())
                    if (!IsSkippedLink(subdir, options))
                        Collect(subdir, FileSystemPath.Combine(remoteDir, subdir.Name), options, files);
        }

        private static bool IsSkippedLink(FileSystemInfo item, TransferOptions options)
        {
            return options.SymlinksResolveAction == SymlinksResolveAction.Skip
                && (item.Attributes & FileAttributes.ReparsePoint) != 0;
        }

        private void Send(FileInfo file, string remotePath, bool preserveTimes)
        {
            XTrace.WriteLine(this, TraceEventType.Information, Category, "Uploading {0} to {1}.", file.FullName, remotePath);
            if (preserveTimes)
                _scp.Upload(file, remotePath);
            else
                using (Stream stream = file.OpenRead())
                    _scp.Upload(stream, remotePath);
            _done += file.Length;
        }

        // Runs a shell command; a failed command returns false, or throws its error output.
        private bool Execute(string command, bool throwOnFailure)
        {
            XTrace.WriteLine(this, TraceEventType.Verbose, Category, "Command: {0}", command);
            using (SshCommand result = _ssh.RunCommand(command))
            {
                if (result.ExitStatus != 0 && throwOnFailure)
                    throw new SshException(result.Error.Trim());
                return result.ExitStatus == 0;
            }
        }

        private static string Quote(string text)
        {
            return "'" + text.Replace("'", "'\\''") + "'";
        }

        // Runs an operation. When it fails because the connection was lost, connects again (up to
        // ReconnectionMaxRetries times in all) and runs it anew; when that cannot be done, the error is
        // fatal.
        private void Run(Action operation)
        {
            if (_scp == null)
                throw new InvalidOperationException("Not connected to the server.");
            _cancel = false;
            int tries = 0;
            while (true)
            {
                _done = 0;
                _total = 0;
                _reported = -1;
                try
                {
                    _scp.OperationTimeout = Timeout > 0 ? TimeSpan.FromMilliseconds(Timeout) : System.Threading.Timeout.InfiniteTimeSpan;
                    operation();
                    return;
                }
                catch (Exception ex)
                {
                    XTrace.WriteLine(this, TraceEventType.Error, Category, ex.Message);
                    if (ex is OperationCanceledException || _scp.IsConnected && _ssh.IsConnected)
                        throw;
                    if (!Reconnect(ref tries))
                    {
                        EncounteredFatalError = true;
                        throw;
                    }
                }
            }
        }

        private bool Reconnect(ref int tries)
        {
            Close();
            while (tries < ReconnectionMaxRetries)
            {
                tries++;
                Thread.Sleep(ReconnectionFailureDelay);
                XTrace.WriteLine(this, TraceEventType.Information, Category, "Connection lost; connecting again ({0} of {1}).", tries, ReconnectionMaxRetries);
                if (Reconnecting != null)
                    Reconnecting(this, new ReconnectingEventArgs());
                try
                {
                    Login();
                    return true;
                }
                catch (Exception ex)
                {
                    XTrace.WriteLine(this, TraceEventType.Error, Category, ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Closes the connection. Does nothing when not connected.
        /// </summary>
        public void Disconnect()
        {
            if (_serverName != null)
                XTrace.WriteLine(this, TraceEventType.Information, Category, "Disconnecting.");
            Close();
            _serverName = null;
        }

        private void Close()
        {
            if (_scp != null)
            {
                _scp.Dispose();
                _ssh.Dispose();
            }
            _scp = null;
            _ssh = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }
}
