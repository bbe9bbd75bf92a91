using System;

namespace ComponentPro.IO
{
    /// <summary>
    /// An entry of an SFTP directory listing.
    /// </summary>
    public class SftpFileInfo : AbstractFileInfo
    {
        /// <summary>The entry's mode bits, without the file type: (int)Permissions is the mode.</summary>
        public SftpFilePermissions Permissions { get; internal set; }
    }

    /// <summary>
    /// An SFTP directory listing; its entries are SftpFileInfo.
    /// </summary>
    public class SftpFileInfoCollection : FileInfoCollection
    {
    }

    /// <summary>
    /// The mode bits of a file.
    /// </summary>
    [Flags]
    public enum SftpFilePermissions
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
