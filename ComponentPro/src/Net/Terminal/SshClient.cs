using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using ComponentPro.Shell;
using Renci.SshNet.Common;

namespace ComponentPro.Net.Terminal
{
    /// <summary>
    /// An SSH client: connects to a server, logs in and opens shells.
    /// </summary>
    public class SshClient : ITerminalClient
    {
        private string _serverName;
        private int _serverPort;
        private Renci.SshNet.SshClient _ssh;
        private TerminalChannel _channel;

        public SshClient()
        {
            Timeout = 15000;
        }

        /// <summary>
        /// The time-out in milliseconds for connecting and logging in; 0 or less waits without limit.
        /// Shells made by CreateShell start with it as their time-out.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// The proxy to connect through; used when its Server is set.
        /// </summary>
        public WebProxyEx Proxy { get; set; }

        /// <summary>
        /// True from Connect until Disconnect, while the connection is up and the shell it opened, if
        /// any, has not ended.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _serverName != null && (_ssh == null || _ssh.IsConnected)
                    && (_channel == null || _channel.GetState() == ChannelState.Open);
            }
        }

        /// <summary>
        /// Connects to the server on port 22.
        /// </summary>
        public void Connect(string serverName)
        {
            Connect(serverName, 22);
        }

        /// <summary>
        /// Connects to the server and checks that it is an SSH server.
        /// </summary>
        public void Connect(string serverName, int serverPort)
        {
            ValidateConnectArguments(serverName, serverPort);
            ConnectCore(serverName, serverPort);
        }

        private void ValidateConnectArguments(string serverName, int serverPort)
        {
            if (_serverName != null)
                throw new InvalidOperationException("Already connected to the server.");
            if (serverName == null)
                throw new ArgumentNullException("serverName");
            if (serverName.Trim().Length == 0)
                throw new ArgumentException("Argument cannot be empty.", "serverName");
            if (serverPort < 1 || serverPort > 65535)
                throw new ArgumentOutOfRangeException("serverPort", "Port is out of range of valid values.");
        }

        private void ConnectCore(string serverName, int serverPort)
        {
            serverName = serverName.Trim();
            SshConnection.CheckSshGreeting(SshConnection.ReadGreeting(Proxy, serverName, serverPort, Timeout), serverName, serverPort);
            _serverName = serverName;
            _serverPort = serverPort;
        }

        /// <summary>
        /// Logs in with a password.
        /// </summary>
        public void Authenticate(string userName, string password)
        {
            Authenticate(userName, password, null);
        }

        /// <summary>
        /// Logs in with a private key; with a password too, when it is not null.
        /// </summary>
        public void Authenticate(string userName, string password, SecureShellPrivateKey privateKey)
        {
            if (_serverName == null)
                throw new InvalidOperationException("Not connected to the server.");
            if (_ssh != null)
                throw new InvalidOperationException("Already authenticated.");

            Renci.SshNet.SshClient ssh = new Renci.SshNet.SshClient(
                SshConnection.Create(_serverName, _serverPort, Timeout, Proxy, userName, password, privateKey));
            try
            {
                ssh.Connect();
            }
            catch
            {
                ssh.Dispose();
                throw;
            }
            _ssh = ssh;
        }

        /// <summary>
        /// Opens an interactive shell; echo turns the remote echo on or off. The shell's greeting is
        /// read, so the shell's ReadToEnd gives what follows the first command.
        /// </summary>
        public TerminalShell CreateShell(bool echo)
        {
            TerminalShell shell = new TerminalShell(OpenChannel("vt100", 80, 24, echo), this);
            shell.Timeout = Timeout;
            shell.ReadToEnd();
            return shell;
        }

        /// <summary>
        /// Opens a shell channel with a terminal of the given type and size.
        /// </summary>
        private TerminalChannel OpenChannel(string terminalName, int columns, int rows, bool echo)
        {
            if (_ssh == null)
                throw new InvalidOperationException("Not authenticated.");
            Dictionary<TerminalModes, uint> modes = new Dictionary<TerminalModes, uint>();
            modes.Add(TerminalModes.ECHO, echo ? 1u : 0u);
            _channel = new SshShellChannel(
                _ssh.CreateShellStream(terminalName, (uint)columns, (uint)rows, 0, 0, 65536, modes), columns, rows);
            return _channel;
        }

        TerminalShell ITerminalClient.OpenShell(string terminalName, int columns, int rows, bool localEcho)
        {
            return new TerminalShell(OpenChannel(terminalName, columns, rows, !localEcho), this);
        }

        /// <summary>
        /// Closes the connection. Does nothing when not connected.
        /// </summary>
        public void Disconnect()
        {
            if (_channel != null)
                _channel.Close();
            if (_ssh != null)
            {
                _ssh.Disconnect();
                _ssh.Dispose();
            }
            _channel = null;
            _ssh = null;
            _serverName = null;
        }

        #region Async methods

        /// <summary>Occurs when a ConnectAsync call has completed.</summary>
        public event AsyncCompletedEventHandler ConnectCompleted;

        /// <summary>Occurs when an AuthenticateAsync call has completed.</summary>
        public event AsyncCompletedEventHandler AuthenticateCompleted;

        /// <summary>Occurs when a DisconnectAsync call has completed.</summary>
        public event AsyncCompletedEventHandler DisconnectCompleted;

        protected virtual void OnConnectCompleted(object sender, AsyncCompletedEventArgs e)
        {
            AsyncCompletedEventHandler handler = ConnectCompleted;
            if (handler != null)
                handler(sender, e);
        }

        protected virtual void OnAuthenticateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            AsyncCompletedEventHandler handler = AuthenticateCompleted;
            if (handler != null)
                handler(sender, e);
        }

        protected virtual void OnDisconnectCompleted(object sender, AsyncCompletedEventArgs e)
        {
            AsyncCompletedEventHandler handler = DisconnectCompleted;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>Connects on a worker thread; raises ConnectCompleted.</summary>
        public Task ConnectAsync(string serverName, int serverPort)
        {
            ValidateConnectArguments(serverName, serverPort);
            return AsyncMethodRunner.Start(this, OnConnectCompleted, null, ExecuteAsyncMethod,
                (int)AsyncMethod.Connect, new object[] { serverName, serverPort });
        }

        /// <summary>Logs in with a password on a worker thread; raises AuthenticateCompleted.</summary>
        public Task AuthenticateAsync(string userName, string password)
        {
            return AuthenticateAsync(userName, password, null);
        }

        /// <summary>Logs in with a private key on a worker thread; raises AuthenticateCompleted.</summary>
        public Task AuthenticateAsync(string userName, string password, SecureShellPrivateKey privateKey)
        {
            return AsyncMethodRunner.Start(this, OnAuthenticateCompleted, null, ExecuteAsyncMethod,
                (int)AsyncMethod.Authenticate, new object[] { userName, password, privateKey });
        }

        /// <summary>Disconnects on a worker thread; raises DisconnectCompleted.</summary>
        public Task DisconnectAsync()
        {
            return AsyncMethodRunner.Start(this, OnDisconnectCompleted, null, ExecuteAsyncMethod,
                (int)AsyncMethod.Disconnect, new object[0]);
        }

        private static object ExecuteAsyncMethod(object instance, AsyncOperation asyncOperation, int methodId, params object[] args)
        {
            SshClient client = (SshClient)instance;
            switch ((AsyncMethod)methodId)
            {
                case AsyncMethod.Connect:
                    client.ConnectCore((string)args[0], (int)args[1]);
                    break;
                case AsyncMethod.Authenticate:
                    client.Authenticate((string)args[0], (string)args[1], (SecureShellPrivateKey)args[2]);
                    break;
                default:
                    client.Disconnect();
                    break;
            }
            return null;
        }

        private enum AsyncMethod
        {
            Connect,
            Authenticate,
            Disconnect
        }

        #endregion
    }
}
