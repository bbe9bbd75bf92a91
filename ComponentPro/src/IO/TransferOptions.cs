namespace ComponentPro.IO
{
    /// <summary>
    /// What a transfer of many files sends, and how it treats directories, existing files and symlinks.
    /// </summary>
    public class TransferOptions
    {
        /// <summary>Makes each remote directory even when no file is sent into it.</summary>
        internal readonly bool CreateEmptyDirectories;
        internal readonly RecursionMode RecursionMode;
        /// <summary>Gives the remote files the local files' modification and access times.</summary>
        internal readonly bool PreserveTimes;
        internal readonly NameSearchCondition SearchCondition;
        internal readonly FileExistsResolveAction FileExistsResolveAction;
        internal readonly SymlinksResolveAction SymlinksResolveAction;

        public TransferOptions(bool createEmptyDirectories, RecursionMode recursionMode, bool preserveTimes,
            NameSearchCondition searchCondition, FileExistsResolveAction fileExistsResolveAction,
            SymlinksResolveAction symlinksResolveAction)
        {
            CreateEmptyDirectories = createEmptyDirectories;
            RecursionMode = recursionMode;
            PreserveTimes = preserveTimes;
            SearchCondition = searchCondition;
            FileExistsResolveAction = fileExistsResolveAction;
            SymlinksResolveAction = symlinksResolveAction;
        }
    }

    /// <summary>What a transfer does with a file that already exists at the destination.</summary>
    public enum FileExistsResolveAction
    {
        Overwrite,
        Skip
    }

    /// <summary>What a transfer does with a symbolic link: send what it points to, or leave it out.</summary>
    public enum SymlinksResolveAction
    {
        Follow,
        Skip
    }
}
