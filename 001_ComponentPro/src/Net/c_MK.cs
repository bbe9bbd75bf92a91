using System.Net.Sockets;
using System.Text;

namespace ComponentPro.Net
{
    /// <summary>
    /// Error texts for socket failures.
    /// </summary>
    internal static class c_MK
    {
        internal static string c_S6B(SocketException error)
        {
            return string.Format("{0} (socket error {1}).", error.Message.TrimEnd('.'), (int)error.SocketErrorCode);
        }
    }

    /// <summary>
    /// The encoding of the protocol's text fields (terminal type, speed).
    /// </summary>
    internal static class c_L
    {
        internal static readonly Encoding c_EQB = Encoding.ASCII;
    }
}
