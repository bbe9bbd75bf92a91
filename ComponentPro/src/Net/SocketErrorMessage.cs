/*
 * Formats a socket failure as the exception's message without its trailing period, followed by the
 * numeric SocketError code in parentheses.
 */
using System.Net.Sockets;

namespace ComponentPro.Net
{
    /// <summary>
    /// Error texts for socket failures.
    /// </summary>
    internal static class SocketErrorMessage
    {
        internal static string Format(SocketException error)
        {
            return string.Format("{0} (socket error {1}).", error.Message.TrimEnd('.'), (int)error.SocketErrorCode);
        }
    }
}
