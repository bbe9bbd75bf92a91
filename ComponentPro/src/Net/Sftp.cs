/*
 * Provides an SFTP client on top of SSH.NET in two stages. Connect only reads the server's
 * greeting over a short-lived socket and records the host and port. Authenticate then builds the
 * SftpClient that does the SSH handshake and login. State comes from those two fields:
 * NotConnected, Connected (greeting checked, not logged in) or Ready. Each file operation here
 * goes through Request, which refuses work before login and reports the command and then "OK" or
 * the error through OnCommandResponse. Downloads and symlink targets use SSH.NET's internal SFTP
 * session, reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ComponentPro.Diagnostics;
using ComponentPro.IO;
using ComponentPro.Security;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace ComponentPro.Net
{
    /// <summary>
    /// An SFTP client over SSH.NET: connects to a server, logs in and works with its files. What it
    /// does goes to XTrace; each request and its result also to CommandResponse.
    /// </summary>
    public class Sftp : RemoteFileSystem, IRemoteFileSystem
    {
        /// <summary>
        /// Set only after a greeting passes the checks in Connect, and cleared by Disconnect;
        /// non-null means connected.
        /// </summary>
        private string _serverName;
        private int _serverPort;
        /// <summary>
        /// Null until Authenticate succeeds; Request throws while it is null.
        /// </summary>
        private SftpClient _sftp;

        public RemoteFileSystemState State
        {
            // The host is tested first, so a cleared _serverName always reads as NotConnected.
            get { return _serverName == null ? RemoteFileSystemState.NotConnected : _sftp == null ? RemoteFileSystemState.Connected : RemoteFileSystemState.Ready; }
        }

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
            // No proxy is passed, so ReadGreeting uses a default WebProxyEx; its socket is closed
            // before returning, and the SSH login opens its own connection later.
            string greeting = SshConnection.ReadGreeting(null, serverName, serverPort, Timeout);
            // An FTP server's greeting begins with reply code 220, so it is tested first to give a
            // clearer error than the general non-SSH one; an empty greeting fails
            // CheckSshGreeting.
            if (greeting.StartsWith("220"))
                throw new SshConnectionException(string.Format(
                    "The server at {0}:{1} is an FTP server (it sent \"{2}\"). SFTP does not support FTP.", serverName, serverPort, greeting));
            SshConnection.CheckSshGreeting(greeting, serverName, serverPort);
            Trace("Connected: {0}", greeting);
            // Stored only after both checks pass, so a failed Connect leaves the state
            // NotConnected.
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
            // With no key, SshConnection.Create sets up password login only, sending "" for a null
            // password.
            SftpClient sftp = new SftpClient(SshConnection.Create(_serverName, _serverPort, Timeout, null, userName, password, null));
            try
            {
                sftp.Connect();
            }
            catch (Exception ex)
            {
                // The failed client is disposed and the error rethrown with its stack trace,
                // leaving any earlier session untouched.
                sftp.Dispose();
                Trace("Authentication failed: {0}", ex.Message);
                throw;
            }
            // Timeout is in milliseconds, so 30000 gives each SFTP request 30 s; 0 or less keeps
            // SSH.NET's own default.
            if (Timeout > 0)
                sftp.OperationTimeout = TimeSpan.FromMilliseconds(Timeout);
            // The old client is disposed only after the new login succeeds, so a failed
            // re-authentication keeps the previous session usable.
            if (_sftp != null)
                _sftp.Dispose();
            _sftp = sftp;
            Trace("Authenticated as {0}", userName);
        }

        /// <summary>
        /// Changes the current remote directory.
        /// </summary>
        public void SetCurrentDirectory(string path)
        {
            // Request takes a Func<T>, so calls with no result return a dummy 0.
            Request("CD " + path, () => { _sftp.ChangeDirectory(path); return 0; });
        }

        public string GetCurrentDirectory()
        {
            return Request("PWD", () => _sftp.WorkingDirectory);
        }

        public override void CreateDirectory(string path)
        {
            Request("MKDIR " + path, () => { _sftp.CreateDirectory(path); return 0; });
        }

        public void Rename(string oldPath, string newPath)
        {
            Request("RENAME " + oldPath + " " + newPath, () => { _sftp.RenameFile(oldPath, newPath); return 0; });
        }

        public override void DeleteFile(string path)
        {
            Request("RM " + path, () => { _sftp.DeleteFile(path); return 0; });
        }

        public override void DeleteDirectory(string path)
        {
            Request("RMDIR " + path, () => { _sftp.DeleteDirectory(path); return 0; });
        }

        /// <summary>
        /// Lists the current remote directory, "." and ".." included when the server sends them;
        /// raises ListItemReceived for each entry.
        /// </summary>
        public FileInfoCollection ListDirectory()
        {
            // Resolves the current directory to a path, then lists it with all set: dot entries
            // kept and ListItemReceived raised.
            return List(GetCurrentDirectory(), true);
        }

        internal override FileInfoCollection List(string path)
        {
            // An empty path means the current directory; dot entries are dropped and no events are
            // raised.
            return List(path.Length == 0 ? "." : path, false);
        }

        private FileInfoCollection List(string path, bool all)
        {
            SftpFileInfoCollection files = new SftpFileInfoCollection();
            foreach (ISftpFile file in Request("LIST " + path, () => _sftp.ListDirectory(path)))
            {
                if (!all && (file.Name == "." || file.Name == ".."))
                    continue;
                SftpFileInfo info = ToFileInfo(file);
                files.Add(info);
                // The handler is copied to a local, so an unsubscribe between the null test and
                // the call cannot cause a null reference.
                SftpListItemReceivedEventHandler handler = ListItemReceived;
                if (all && handler != null)
                    handler(this, new SftpListItemReceivedEventArgs(info));
            }
            return files;
        }

        internal override long GetLength(string path)
        {
            // A missing path gives -1 instead of an exception; this takes two requests, an
            // existence check and a stat.
            return Request("STAT " + path, () => _sftp.Exists(path) ? _sftp.GetAttributes(path).Size : -1);
        }

        internal override DateTime GetLastWriteTime(string path)
        {
            return Request("STAT " + path, () => _sftp.GetLastWriteTime(path));
        }

        internal override Stream OpenRead(string path, long offset)
        {
            // ReadStream takes over reading from the opened handle, starting at offset; the path
            // is made absolute first.
            return Request("GET " + path, () => new ReadStream(_sftp.Open(FullPath(path), FileMode.Open, FileAccess.Read), Session, offset));
        }

        internal override Stream OpenWrite(string path, long offset)
        {
            // A positive offset opens without truncating, so an upload resumes, e.g. writing from
            // byte 1000 of the existing file; offset 0 truncates or creates.
            return Request("PUT " + path, () => Seek(_sftp.Open(FullPath(path), offset > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write), offset));
        }

        /// <summary>SSH.NET opens files relative to the login directory, not to the current one.</summary>
        private string FullPath(string path)
        {
            // A path starting with "/" is used as is; any other path is joined to the working
            // directory by FileSystemPath.Combine.
            return path.StartsWith("/") ? path : FileSystemPath.Combine(_sftp.WorkingDirectory, path);
        }

        private static Stream Seek(Stream stream, long offset)
        {
            stream.Seek(offset, SeekOrigin.Begin);
            return stream;
        }

        /// <summary>
        /// securityMode has no effect here, because the connection is always SSH.
        /// </summary>
        void IRemoteFileSystem.Connect(string serverName, int serverPort, SecurityMode securityMode)
        {
            Connect(serverName, serverPort);
        }

        /// <summary>
        /// Closes the connection. Does nothing when not connected.
        /// </summary>
        public void Disconnect()
        {
            // Both fields are cleared afterwards, so Connect can be called again.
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
            // Index i becomes mode bit 1 << i, the Unix layout. For example, rwxr-xr-x sets bits
            // 0, 2, 3, 5, 6, 7 and 8, giving 493 (octal 755); the sticky, setgid and setuid flags
            // become 512, 1024 and 2048.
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
            // The mode integer is cast to FtpFilePermissions bit for bit.
            info.Permissions = (FtpFilePermissions)mode;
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
            object session = Session;
            // The result is an array of name and attribute pairs; the key of the first pair is the
            // link target.
            KeyValuePair<string, SftpFileAttributes>[] names = (KeyValuePair<string, SftpFileAttributes>[])session.GetType()
                .GetMethod("RequestReadLink", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(session, new object[] { path, true });
            return names == null ? null : names[0].Key;
        }

        /// <summary>SSH.NET's SFTP session, which makes the requests SSH.NET keeps internal.</summary>
        private object Session
        {
            get { return typeof(SftpClient).GetProperty("SftpSession", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_sftp, null); }
        }

        /// <summary>
        /// Makes a request: traces it and its result.
        /// </summary>
        private T Request<T>(string command, Func<T> request)
        {
            // Checked before anything is reported, so a call before login leaves no trace in
            // CommandResponse.
            if (_sftp == null)
                throw new InvalidOperationException("Not authenticated.");
            // The command is reported with a null response, and the outcome follows with a null
            // command.
            OnCommandResponse(command, null);
            T result;
            try
            {
                result = request();
            }
            catch (Exception ex)
            {
                // On failure the exception message is reported as the response, and the exception
                // is rethrown unchanged.
                OnCommandResponse(null, ex.Message);
                throw;
            }
            OnCommandResponse(null, "OK");
            return result;
        }

        private void Trace(string format, params object[] args)
        {
            XTrace.WriteLine(this, TraceEventType.Information, "Sftp", format, args);
        }

        /// <summary>
        /// Reads a remote file one SSH_FXP_READ request at a time. SSH.NET's own stream keeps up to
        /// 100 reads pending, and under Mono each holds a thread-pool thread while it waits, which
        /// stalls a download for seconds at a time.
        /// </summary>
        private sealed class ReadStream : Stream
        {
            private readonly SftpFileStream _file;
            private readonly object _session;
            private readonly MethodInfo _read;
            /// <summary>
            /// The file offset of the next read; each request names its offset explicitly because
            /// this stream has no position.
            /// </summary>
            private ulong _offset;

            public ReadStream(SftpFileStream file, object session, long offset)
            {
                _file = file;
                _session = session;
                // Looked up once per stream; the arguments are handle, offset and length.
                _read = session.GetType().GetMethod("RequestRead", new Type[] { typeof(byte[]), typeof(ulong), typeof(uint) });
                _offset = (ulong)offset;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // At most 32768 bytes are requested per call, so a count of 65536 asks for 32768.
                // A shorter result is returned as is, and an empty one gives 0, which is the
                // Stream end-of-data signal.
                byte[] data = (byte[])_read.Invoke(_session, new object[] { _file.Handle, _offset, (uint)Math.Min(count, 32768) });
                Array.Copy(data, 0, buffer, offset, data.Length);
                // The offset advances by the bytes actually received, so a short reply still
                // leaves the next read in the right place.
                _offset += (ulong)data.Length;
                return data.Length;
            }

            protected override void Dispose(bool disposing)
            {
                // Disposing the SftpFileStream releases the remote file handle that the reads
                // used.
                if (disposing)
                    _file.Dispose();
                base.Dispose(disposing);
            }

            public override bool CanRead { get { return true; } }
            /// <summary>
            /// Forward-only: seeking, length, position and writing all throw.
            /// </summary>
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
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
