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
    /// The mode bits of a file on an FTP or SFTP server (as the number the server gives, like 0644).
    /// </summary>
    [Flags]
    public enum FtpFilePermissions
    {
        None = 0
    }
}
