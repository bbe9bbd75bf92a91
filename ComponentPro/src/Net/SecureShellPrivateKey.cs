using Renci.SshNet;

namespace ComponentPro.Net
{
    /// <summary>
    /// A private key for SSH authentication, read from a key file and opened with its passphrase.
    /// </summary>
    public class SecureShellPrivateKey
    {
        internal readonly PrivateKeyFile Key;

        public SecureShellPrivateKey(string path, string passphrase)
        {
            Key = string.IsNullOrEmpty(passphrase) ? new PrivateKeyFile(path) : new PrivateKeyFile(path, passphrase);
        }
    }
}
