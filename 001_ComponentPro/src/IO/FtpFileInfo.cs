using System;

namespace ComponentPro.IO
{
    /// <summary>
    /// An entry of an FTP directory listing.
    /// </summary>
    public class FtpFileInfo : AbstractFileInfo
    {
        /// <summary>The entry's mode bits; None when the server gave none.</summary>
        public FtpFilePermissions Permissions { get; internal set; }
        /// <summary>The type and mode as the server listed them, like "-rw-r--r--".</summary>
        public string PermissionsString { get; internal set; }
    }

    /// <summary>
    /// The mode bits of a file on an FTP or SFTP server.
    /// </summary>
    [Flags]
    public enum FtpFilePermissions
    {
        None = 0,
        OthersExecute = 1,
        OthersWrite = 2,
        OthersRead = 4,
        GroupExecute = 8,
        GroupWrite = 16,
        GroupRead = 32,
        OwnerExecute = 64,
        OwnerWrite = 128,
        OwnerRead = 256,
        Sticky = 512,
        SetGroupId = 1024,
        SetUserId = 2048
    }
}
