/*
 * Opens an IPv4 TCP connection, either straight to the host or to the proxy server, and with a
 * proxy runs the SOCKS4, SOCKS5 or HTTP CONNECT handshake on it, so that afterwards the bytes
 * reach the host as if the connection were direct. Connect has to succeed before the read, write,
 * poll and state members are used, since they pass through to the stored Socket. Timeout limits
 * the connection attempt and each handshake read. Afterwards, reads wait without limit. A failed
 * connect or handshake closes the new socket and rethrows.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ComponentPro.Net
{
    /// <summary>
    /// A TCP socket; with a proxy, it connects through the proxy server (SOCKS4, SOCKS5 or HTTP CONNECT).
    /// </summary>
    internal class TcpSocket : NetworkSocket
    {
        /// <summary>
        /// Null means a direct connection. Set only by the constructor, and Connect chooses its
        /// path by it.
        /// </summary>
        private readonly WebProxyEx _proxy;
        private Socket _socket;

        public TcpSocket()
        {
        }

        public TcpSocket(WebProxyEx proxy)
        {
            _proxy = proxy;
        }

        /// <summary>The underlying socket, once connected.</summary>
        public Socket Socket
        {
            get { return _socket; }
        }

        /// <summary>Whether the text is a valid host name or IP address.</summary>
        public static bool IsValidHostName(string host)
        {
            return Uri.CheckHostName(host) != UriHostNameType.Unknown;
        }

        public override void Connect(string host, int port)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IAsyncResult result = _proxy == null
                    ? socket.BeginConnect(host, port, null, null)
                    : socket.BeginConnect(_proxy.Server, _proxy.Port, null, null);
                // A zero or negative Timeout becomes -1, which WaitOne takes as waiting forever.
                if (!result.AsyncWaitHandle.WaitOne(Timeout > 0 ? Timeout : -1))
                    throw new SocketException((int)SocketError.TimedOut);
                socket.EndConnect(result);
                socket.ReceiveTimeout = Timeout > 0 ? Timeout : 0;
                if (_proxy != null)
                {
                    if (_proxy.ProxyType == ProxyType.Socks4)
                        ConnectSocks4(socket, host, port);
                    else if (_proxy.ProxyType == ProxyType.Socks5)
                        ConnectSocks5(socket, host, port);
                    else
                        ConnectHttp(socket, host, port);
                }
                socket.ReceiveTimeout = 0;
            }
            catch
            {
                socket.Close();
                throw;
            }
            // Turns off send coalescing, so small protocol messages go out at once.
            socket.NoDelay = true;
            _socket = socket;
        }

        private void ConnectSocks4(Socket socket, string host, int port)
        {
            // SOCKS4 carries only an IPv4 address, so the host is resolved here on the client and
            // the first IPv4 result is used.
            IPAddress address = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
            MemoryStream request = new MemoryStream();
            // Version 4, command 1 (connect), then the port high byte first. For example, port
            // 8080 is sent as 31, 144.
            request.Write(new byte[] { 4, 1, (byte)(port >> 8), (byte)port }, 0, 4);
            request.Write(address.GetAddressBytes(), 0, 4);
            byte[] user = Encoding.ASCII.GetBytes((_proxy.UserName ?? "") + "\0");
            request.Write(user, 0, user.Length);
            socket.Send(request.ToArray());
            byte[] reply = Receive(socket, 8);
            // The reply is 8 bytes, and its second byte is 90 when the proxy grants the request.
            if (reply[1] != 90)
                throw new IOException(string.Format("The SOCKS4 proxy refused the connection (code {0}).", reply[1]));
        }

        private void ConnectSocks5(Socket socket, string host, int port)
        {
            bool login = !string.IsNullOrEmpty(_proxy.UserName);
            // Offers method 0 (no login), and also method 2 (user name and password) when a user
            // name is set. The proxy's 2-byte reply names the method it chose.
            socket.Send(login ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
            byte method = Receive(socket, 2)[1];
            if (method == 2)
            {
                byte[] user = Encoding.UTF8.GetBytes(_proxy.UserName);
                byte[] password = Encoding.UTF8.GetBytes(_proxy.Password ?? "");
                MemoryStream auth = new MemoryStream();
                // Sub-negotiation version 1, then the user name and the password, each prefixed by
                // its length in one byte.
                auth.WriteByte(1);
                auth.WriteByte((byte)user.Length);
                auth.Write(user, 0, user.Length);
                auth.WriteByte((byte)password.Length);
                auth.Write(password, 0, password.Length);
                socket.Send(auth.ToArray());
                if (Receive(socket, 2)[1] != 0)
                    throw new IOException("The SOCKS5 proxy did not accept the user name and password.");
            }
            else if (method != 0)
                throw new IOException("The SOCKS5 proxy accepts none of the offered login methods.");

            byte[] name = Encoding.ASCII.GetBytes(host);
            MemoryStream request = new MemoryStream();
            // Version 5, command 1 (connect), a reserved 0, address type 3 (domain name) and the
            // name's length. The proxy resolves the host itself.
            request.Write(new byte[] { 5, 1, 0, 3, (byte)name.Length }, 0, 5);
            request.Write(name, 0, name.Length);
            request.Write(new byte[] { (byte)(port >> 8), (byte)port }, 0, 2);
            socket.Send(request.ToArray());
            // Only 5 bytes are read first: the fifth is either the first byte of the bound address
            // or, for a name, its length. This is what lets the next read size the remainder.
            byte[] reply = Receive(socket, 5);
            if (reply[1] != 0)
                throw new IOException(string.Format("The SOCKS5 proxy refused the connection (code {0}).", reply[1]));
            // The rest of the bound address: IPv4, a name of reply[4] bytes, or IPv6; then the port.
            Receive(socket, (reply[3] == 1 ? 3 : reply[3] == 4 ? 15 : reply[4]) + 2);
        }

        private void ConnectHttp(Socket socket, string host, int port)
        {
            StringBuilder request = new StringBuilder();
            request.AppendFormat("CONNECT {0}:{1} HTTP/1.1\r\nHost: {0}:{1}\r\n", host, port);
            if (!string.IsNullOrEmpty(_proxy.UserName))
                request.AppendFormat("Proxy-Authorization: Basic {0}\r\n", Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(_proxy.UserName + ":" + _proxy.Password)));
            socket.Send(Encoding.ASCII.GetBytes(request.Append("\r\n").ToString()));

            StringBuilder reply = new StringBuilder();
            // Reads one byte at a time until the blank line ends the headers. Nothing after the
            // proxy's reply is consumed, and those bytes belong to the tunnelled server.
            while (!reply.ToString().EndsWith("\r\n\r\n"))
                reply.Append((char)Receive(socket, 1)[0]);
            string status = reply.ToString().Split('\r')[0];
            // The status line looks like "HTTP/1.1 200 Connection established". Its second
            // space-separated word has to be exactly 200.
            if (status.Split(' ').Length < 2 || status.Split(' ')[1] != "200")
                throw new IOException("The HTTP proxy refused the connection: " + status);
        }

        private static byte[] Receive(Socket socket, int count)
        {
            byte[] data = new byte[count];
            // Socket.Receive may return fewer bytes than asked for, so the loop keeps reading
            // until count bytes are in. A return of 0 means the proxy closed the connection.
            for (int read = 0; read < count; )
            {
                int n = socket.Receive(data, read, count - read, SocketFlags.None);
                if (n == 0)
                    throw new IOException("The proxy server closed the connection.");
                read += n;
            }
            return data;
        }

        public override bool DataAvailable
        {
            get { return _socket != null && _socket.Available > 0; }
        }

        public override SocketState GetState()
        {
            // Closed covers both a socket that was never connected and one whose Connected flag
            // has dropped.
            return _socket != null && _socket.Connected ? SocketState.Connected : SocketState.Closed;
        }

        public override bool Poll(int microSeconds, SelectMode mode)
        {
            return _socket.Poll(microSeconds, mode);
        }

        public override int Read(byte[] buffer, int offset, int count, SocketFlags flags)
        {
            return _socket.Receive(buffer, offset, count, flags);
        }

        public override int Write(byte[] buffer, int offset, int count, SocketFlags flags)
        {
            return _socket.Send(buffer, offset, count, flags);
        }

        public override void Close()
        {
            if (_socket != null)
                _socket.Close();
        }
    }
}
