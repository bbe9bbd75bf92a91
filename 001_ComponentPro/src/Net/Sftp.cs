using System;
using System.Collections.Generic;
using System.Reflection;
using ComponentPro.Diagnostics;
using ComponentPro.IO;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace ComponentPro.Net
{
    /// <summary>
    /// An SFTP client over SSH.NET: connects to a server, logs in and works with its files. What it
    /// does goes to XTrace.
    /// </summary>
    public class Sftp
    {
        private string _serverName;
        private int _serverPort;
        private SftpClient _sftp;

        public Sftp()
        {
            Timeout = 15000;
        }

        /// <summary>
        /// The time-out in milliseconds for connecting, logging in and each request; 0 or less waits
        /// without limit.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>Occurs for each entry while ListDirectory runs.</summary>
        public event SftpListItemReceivedEventHandler ListItemReceived;

        /// <summary>
        /// Connects to the server and checks that it is an SSH server; an FTP server is refused.
        /// </summary>
        public void Connect(string serverName, int serverPort)
        {
            if (_serverName != null)
                throw new InvalidOperationException("Already connected to the server.");
            Trace("Connecting to {0}:{1}", serverName, serverPort);
            string greeting = SshConnection.ReadGreeting(null, serverName, serverPort, Timeout);
            if (greeting.StartsWith("220"))
                throw new SshConnectionException(string.Format(
                    "The server at {0}:{1} is an FTP server (it sent \"{2}\"). SFTP does not support FTP.", serverName, serverPort, greeting));
            SshConnection.CheckSshGreeting(greeting, serverName, serverPort);
            Trace("Connected: {0}", greeting);
            _serverName = serverName;
            _serverPort = serverPort;
        }

        /// <summary>
        /// Logs in with a password; a null password is sent as an empty one.
        /// </summary>
        public void Authenticate(string userName, string password)
        {
            if (_serverName == null)
                throw new InvalidOperationException("Not connected to the server.");
            Trace("Authenticating as {0}", userName);
            SftpClient sftp = new SftpClient(SshConnection.Create(_serverName, _serverPort, Timeout, null, userName, password, null));
            try
            {
                sftp.Connect();
            }
            catch (Exception ex)
            {
                sftp.Dispose();
                Trace("Authentication failed: {0}", ex.Message);
                throw;
            }
            if (Timeout > 0)
                sftp.OperationTimeout = TimeSpan.FromMilliseconds(Timeout);
            _sftp = sftp;
            Trace("Authenticated as {0}", userName);
        }

        /// <summary>
        /// Changes the current remote directory.
        /// </summary>
        public void SetCurrentDirectory(string path)
        {
            Request("CD " + path, () => { _sftp.ChangeDirectory(path); return 0; });
        }

        /// <summary>
        /// Lists the current remote directory, "." and ".." included when the server sends them;
        /// raises ListItemReceived for each entry.
        /// </summary>
        public FileInfoCollection ListDirectory()
        {
            string path = _sftp == null ? null : _sftp.WorkingDirectory;
            SftpFileInfoCollection files = new SftpFileInfoCollection();
            foreach (ISftpFile file in Request("LIST " + path, () => _sftp.ListDirectory(path)))
            {
                SftpFileInfo info = ToFileInfo(file);
                files.Add(info);
                SftpListItemReceivedEventHandler handler = ListItemReceived;
                if (handler != null)
                    handler(this, new SftpListItemReceivedEventArgs(info));
            }
            return files;
        }

        /// <summary>
        /// Closes the connection. Does nothing when not connected.
        /// </summary>
        public void Disconnect()
        {
            if (_sftp != null)
            {
                _sftp.Disconnect();
                _sftp.Dispose();
            }
            if (_serverName != null)
                Trace("Disconnected from {0}:{1}", _serverName, _serverPort);
            _sftp = null;
            _serverName = null;
        }

        private SftpFileInfo ToFileInfo(ISftpFile file)
        {
            SftpFileAttributes a = file.Attributes;
            bool[] bits = { a.OthersCanExecute, a.OthersCanWrite, a.OthersCanRead, a.GroupCanExecute, a.GroupCanWrite,
                a.GroupCanRead, a.OwnerCanExecute, a.OwnerCanWrite, a.OwnerCanRead, a.IsStickyBitSet, a.IsGroupIDBitSet, a.IsUIDBitSet };
            int mode = 0;
            for (int i = 0; i < bits.Length; i++)
                if (bits[i])
                    mode |= 1 << i;

            SftpFileInfo info = new SftpFileInfo();
            info.Name = file.Name;
            info.Length = file.Length;
            info.LastWriteTime = file.LastWriteTime;
            info.IsDirectory = file.IsDirectory;
            info.IsSymlink = file.IsSymbolicLink;
            info.Permissions = (SftpFilePermissions)mode;
            if (file.IsSymbolicLink)
                info.SymlinkPath = ReadLink(file.FullName);
            return info;
        }

        /// <summary>
        /// The target of a symbolic link (SSH_FXP_READLINK), or null when the server refuses. SSH.NET
        /// makes this request in its session object but does not make it public.
        /// </summary>
        private string ReadLink(string path)
        {
            object session = typeof(SftpClient).GetProperty("SftpSession", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_sftp, null);
            KeyValuePair<string, SftpFileAttributes>[] names = (KeyValuePair<string, SftpFileAttributes>[])session.GetType()
                .GetMethod("RequestReadLink", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(session, new object[] { path, true });
            return names == null ? null : names[0].Key;
        }

        /// <summary>
        /// Makes a request: traces it and its result.
        /// </summary>
        private T Request<T>(string command, Func<T> request)
        {
            if (_sftp == null)
                throw new InvalidOperationException("Not authenticated.");
            Trace("> {0}", command);
            T result;
            try
            {
                result = request();
            }
            catch (Exception ex)
            {
                Trace("< {0}", ex.Message);
                throw;
            }
            Trace("< OK");
            return result;
        }

        private void Trace(string format, params object[] args)
        {
            XTrace.WriteLine(this, TraceEventType.Information, "Sftp", format, args);
        }
    }

    /// <summary>The handler of Sftp.ListItemReceived.</summary>
    public delegate void SftpListItemReceivedEventHandler(object sender, SftpListItemReceivedEventArgs e);

    /// <summary>An entry of a listing, as it arrives.</summary>
    public class SftpListItemReceivedEventArgs : EventArgs
    {
        internal SftpListItemReceivedEventArgs(SftpFileInfo file)
        {
            File = file;
        }

        public SftpFileInfo File { get; private set; }
    }
}
