namespace ComponentPro.IO
{
    /// <summary>
    /// Remote paths, with "/" between names.
    /// </summary>
    public static class FileSystemPath
    {
        /// <summary>The directory part of a remote path: "" for a bare name, "/" for a name in the root.</summary>
        public static string GetRemoteDirectoryName(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash < 0 ? "" : slash == 0 ? "/" : path.Substring(0, slash);
        }

        /// <summary>The name after the last "/".</summary>
        public static string GetRemoteFileName(string path)
        {
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>Joins a remote directory and a name; an empty directory leaves the name as it is.</summary>
        public static string Combine(string directory, string name)
        {
            if (string.IsNullOrEmpty(directory))
                return name;
            return directory.EndsWith("/") ? directory + name : directory + "/" + name;
        }
    }
}
