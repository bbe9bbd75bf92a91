namespace ComponentPro.IO
{
    /// <summary>
    /// An entry of an SFTP directory listing.
    /// </summary>
    public class SftpFileInfo : AbstractFileInfo
    {
        /// <summary>The entry's mode bits, without the file type: (int)Permissions is the mode.</summary>
        public FtpFilePermissions Permissions { get; internal set; }
    }

    /// <summary>
    /// An SFTP directory listing; its entries are SftpFileInfo.
    /// </summary>
    public class SftpFileInfoCollection : FileInfoCollection
    {
    }
}
