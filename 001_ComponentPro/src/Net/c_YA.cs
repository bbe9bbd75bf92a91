using System;
using System.Net.Sockets;

namespace ComponentPro.Net
{
    /// <summary>
    /// A TCP socket.
    /// </summary>
    internal class c_YA : c_Y
    {
        private Socket _socket;

        /// <summary>The underlying socket, once connected.</summary>
        public Socket c_S2B
        {
            get { return _socket; }
        }

        /// <summary>Whether the text is a valid host name or IP address.</summary>
        public static bool c_G8B(string host)
        {
            return Uri.CheckHostName(host) != UriHostNameType.Unknown;
        }

        public override void c_PVB(string host, int port)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IAsyncResult result = socket.BeginConnect(host, port, null, null);
                if (!result.AsyncWaitHandle.WaitOne(c_MWB > 0 ? c_MWB : -1))
                    throw new SocketException((int)SocketError.TimedOut);
                socket.EndConnect(result);
            }
            catch
            {
                socket.Close();
                throw;
            }
            socket.NoDelay = true;
            _socket = socket;
        }

        public override bool c_NWB
        {
            get { return _socket != null && _socket.Available > 0; }
        }

        public override c_W c_LVB()
        {
            return _socket != null && _socket.Connected ? c_W.Connected : c_W.Closed;
        }

        public override bool c_NVB(int microSeconds, SelectMode mode)
        {
            return _socket.Poll(microSeconds, mode);
        }

        public override int c_FWB(byte[] buffer, int offset, int count, SocketFlags flags)
        {
            return _socket.Receive(buffer, offset, count, flags);
        }

        public override int c_DWB(byte[] buffer, int offset, int count, SocketFlags flags)
        {
            return _socket.Send(buffer, offset, count, flags);
        }

        public override void c_JWB()
        {
            if (_socket != null)
                _socket.Close();
        }
    }
}
