using System;

namespace ComponentPro.Net
{
    /// <summary>
    /// Raised when the server has sent its host key: the connection goes on only when a handler sets
    /// Accept.
    /// </summary>
    public class HostKeyVerifyingEventArgs : EventArgs
    {
        internal HostKeyVerifyingEventArgs(string hostKey)
        {
            HostKey = hostKey;
        }

        /// <summary>The key's type and SHA-256 fingerprint, the same text for the same key.</summary>
        public string HostKey { get; private set; }

        public bool Accept { get; set; }
    }
}
