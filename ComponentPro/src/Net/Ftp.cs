using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using ComponentPro.Diagnostics;
using ComponentPro.IO;
using ComponentPro.Security;
using ComponentPro.Security.Certificates;
using ComponentPro.Security.Cryptography;
using FluentFTP;
using FluentFTP.Exceptions;

namespace ComponentPro.Net
{
    /// <summary>
    /// An FTP client over FluentFTP, plain or secured with TLS. Connect checks the server's greeting;
    /// Authenticate makes the real connection and logs in (FluentFTP does both in one step), so the
    /// certificate events come then.
    /// </summary>
    public class Ftp : RemoteFileSystem, IRemoteFileSystem
    {
        private readonly FtpClient _ftp = new FtpClient();
        private string _serverName;
        private string _acceptedCertificate;

        public Ftp()
        {
            _ftp.Config.TimeConversion = FtpDate.LocalTime;
            // The user moves about the server with "..", as any FTP client lets him.
            _ftp.Config.SanitizeTraversal = false;
            _ftp.Config.LogDurations = false;
            _ftp.ValidateCertificate += ValidateCertificate;
            _ftp.LegacyLogger = Log;
        }

        /// <summary>Occurs when the server's certificate arrives; accept it to go on.</summary>
        public event EventHandler<CertificateReceivedEventArgs> CertificateReceived;

        /// <summary>Occurs before the TLS handshake, to choose the client certificates to offer.</summary>
        public event EventHandler<CertificateRequiredEventArgs> CertificateRequired;

        public RemoteFileSystemState State
        {
            get { return _serverName == null ? RemoteFileSystemState.NotConnected : _ftp.IsAuthenticated ? RemoteFileSystemState.Ready : RemoteFileSystemState.Connected; }
        }

        /// <summary>Passive (the default) or active data connections.</summary>
        public bool Passive
        {
            get { return _ftp.Config.DataConnectionType != FtpDataConnectionType.AutoActive; }
            set { _ftp.Config.DataConnectionType = value ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive; }
        }

        /// <summary>True when the control connection is encrypted.</summary>
        public bool IsConnectionSecured
        {
            get { return _ftp.IsEncrypted; }
        }

        public void Connect(string serverName, int serverPort)
        {
            Connect(serverName, serverPort, SecurityMode.None);
        }

        /// <summary>
        /// Connects and checks that the server greets as an FTP server (with implicit TLS the greeting
        /// comes only after the handshake, so it is read when logging in).
        /// </summary>
        public void Connect(string serverName, int serverPort, SecurityMode securityMode)
        {
            if (_serverName != null)
                throw new InvalidOperationException("Already connected to the server.");
            if (securityMode != SecurityMode.Implicit)
            {
                string greeting = SshConnection.ReadGreeting(null, serverName, serverPort, Timeout);
                if (greeting.StartsWith("SSH-"))
                    throw new FtpException(string.Format("The server at {0}:{1} is an SSH server (it sent \"{2}\"). FTP cannot connect to an SSH server.",
                        serverName, serverPort, greeting), FtpExceptionStatus.ConnectFailure);
            }
            _ftp.Host = serverName;
            _ftp.Port = serverPort;
            _ftp.Config.EncryptionMode = securityMode == SecurityMode.Implicit ? FtpEncryptionMode.Implicit
                : securityMode == SecurityMode.Explicit ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
            _serverName = serverName;
        }

        /// <summary>
        /// Connects, secures the connection when asked to (raising CertificateRequired, then
        /// CertificateReceived) and logs in.
        /// </summary>
        public void Authenticate(string userName, string password)
        {
            if (_serverName == null)
                throw new InvalidOperationException("Not connected to the server.");
            _ftp.Credentials = new System.Net.NetworkCredential(userName, password ?? "");
            _ftp.Config.ConnectTimeout = _ftp.Config.ReadTimeout = _ftp.Config.DataConnectionConnectTimeout = _ftp.Config.DataConnectionReadTimeout = Timeout;
            EventHandler<CertificateRequiredEventArgs> handler = CertificateRequired;
            if (_ftp.Config.EncryptionMode != FtpEncryptionMode.None && handler != null)
            {
                CertificateRequiredEventArgs e = new CertificateRequiredEventArgs();
                handler(this, e);
                _ftp.Config.ClientCertificates.Clear();
                if (e.Certificates != null)
                    foreach (X509Certificate2 certificate in e.Certificates)
                        _ftp.Config.ClientCertificates.Add(certificate);
            }
            Request(() => { _ftp.Connect(); return 0; });
        }

        public void Disconnect()
        {
            if (_ftp.IsConnected)
                _ftp.Disconnect();
            _serverName = null;
        }

        /// <summary>Sends CCC: the control connection goes on without TLS.</summary>
        public void ClearCommandChannel()
        {
            Execute("CCC");
            // FluentFTP drops TLS from its control stream this way itself, but only right after login.
            FtpSocketStream stream = ((IInternalFtpClient)_ftp).GetBaseStream();
            typeof(FtpSocketStream).GetMethod("DeActivateEncryption", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(stream, null);
        }

        /// <summary>Sets a file's mode (SITE CHMOD), given in octal digits like "644".</summary>
        public void SetFilePermissions(string path, string permissions)
        {
            Execute("SITE CHMOD " + permissions + " " + path);
        }

        /// <summary>Sets the mode of the files in a directory whose names match; in subdirectories too when recursive.</summary>
        public void SetMultipleFilesPermissions(string path, string permissions, RecursionMode recursion, NameSearchCondition condition)
        {
            Find(path, recursion == RecursionMode.AllSubdirectories, condition, (filePath, file) => SetFilePermissions(filePath, permissions));
        }

        public string GetCurrentDirectory()
        {
            return Request(() => _ftp.GetWorkingDirectory());
        }

        public void SetCurrentDirectory(string path)
        {
            Request(() => { _ftp.SetWorkingDirectory(path); return 0; });
        }

        public FileInfoCollection ListDirectory()
        {
            return List("");
        }

        public override void CreateDirectory(string path)
        {
            Execute("MKD " + path);
        }

        public void Rename(string oldPath, string newPath)
        {
            Request(() => { _ftp.Rename(oldPath, newPath); return 0; });
        }

        public override void DeleteFile(string path)
        {
            Execute("DELE " + path);
        }

        public override void DeleteDirectory(string path)
        {
            Execute("RMD " + path);
        }

        internal override FileInfoCollection List(string path)
        {
            FileInfoCollection files = new FileInfoCollection();
            foreach (FtpListItem item in Request(() => _ftp.GetListing(path)))
            {
                if (item.Name == "." || item.Name == "..")
                    continue;
                FtpFileInfo file = new FtpFileInfo();
                file.Name = item.Name;
                file.Length = item.Size;
                file.LastWriteTime = item.Modified;
                file.IsDirectory = item.Type == FtpObjectType.Directory;
                file.IsSymlink = item.Type == FtpObjectType.Link;
                file.SymlinkPath = item.LinkTarget;
                file.PermissionsString = item.RawPermissions;
                if (item.Chmod > 0)
                    file.Permissions = (FtpFilePermissions)Convert.ToInt32(item.Chmod.ToString(), 8);
                files.Add(file);
            }
            return files;
        }

        internal override long GetLength(string path)
        {
            return Request(() => _ftp.GetFileSize(path, -1));
        }

        internal override DateTime GetLastWriteTime(string path)
        {
            return Request(() => _ftp.GetModifiedTime(path));
        }

        internal override Stream OpenRead(string path, long offset)
        {
            return Request(() => _ftp.OpenRead(path, DataType, offset, false));
        }

        internal override Stream OpenWrite(string path, long offset)
        {
            return Request(() => offset > 0 ? _ftp.OpenAppend(path, DataType, false) : _ftp.OpenWrite(path, DataType, false));
        }

        /// <summary>Reads the server's reply that ends a transfer.</summary>
        internal override void EndTransfer()
        {
            Check(_ftp.GetReply());
        }

        private FtpDataType DataType
        {
            get { return TransferType == FileTransferType.Ascii ? FtpDataType.ASCII : FtpDataType.Binary; }
        }

        private void Execute(string command)
        {
            Check(Request(() => _ftp.Execute(command)));
        }

        /// <summary>A refusal from the server becomes an FtpException.</summary>
        private static void Check(FtpReply reply)
        {
            if (!reply.Success)
                throw new FtpException(reply.Code + " " + reply.Message, FtpExceptionStatus.ProtocolError);
        }

        /// <summary>Runs a FluentFTP call; a refusal from the server becomes an FtpException.</summary>
        private T Request<T>(Func<T> request)
        {
            try
            {
                return request();
            }
            catch (FtpCommandException ex)
            {
                throw new FtpException(ex.CompletionCode + " " + ex.Message, FtpExceptionStatus.ProtocolError, ex);
            }
        }

        /// <summary>
        /// FluentFTP's log: commands and replies go to CommandResponse (a reply of several lines comes
        /// as one message, each line marked "Response: "), the rest to XTrace.
        /// </summary>
        private void Log(FtpTraceLevel level, string message)
        {
            if (message.StartsWith("Command:"))
                OnCommandResponse(message.Substring(8).Trim(), null);
            else if (message.StartsWith("Response:"))
                OnCommandResponse(null, message.Substring(9).Trim().Replace("\nResponse: ", "\n"));
            else
                XTrace.WriteLine(this, TraceEventType.Verbose, "Ftp", message);
        }

        /// <summary>
        /// Raises CertificateReceived for the control connection; the data connections that follow are
        /// accepted when they show the certificate accepted there.
        /// </summary>
        private void ValidateCertificate(FluentFTP.Client.BaseClient.BaseFtpClient control, FtpSslValidationEventArgs e)
        {
            if (e.IsDataConnection)
            {
                e.Accept = e.Certificate.GetCertHashString() == _acceptedCertificate;
                return;
            }
            EventHandler<CertificateReceivedEventArgs> handler = CertificateReceived;
            CertificateReceivedEventArgs args = new CertificateReceivedEventArgs(e.Certificate, e.Chain, e.PolicyErrors);
            args.Accept = e.PolicyErrors == System.Net.Security.SslPolicyErrors.None;
            if (handler != null)
                handler(this, args);
            if (args.AddToTrustedRoot)
            {
                X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(args.ServerCertificates[0]);
                store.Close();
                args.Accept = true;
            }
            e.Accept = args.Accept;
            _acceptedCertificate = e.Accept ? e.Certificate.GetCertHashString() : null;
        }
    }

    /// <summary>An FTP request failed; the message holds the server's reply when it refused.</summary>
    public class FtpException : Exception
    {
        internal FtpException(string message, FtpExceptionStatus status, Exception innerException = null)
            : base(message, innerException)
        {
            Status = status;
        }

        public FtpExceptionStatus Status { get; private set; }
    }

    public enum FtpExceptionStatus
    {
        /// <summary>The server refused a command.</summary>
        ProtocolError,
        /// <summary>The server is no FTP server.</summary>
        ConnectFailure,
        Aborted,
        TransferAborted
    }
}
