namespace ComponentPro.Security
{
    /// <summary>How an FTP connection is secured with TLS.</summary>
    public enum SecurityMode
    {
        None,
        /// <summary>AUTH TLS after connecting (usually port 21).</summary>
        Explicit,
        /// <summary>TLS from the start (usually port 990).</summary>
        Implicit
    }
}
