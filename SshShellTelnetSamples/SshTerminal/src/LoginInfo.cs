/*
 * Holds the SSH server, user and proxy fields that the login window is given and that Connect
 * reads, and moves them to and from the program's stored properties. LoadConfig builds a fresh
 * instance, reading each field under its own key with the second argument as the fallback, such as
 * port 22. SaveConfig writes every field back under the same keys. The two enums are stored as
 * ints, so their numeric values must stay stable for saved settings to read back.
 */
using ComponentPro.Net;

namespace SshShellTelnetSamples
{
    /// <summary>
    /// The login settings: the SSH server, the user and the proxy, kept between runs.
    /// </summary>
    public class LoginInfo
    {
        public string SshServer { get; set; }
        public int SshPort { get; set; }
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
        public ProxyType ProxyType { get; set; }
        public ProxyAuthenticationMethod ProxyMethod { get; set; }

        /// <summary>
        /// ProxyPort falls back to 0. Connect needs a positive proxy port, so with no stored port
        /// it connects directly even when ProxyServer is set.
        /// </summary>
        public static LoginInfo LoadConfig()
        {
            return new LoginInfo
            {
                SshServer = (string)Util.GetProperty("SshServer", ""),
                SshPort = Util.GetIntProperty("SshPort", 22),
                UserName = (string)Util.GetProperty("UserName", ""),
                Password = (string)Util.GetProperty("Password", ""),
                PrivateKey = (string)Util.GetProperty("PrivateKey", ""),
                ProxyServer = (string)Util.GetProperty("ProxyServer", ""),
                ProxyPort = Util.GetIntProperty("ProxyPort", 0),
                ProxyUser = (string)Util.GetProperty("ProxyUser", ""),
                ProxyPassword = (string)Util.GetProperty("ProxyPassword", ""),
                ProxyDomain = (string)Util.GetProperty("ProxyDomain", ""),
                ProxyType = (ProxyType)Util.GetIntProperty("ProxyType", 0),
                ProxyMethod = (ProxyAuthenticationMethod)Util.GetIntProperty("ProxyMethod", 0)
            };
        }

        /// <summary>
        /// Writes under the same key names LoadConfig reads, so renaming a key here or there breaks
        /// the round trip.
        /// </summary>
        public void SaveConfig()
        {
            Util.SaveProperty("SshServer", SshServer);
            Util.SaveProperty("SshPort", SshPort);
            Util.SaveProperty("UserName", UserName);
            // The windows set the password to null when a private key is used without one.
            Util.SaveProperty("Password", Password ?? "");
            Util.SaveProperty("PrivateKey", PrivateKey);
            Util.SaveProperty("ProxyServer", ProxyServer);
            Util.SaveProperty("ProxyPort", ProxyPort);
            Util.SaveProperty("ProxyUser", ProxyUser);
            Util.SaveProperty("ProxyPassword", ProxyPassword);
            Util.SaveProperty("ProxyDomain", ProxyDomain);
            // The int cast matches the GetIntProperty read in LoadConfig; casting an int back to
            // an enum succeeds even when no member has that value.
            Util.SaveProperty("ProxyType", (int)ProxyType);
            Util.SaveProperty("ProxyMethod", (int)ProxyMethod);
        }
    }
}
