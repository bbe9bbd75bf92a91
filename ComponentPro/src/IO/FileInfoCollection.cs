using System;
using System.Collections.ObjectModel;

namespace ComponentPro.IO
{
    /// <summary>
    /// An entry of a remote directory listing.
    /// </summary>
    public abstract class AbstractFileInfo
    {
        public string Name { get; internal set; }
        public long Length { get; internal set; }
        public DateTime LastWriteTime { get; internal set; }
        public bool IsDirectory { get; internal set; }
        public bool IsSymlink { get; internal set; }
        /// <summary>Where a symbolic link points; null for other entries.</summary>
        public string SymlinkPath { get; internal set; }
    }

    /// <summary>
    /// The entries of a remote directory listing.
    /// </summary>
    public class FileInfoCollection : Collection<AbstractFileInfo>
    {
    }
}
