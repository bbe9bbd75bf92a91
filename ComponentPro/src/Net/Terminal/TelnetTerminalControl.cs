using System;
using System.ComponentModel;
using System.Threading.Tasks;

using ComponentPro;
using ComponentPro.Net;
using ComponentPro.Shell;

namespace ComponentPro.Net.Terminal
{
    /// <summary>
    /// Extends TerminalControl to provide support for Telnet connections.
    /// </summary>
	public class TelnetTerminalControl : TerminalControl
	{
	    private const string DefaultServerName = "";

	    /// <summary>
	    /// The standard Telnet port. It is used by the overloads that take no port and as the
	    /// initial ServerPort value before any connection succeeds.
	    /// </summary>
	    private const int DefaultServerPort = 23;

	    /// <summary>
	    /// The connect time-out in milliseconds, 60000 = 60 seconds. It must stay equal to the
	    /// DefaultValue attribute on Timeout so the designer knows when the property has its
	    /// default value.
	    /// </summary>
	    private const int DefaultTimeout = 60000;

	    private string _serverName = DefaultServerName;
        private int _serverPort = DefaultServerPort;

	    private int _timeout = DefaultTimeout;

	    private TelnetClient _client;

	    private AsyncOperation _asyncOperation;

	    /// <summary>
	    /// Initializes a new instance of the <see cref="TelnetTerminalControl"/>
	    /// class with the default values.
	    /// </summary>
        public TelnetTerminalControl()
		{
	        // Telnet line endings are CR LF, so this is set as the default line ending for every
	        // new instance.
	        NewLineType = TerminalNewLineType.CrLf;
		}

	    /// <summary>
	    /// Establishes a connection to the specified host server using the default port (23).
	    /// </summary>
	    /// <param name="serverName">
	    /// The hostname or IP address of the remote host server.
	    /// </param>
	    /// <exception cref="TelnetException">
	    /// Thrown if there is a connection already established or an error occurs while
	    /// initiating the connection.
	    /// </exception>
	    /// <exception cref="System.ArgumentNullException">
	    /// Thrown if serverName is null.
	    /// </exception>
	    /// <exception cref="System.ArgumentException">
	    /// Thrown if serverName is empty string or if it is invalid.
	    /// </exception>
        public void Connect(string serverName)
	    {
            Connect(serverName, DefaultServerPort);
	    }
        
	    /// <summary>
	    /// Shared by the synchronous and asynchronous connect paths, so argument errors are thrown
	    /// on the calling thread before any background work is queued. serverName is passed by ref
	    /// so that the trimmed name is what gets connected and later stored in ServerName.
	    /// </summary>
	    private void ValidateConnectArguments(ref string serverName, int serverPort)
        {
            // The state is checked before the arguments, so while a session is open even a null
            // host name reports TelnetException rather than ArgumentNullException.
            if (SessionState != ShellSessionState.Disconnected)
            {
                throw new TelnetException("Already connected to the server.");
            }

            if (serverName == null)
            {
                throw new ArgumentNullException("serverName");
            }

            // Surrounding whitespace is removed before the empty and hostname checks. An all-blank
            // name such as "   " becomes empty and is rejected as empty rather than as an invalid
            // host name.
            serverName = serverName.Trim();
            if (serverName.Length == 0)
            {
                throw new ArgumentException("Argument cannot be empty.", "serverName");
            }

            if (!TcpSocket.IsValidHostName(serverName))
            {
                throw new ArgumentException("Hostname is invalid.", "serverName");
            }

            // Valid ports are 1 to 65535. Zero and negatives are rejected, as is anything beyond
            // the range a 16-bit unsigned port number can hold.
            if (serverPort < 1 || serverPort > 65535)
            {
                throw new ArgumentOutOfRangeException("serverPort", "Port is out of range of valid values.");
            }
        }

	    /// <summary>
	    /// Establishes a connection to the specified host server using the specified port.
	    /// </summary>
	    /// <param name="serverName">
	    /// The hostname or IP address of the remote host server.
	    /// </param>
	    /// <param name="serverPort">
	    /// The port number on which the remote host server is listening.
	    /// </param>
	    /// <exception cref="TelnetException">
	    /// Thrown if there is a connection already established or an error occurs while
	    /// initiating the connection.
	    /// </exception>
	    /// <exception cref="System.ArgumentNullException">
	    /// Thrown if serverName is null.
	    /// </exception>
	    /// <exception cref="System.ArgumentException">
	    /// Thrown if serverName is empty string or if it is invalid.
	    /// </exception>
	    /// <exception cref="System.ArgumentOutOfRangeException">
	    /// Thrown if serverPort is out of range of valid values.
	    /// </exception>
        public void Connect(string serverName, int serverPort)
        {
            ValidateConnectArguments(ref serverName, serverPort);
            ConnectCore(serverName, serverPort);
        }

        private void ConnectCore(string serverName, int serverPort)
        {
            // A new client is built on every connect, so Timeout and Proxy are read at this
            // moment. Changing either property later has no effect on the current connection, only
            // on the next attempt.
            _client = new TelnetClient(serverName, serverPort);
            _client.Timeout = _timeout;
            _client.SetProxy(_proxy);

            // The flag records whether Attach returned normally. The finally block runs on every
            // path, but only a failed Attach leaves it false, so only a failure discards the
            // client and resets the session state to Disconnected.
            bool attached = false;
            try
            {
                Attach(_client);
                attached = true;
            }
            finally
            {
                // On failure the new client is dropped and the state is forced back to
                // Disconnected, so the Disconnected check in ValidateConnectArguments lets the
                // next Connect call through instead of reporting an existing connection.
                if (!attached)
                {
                    _client = null;
                    SetSessionState(ShellSessionState.Disconnected);
                }
            }

            // The name and port are stored only after Attach succeeds, because an exception from
            // Attach leaves this method before here. After a failed attempt, ServerName and
            // ServerPort still hold the last successful values, or the defaults if none succeeded.
            _serverName = serverName;
            _serverPort = serverPort;
        }

	    /// <summary>
	    /// Closes the connection to the remote host server.
	    /// </summary>
		public void Disconnect()
		{
			// The session is detached before the client reference is dropped, so Detach can still
			// reach the current session. When no client exists, Detach still runs.
			Detach();
            if (_client != null)
            {
                _client = null;
            }
		}

        /// <summary>
        /// A stored operation takes priority over the client's own; the client's is returned only
        /// when none is stored here. The setter also passes the value on to any client that exists
        /// at that time.
        /// </summary>
        internal override AsyncOperation AsyncOperation
        {
            get
            {
                if (_asyncOperation != null)
                {
                    return _asyncOperation;
                }
                if (_client != null)
                {
                    return _client.AsyncOperation;
                }
                return null;
            }

            set
            {
                // The value is kept in this control even when no client exists yet, so that a
                // later getter call can still return it.
                _asyncOperation = value;
                if (_client != null)
                {
                    _client.AsyncOperation = value;
                }
            }
        }

        /// <summary>
        /// Dispatcher handed to AsyncMethodRunner.Start for background work. methodId must be a value of
        /// AsyncMethod, and args must be in the order the ConnectAsync overloads build them: a
        /// string host name, then a boxed int port. Any other id throws.
        /// </summary>
        private static object ExecuteAsyncMethod(object instance, AsyncOperation asyncOperation, int methodId, params object[] args)
        {
            TelnetTerminalControl control = (TelnetTerminalControl)instance;
            AsyncMethod method = (AsyncMethod) methodId;
            if (method == AsyncMethod.Connect)
            {
                // Validation has already run on the caller's thread, so this call goes straight to
                // ConnectCore and does not validate again.
                control.ConnectCore((string)args[0], (int)args[1]);
                return null;
            }

            throw new ArgumentException(string.Format(
                "Unexpected async method id: {0} of {1}.", methodId, "TelnetTerminalControl"));
        }

        #region Async methods

	    /// <summary>
	    /// Occurs after a <see cref="ConnectAsync(string)"/> call has been completed.
	    /// </summary>
        [Category("Asynchronous Events")]
        [Description("Occurs after a ConnectAsync call has been completed.")]
        public event AsyncCompletedEventHandler ConnectCompleted;

        /// <summary>
        /// Called when <see cref="ConnectCompleted"/> occurs.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// A <see cref="System.ComponentModel.AsyncCompletedEventArgs"/> that contains
        /// the event data.
        /// </param>
        protected virtual void OnConnectCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // The handler is copied to a local variable first, so a subscriber removed on another
            // thread between the null check and the call cannot cause a NullReferenceException.
            AsyncCompletedEventHandler handler = ConnectCompleted;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// Establishes a connection to the specified host server using the specified port
        /// asynchronously.
        /// </summary>
        /// <param name="serverName">
        /// The hostname or IP address of the remote host server.
        /// </param>
        /// <param name="serverPort">
        /// The port number on which the remote host server is listening.
        /// </param>
        /// <param name="callback">
        /// A delegate that refers to the completion method to be called when the
        /// asynchronous task has been completed.
        /// </param>
        /// <param name="userState">
        /// An optional object that contains user data to be passed to the
        /// process execution.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="TelnetException">
        /// Thrown if there is a connection already established or an error occurs while
        /// initiating the connection.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if serverName is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown if serverName is empty string or if it is invalid.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Thrown if serverPort is out of range of valid values.
        /// </exception>
        public Task ConnectAsync(string serverName, int serverPort,
            AsyncCompletedEventHandler callback, object userState)
        {
            ValidateConnectArguments(ref serverName, serverPort);

            // The arguments are boxed into an object array in the order ExecuteAsyncMethod unpacks
            // them: host name first, then port.
            return AsyncMethodRunner.Start(this, callback, userState, ExecuteAsyncMethod,
                (int) AsyncMethod.Connect, new object[] { serverName, serverPort });
        }

        /// <summary>
        /// Establishes a connection to the specified host server using the specified port
        /// asynchronously.
        /// </summary>
        /// <param name="serverName">
        /// The hostname or IP address of the remote host server.
        /// </param>
        /// <param name="serverPort">
        /// The port number on which the remote host server is listening.
        /// </param>
        /// <param name="userState">
        /// An optional object that contains user data to be passed to the
        /// process execution.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="TelnetException">
        /// Thrown if there is a connection already established or an error occurs while
        /// initiating the connection.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if serverName is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown if serverName is empty string or if it is invalid.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Thrown if serverPort is out of range of valid values.
        /// </exception>
        public Task ConnectAsync(string serverName, int serverPort, object userState)
        {
            // With no callback given, OnConnectCompleted is used, so ConnectCompleted subscribers
            // receive the completion notice.
            return ConnectAsync(serverName, serverPort, OnConnectCompleted, userState);
        }

        /// <summary>
        /// Establishes a connection to the specified host server using the specified port
        /// asynchronously.
        /// </summary>
        /// <param name="serverName">
        /// The hostname or IP address of the remote host server.
        /// </param>
        /// <param name="serverPort">
        /// The port number on which the remote host server is listening.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="TelnetException">
        /// Thrown if there is a connection already established or an error occurs while
        /// initiating the connection.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if serverName is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown if serverName is empty string or if it is invalid.
        /// </exception>
        public Task ConnectAsync(string serverName, int serverPort)
        {
            return ConnectAsync(serverName, serverPort, OnConnectCompleted, null);
        }

        /// <summary>
        /// Establishes a connection to the specified host server using the default port (23)
        /// asynchronously.
        /// </summary>
        /// <param name="serverName">
        /// The hostname or IP address of the remote host server.
        /// </param>
        /// <param name="callback">
        /// A delegate that refers to the completion method to be called when the
        /// asynchronous task has been completed.
        /// </param>
        /// <param name="userState">
        /// An optional object that contains user data to be passed to the
        /// process execution.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="TelnetException">
        /// Thrown if there is a connection already established or an error occurs while
        /// initiating the connection.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if serverName is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown if serverName is empty string or if it is invalid.
        /// </exception>
        public Task ConnectAsync(string serverName,
            AsyncCompletedEventHandler callback, object userState)
        {
            ValidateConnectArguments(ref serverName, DefaultServerPort);

            // The port is still validated above even though the default (23) is always within
            // range, because the same call also checks the connection state and the host name.
            return AsyncMethodRunner.Start(this, callback, userState, ExecuteAsyncMethod,
                (int) AsyncMethod.Connect, new object[] { serverName, DefaultServerPort });
        }

        /// <summary>
        /// Establishes a connection to the specified host server using the default port (23)
        /// asynchronously.
        /// </summary>
        /// <param name="serverName">
        /// The hostname or IP address of the remote host server.
        /// </param>
        /// <param name="userState">
        /// An optional object that contains user data to be passed to the
        /// process execution.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="TelnetException">
        /// Thrown if there is a connection already established or an error occurs while
        /// initiating the connection.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if serverName is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown if serverName is empty string or if it is invalid.
        /// </exception>
        public Task ConnectAsync(string serverName, object userState)
        {
            return ConnectAsync(
                serverName, OnConnectCompleted, userState);
        }

        /// <summary>
        /// Establishes a connection to the specified host server using the default port (23)
        /// asynchronously.
        /// </summary>
        /// <param name="serverName">
        /// The hostname or IP address of the remote host server.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="TelnetException">
        /// Thrown if there is a connection already established or an error occurs while
        /// initiating the connection.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if serverName is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown if serverName is empty string or if it is invalid.
        /// </exception>
        public Task ConnectAsync(string serverName)
        {
            return ConnectAsync(serverName, OnConnectCompleted, null);
        }

        #endregion

	    /// <summary>
	    /// Gets the host name of the remote host server.
	    /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string ServerName
		{
			get	{ return _serverName; }
		}

	    /// <summary>
	    /// Gets the port number on which the remote host server is listening.
	    /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int ServerPort
	    {
	        get { return _serverPort; }
	    }

        /// <summary>
        /// Gets or sets the proxy configuration to be used on the next
        /// connection attempt. This value will be ignored if there is already
        /// an established connection.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public WebProxyEx Proxy
        {
            get { return _proxy; }
            set { _proxy = value; }
        }

	    /// <summary>
	    /// This value is read only when ConnectCore builds a new client, so changing it does not
	    /// affect a client that already exists.
	    /// </summary>
	    private WebProxyEx _proxy;

        /// <summary>
        /// Gets or sets the text associated with this control.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }

	    /// <summary>
	    /// Gets or sets a value that specifies the amount of time after which the attempt
        /// to establish a connection times out.
	    /// </summary>
        /// <remarks>
        /// <para>
        /// The <b>Timeout</b> property indicates the length of time before timing out.
        /// If you set this property to -1 or 0, the attempt to establish a connection won't
        /// time out.
        /// </para>
        /// <para>
        /// Values between 1 and 999 milliseconds are adjusted to 1 second.
        /// </para>
        /// </remarks>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// The timeout value was not -1 and was less than 0.
        /// </exception>
		[Category("Behavior")]
		[Description("Specifies the length of time before the operation times out.")]
        [DefaultValue(DefaultTimeout)]
		public int Timeout
		{
			get { return _timeout; }
	        set
	        {
		        // Only -1 and non-negative values are accepted; -2 and below throw before anything
		        // is stored, so the previous time-out stays in place.
		        if (value < -1)
		        {
		            throw new ArgumentOutOfRangeException(
						"value", value, "Timeout is out of range of valid values.");
		        }
		        // Zero and -1 both collapse to -1, so the getter never returns 0: writing 0 and
		        // reading back gives -1, which is still the no-time-out value.
		        if (value < 1)
		        {
		            value = -1;
		        }
		        else if (value < 1000)
		        {
		            value = 1000;
		        }
		        _timeout = value;
	        }
		}

        /// <summary>
        /// Ids for work run through ExecuteAsyncMethod. The enum is cast to int and back again, so
        /// adding a member here also needs a matching branch in that method.
        /// </summary>
        private enum AsyncMethod
        {
            Connect,
        }
	}
}
