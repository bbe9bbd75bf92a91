using System.ComponentModel;

namespace ComponentPro.Net.Terminal
{
    /// <summary>
    /// A telnet client: the server, the time-out and the proxy its connections use.
    /// </summary>
    internal class TelnetClient : ITerminalClient
    {
        private ProxyBase _proxy;

        internal TelnetClient(string serverName, int serverPort)
        {
            ServerName = serverName;
            ServerPort = serverPort;
        }

        public string ServerName { get; private set; }
        public int ServerPort { get; private set; }

        /// <summary>The connect time-out in milliseconds; -1 waits forever.</summary>
        public int Timeout { get; set; }

        /// <summary>The operation the client's asynchronous work reports through.</summary>
        internal AsyncOperation AsyncOperation { get; set; }

        /// <summary>Sets the proxy to connect through.</summary>
        internal void SetProxy(ProxyBase proxy)
        {
            _proxy = proxy;
        }

        /// <summary>Connects and opens a shell for a terminal of the given type and size.</summary>
        public TerminalShell OpenShell(string terminalName, int columns, int rows, bool localEcho)
        {
            TelnetSettings settings = new TelnetSettings();
            settings.TerminalType = terminalName;
            settings.LocalEcho = localEcho;
            return new TelnetClientShell(new TelnetConnection(_proxy, settings, columns, rows), this);
        }
    }

    /// <summary>
    /// What a telnet connection is opened with: the proxy, the channel settings and the terminal size.
    /// </summary>
    internal class TelnetConnection
    {
        internal readonly ProxyBase Proxy;
        internal readonly TelnetSettings Settings;
        internal readonly int Columns;
        internal readonly int Rows;

        internal TelnetConnection(ProxyBase proxy, TelnetSettings settings, int columns, int rows)
        {
            Proxy = proxy;
            Settings = settings;
            Columns = columns;
            Rows = rows;
        }
    }

    /// <summary>
    /// The telnet channel of a shell: TelnetChannel connected with a connection's settings.
    /// </summary>
    internal class TelnetShellChannel : TelnetChannel
    {
        internal TelnetShellChannel(TelnetConnection connection, TelnetClient client)
            : base(connection.Proxy, client, connection.Settings, connection.Columns, connection.Rows)
        {
        }
    }
}
