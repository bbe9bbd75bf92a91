using System.Net.Sockets;

namespace ComponentPro.Net
{
    /// <summary>
    /// A connected byte socket that the protocol channels use.
    /// </summary>
    internal abstract class NetworkSocket
    {
        /// <summary>The time-out in milliseconds for connecting; -1 waits forever.</summary>
        public int Timeout { get; set; }

        /// <summary>Connects to the host and port.</summary>
        public abstract void Connect(string host, int port);

        /// <summary>True when data can be read without waiting.</summary>
        public abstract bool DataAvailable { get; }

        /// <summary>The socket's state.</summary>
        public abstract SocketState GetState();

        /// <summary>Waits up to microSeconds for the socket to be ready in the given mode.</summary>
        public abstract bool Poll(int microSeconds, SelectMode mode);

        /// <summary>Receives bytes; 0 when the peer has closed.</summary>
        public abstract int Read(byte[] buffer, int offset, int count, SocketFlags flags);

        /// <summary>Sends bytes.</summary>
        public abstract int Write(byte[] buffer, int offset, int count, SocketFlags flags);

        /// <summary>Closes the socket.</summary>
        public abstract void Close();
    }

    /// <summary>The state of a socket.</summary>
    internal enum SocketState
    {
        Connected,
        Closed
    }
}
