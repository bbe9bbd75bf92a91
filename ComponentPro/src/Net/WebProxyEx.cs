namespace ComponentPro.Net
{
    /// <summary>
    /// Proxy settings for a connection. With no Server set (or ProxyType None), connections go directly.
    /// </summary>
    public class WebProxyEx : ProxyBase
    {
        private string _server = "";

        public string Server
        {
            get { return _server; }
            set { _server = value ?? ""; }
        }

        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public ProxyType ProxyType { get; set; }
        public ProxyAuthenticationMethod AuthenticationMethod { get; set; }

        internal override NetworkSocket CreateSocket()
        {
            return _server.Length == 0 || ProxyType == ProxyType.None ? new TcpSocket() : new TcpSocket(this);
        }

        public override string ToString()
        {
            return _server.Length == 0 ? "NONE" : string.Format("{0} {1}:{2}", ProxyType, _server, Port);
        }
    }

    /// <summary>The kind of proxy server.</summary>
    public enum ProxyType
    {
        None,
        Socks4,
        Socks5,
        HttpConnect
    }

    /// <summary>How a proxy server is logged in to.</summary>
    public enum ProxyAuthenticationMethod
    {
        Basic
    }
}
