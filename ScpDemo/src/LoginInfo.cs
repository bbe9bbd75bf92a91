/*
 * Holds the SCP login settings and moves them to and from stored properties. LoadConfig builds a
 * new object from the Scp-prefixed keys, with defaults, and SaveConfig writes each setting back
 * under the same key. The enums are stored as ints.
 */
using ComponentPro.Net;
using FtpSftpSamples;

namespace ScpDemo
{
    /// <summary>
    /// The login settings: the SSH server, the user and the proxy, kept between runs.
    /// </summary>
    public class LoginInfo
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>The private key file; empty to log in with the password alone.</summary>
        public string PrivateKey { get; set; }
        /// <summary>The proxy server; empty to connect directly.</summary>
        public string ProxyServer { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }
        public string ProxyDomain { get; set; }
        /// <summary>
        /// An int read from the store is cast without a range check, so an unknown number becomes
        /// an unnamed ProxyType value.
        /// </summary>
        public ProxyType ProxyType { get; set; }
        public ProxyAuthenticationMethod ProxyMethod { get; set; }

        /// <summary>
        /// With nothing stored, Port is 22, ProxyPort is 0, the strings are empty, ProxyType is
        /// None and ProxyMethod is Basic, the zero member of each enum.
        /// </summary>
        public static LoginInfo LoadConfig()
        {
            return new LoginInfo
            {
                Server = (string)Util.GetProperty("ScpServer", ""),
                Port = Util.GetIntProperty("ScpPort", 22),
                UserName = (string)Util.GetProperty("ScpUserName", ""),
                Password = (string)Util.GetProperty("ScpPassword", ""),
                PrivateKey = (string)Util.GetProperty("ScpPrivateKey", ""),
                ProxyServer = (string)Util.GetProperty("ScpProxyServer", ""),
                ProxyPort = Util.GetIntProperty("ScpProxyPort", 0),
                ProxyUser = (string)Util.GetProperty("ScpProxyUser", ""),
                ProxyPassword = (string)Util.GetProperty("ScpProxyPassword", ""),
                ProxyDomain = (string)Util.GetProperty("ScpProxyDomain", ""),
                ProxyType = (ProxyType)Util.GetIntProperty("ScpProxyType", 0),
                ProxyMethod = (ProxyAuthenticationMethod)Util.GetIntProperty("ScpProxyMethod", 0)
            };
        }

        /// <summary>
        /// Each key must match the one LoadConfig reads, and each enum is saved as its int so that
        /// LoadConfig's casts give it back.
        /// </summary>
        public void SaveConfig()
        {
            Util.SaveProperty("ScpServer", Server);
            Util.SaveProperty("ScpPort", Port);
            Util.SaveProperty("ScpUserName", UserName);
            // The window sets the password to null when a private key is used without one.
            Util.SaveProperty("ScpPassword", Password ?? "");
            // Unlike Password, the other strings are saved as they are, null included.
            Util.SaveProperty("ScpPrivateKey", PrivateKey);
            Util.SaveProperty("ScpProxyServer", ProxyServer);
            Util.SaveProperty("ScpProxyPort", ProxyPort);
            Util.SaveProperty("ScpProxyUser", ProxyUser);
            Util.SaveProperty("ScpProxyPassword", ProxyPassword);
            Util.SaveProperty("ScpProxyDomain", ProxyDomain);
            Util.SaveProperty("ScpProxyType", (int)ProxyType);
            Util.SaveProperty("ScpProxyMethod", (int)ProxyMethod);
        }
    }
}
