namespace ComponentPro
{
    /// <summary>The state of a terminal control's shell session.</summary>
    public enum ShellSessionState
    {
        /// <summary>No session is open.</summary>
        Disconnected,
        /// <summary>A session is open.</summary>
        Connected,
        /// <summary>The remote side has ended the session.</summary>
        Closed
    }
}
