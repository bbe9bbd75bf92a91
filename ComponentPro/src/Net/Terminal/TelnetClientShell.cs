/*
 * Builds a terminal shell over a Telnet connection by wrapping the connection and client in a
 * shell channel, then takes the client's timeout.
 */
using ComponentPro.Net.Terminal;
using ComponentPro.Net;
using System.Net.Sockets;
using System.Threading;

namespace ComponentPro.Net.Terminal {
    internal class TelnetClientShell : TerminalShell {
        internal TelnetClientShell(TelnetConnection connection, TelnetClient client)
            : base(new TelnetShellChannel(connection, client), client) {
            this.Timeout = client.Timeout;
        }
    }
}
