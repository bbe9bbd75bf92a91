using System;
using ComponentPro.Security;

namespace ComponentPro.IO
{
    /// <summary>
    /// A file client that both protocols serve (Ftp and Sftp): connect, log in, and work with the
    /// server's files and directories. Paths are relative to the current remote directory unless
    /// they start with "/".
    /// </summary>
    public interface IRemoteFileSystem
    {
        RemoteFileSystemState State { get; }
        /// <summary>The time-out in milliseconds for connecting and for each request.</summary>
        int Timeout { get; set; }
        FileTransferType TransferType { get; set; }
        /// <summary>Occurs while a file is transferred, and once when it is done.</summary>
        event EventHandler<FileSystemProgressEventArgs> Progress;

        void Connect(string serverName, int serverPort);
        void Connect(string serverName, int serverPort, SecurityMode securityMode);
        void Authenticate(string userName, string password);
        void Disconnect();

        string GetCurrentDirectory();
        void SetCurrentDirectory(string path);
        FileInfoCollection ListDirectory();
        void CreateDirectory(string path);
        void Rename(string oldPath, string newPath);
        void DeleteFile(string path);
        /// <summary>Deletes an empty directory.</summary>
        void DeleteDirectory(string path);
        /// <summary>Deletes a directory; with recursive, all it holds too.</summary>
        void DeleteDirectory(string path, bool recursive);
        /// <summary>Deletes the files in a directory whose names match the mask; in subdirectories too when recursive.</summary>
        void DeleteDirectory(string path, bool recursive, string searchPattern);
        long GetDirectorySize(string path, bool recursive);
        long GetDirectorySize(string path, bool recursive, string searchPattern);

        void DownloadFile(string remotePath, string localPath);
        void UploadFile(string localPath, string remotePath);
        /// <summary>Downloads what the local file lacks: -1 when the local file is larger, 0 when equal, else the bytes received.</summary>
        long ResumeDownloadFile(string remotePath, string localPath);
        /// <summary>Uploads what the remote file lacks: -1 when the remote file is larger, 0 when equal, else the bytes sent.</summary>
        long ResumeUploadFile(string localPath, string remotePath);
        /// <summary>Downloads a remote directory tree into a local directory.</summary>
        void DownloadFiles(string remotePath, string localPath);
        /// <summary>Uploads a local directory tree into a new remote directory.</summary>
        void UploadFiles(string localPath, string remotePath);
        /// <summary>The server's clock minus this computer's, from the time the server gives a new file.</summary>
        TimeSpan GetServerTimeDifference();
    }

    public enum RemoteFileSystemState
    {
        NotConnected,
        /// <summary>Connected, not logged in.</summary>
        Connected,
        /// <summary>Logged in.</summary>
        Ready
    }

    public enum FileTransferType
    {
        Binary,
        Ascii
    }

    /// <summary>A command sent to the server (Command) or its reply (Response).</summary>
    public class CommandResponseEventArgs : EventArgs
    {
        internal CommandResponseEventArgs(string command, string response)
        {
            Command = command;
            Response = response;
        }

        public string Command { get; private set; }
        public string Response { get; private set; }
    }
}
