using System;
using System.Net.Sockets;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace ComponentPro.Net
{
    /// <summary>
    /// What the SSH-based clients share: reading the server's greeting when they connect, and the
    /// SSH.NET connection settings they log in with.
    /// </summary>
    internal static class SshConnection
    {
        /// <summary>
        /// Connects to the server and returns the first line it sends ("SSH-2.0-..." for an SSH
        /// server, "220 ..." for an FTP server), or "" when it sends nothing within the time-out.
        /// </summary>
        public static string ReadGreeting(WebProxyEx proxy, string host, int port, int timeout)
        {
            NetworkSocket socket = (proxy ?? new WebProxyEx()).CreateSocket();
            socket.Timeout = timeout;
            socket.Connect(host, port);
            try
            {
                StringBuilder line = new StringBuilder();
                byte[] buffer = new byte[1];
                int wait = timeout > 0 ? timeout * 1000 : -1;
                while (line.Length < 255 && socket.Poll(wait, SelectMode.SelectRead)
                    && socket.Read(buffer, 0, 1, SocketFlags.None) == 1 && buffer[0] != '\n')
                    line.Append((char)buffer[0]);
                return line.ToString().TrimEnd('\r');
            }
            finally
            {
                socket.Close();
            }
        }

        /// <summary>
        /// Throws unless the greeting is an SSH server's.
        /// </summary>
        public static void CheckSshGreeting(string greeting, string host, int port)
        {
            if (!greeting.StartsWith("SSH-"))
                throw new SshConnectionException(string.Format(
                    "The server at {0}:{1} is not an SSH server (it sent \"{2}\").", host, port, greeting));
        }

        /// <summary>
        /// The settings for logging in: the key when one is given (with the password too, when there is
        /// one), else the password; the proxy when it has a server.
        /// </summary>
        public static ConnectionInfo Create(string host, int port, int timeout, WebProxyEx proxy,
            string userName, string password, SecureShellPrivateKey privateKey)
        {
            AuthenticationMethod[] methods;
            if (privateKey == null)
                methods = new AuthenticationMethod[] { new PasswordAuthenticationMethod(userName, password ?? "") };
            else if (password == null)
                methods = new AuthenticationMethod[] { new PrivateKeyAuthenticationMethod(userName, privateKey.Key) };
            else
                methods = new AuthenticationMethod[] { new PrivateKeyAuthenticationMethod(userName, privateKey.Key),
                    new PasswordAuthenticationMethod(userName, password) };

            ConnectionInfo info;
            if (proxy == null || proxy.Server.Length == 0 || proxy.ProxyType == ProxyType.None)
                info = new ConnectionInfo(host, port, userName, methods);
            else
                info = new ConnectionInfo(host, port, userName,
                    proxy.ProxyType == ProxyType.Socks4 ? ProxyTypes.Socks4 : proxy.ProxyType == ProxyType.Socks5 ? ProxyTypes.Socks5 : ProxyTypes.Http,
                    proxy.Server, proxy.Port, proxy.UserName, proxy.Password, methods);
            info.Timeout = timeout > 0 ? TimeSpan.FromMilliseconds(timeout) : System.Threading.Timeout.InfiniteTimeSpan;
            return info;
        }
    }
}
