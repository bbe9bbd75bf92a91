using System;
using System.ComponentModel;
using System.Threading.Tasks;
using ComponentPro.Shell;

namespace ComponentPro.Net.Terminal
{
    /// <summary>
    /// A terminal control over SSH: connects, logs in and shows the shell it opens.
    /// </summary>
    public class SshTerminalControl : TerminalControl
    {
        private SshClient _client;

        public SshTerminalControl()
        {
            Timeout = 30000;
        }

        /// <summary>The proxy the next connection goes through; used when its Server is set.</summary>
        public WebProxyEx Proxy { get; set; }

        /// <summary>The time-out in milliseconds for connecting and logging in.</summary>
        public int Timeout { get; set; }

        /// <summary>The remote side ended the shell: the connection under it is closed too.</summary>
        protected override void OnStateChanged(ShellSessionStateChangedEventArgs e)
        {
            if (e.State == ShellSessionState.Closed && _client != null)
            {
                _client.Disconnect();
                _client = null;
            }
            base.OnStateChanged(e);
        }

        private void ConnectCore(string serverName, int serverPort)
        {
            Disconnect();
            SshClient client = new SshClient();
            client.Timeout = Timeout;
            client.Proxy = Proxy;
            client.Connect(serverName, serverPort);
            _client = client;
        }

        private void Disconnect()
        {
            Detach();
            if (_client != null)
                _client.Disconnect();
            _client = null;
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

        /// <summary>Connects on a worker thread (closing any earlier connection); raises ConnectCompleted.</summary>
        public Task ConnectAsync(string serverName, int serverPort)
        {
            return AsyncMethodRunner.Start(this, OnConnectCompleted, null, ExecuteAsyncMethod,
                (int)AsyncMethod.Connect, new object[] { serverName, serverPort });
        }

        /// <summary>
        /// Logs in on a worker thread, with the private key when it is not null, and opens the shell;
        /// raises AuthenticateCompleted.
        /// </summary>
        public Task AuthenticateAsync(string userName, string password, SecureShellPrivateKey privateKey)
        {
            return AsyncMethodRunner.Start(this, OnAuthenticateCompleted, null, ExecuteAsyncMethod,
                (int)AsyncMethod.Authenticate, new object[] { userName, password, privateKey });
        }

        /// <summary>Closes the shell and the connection on a worker thread; raises DisconnectCompleted.</summary>
        public Task DisconnectAsync()
        {
            return AsyncMethodRunner.Start(this, OnDisconnectCompleted, null, ExecuteAsyncMethod,
                (int)AsyncMethod.Disconnect, new object[0]);
        }

        private static object ExecuteAsyncMethod(object instance, AsyncOperation asyncOperation, int methodId, params object[] args)
        {
            SshTerminalControl control = (SshTerminalControl)instance;
            switch ((AsyncMethod)methodId)
            {
                case AsyncMethod.Connect:
                    control.ConnectCore((string)args[0], (int)args[1]);
                    break;
                case AsyncMethod.Authenticate:
                    control._client.Authenticate((string)args[0], (string)args[1], (SecureShellPrivateKey)args[2]);
                    control.Attach(control._client);
                    break;
                default:
                    control.Disconnect();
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
