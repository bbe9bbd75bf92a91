/*
 * Drives TelnetChannel against a hand-scripted server on loopback: each test opens a listener,
 * lets the channel connect, accepts the server socket, then writes raw telnet command bytes and
 * checks two things, the data the client reads and the exact bytes it sends back. Open must come
 * before ServerReads or any send, because it starts the listener and fills _server with the
 * accepted socket. Dispose stops the listener and closes that socket. The byte constants are the
 * telnet command and option codes that the expected arrays are built from.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ComponentPro.Net.Terminal;
using Xunit;

/// <summary>
/// The telnet channel's rules, against a scripted server on a loopback socket.
/// </summary>
public class TelnetChannelTests : IDisposable
{
    private const byte Iac = 255, Will = 251, Wont = 252, Do = 253, Dont = 254, Sb = 250, Se = 240;
    private const byte Echo = 1, Sga = 3, TerminalType = 24, WindowSize = 31;

    /// <summary>
    /// Port 0 lets the system choose a free port; Open reads the chosen one back from
    /// LocalEndpoint.
    /// </summary>
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    /// <summary>
    /// Set only by Open; it stays null in tests that never call Open, which is why Dispose checks
    /// it.
    /// </summary>
    private Socket _server;

    public void Dispose()
    {
        _listener.Stop();
        if (_server != null)
            _server.Close();
    }

    private TelnetChannel Open(TelnetSettings settings)
    {
        // The TelnetChannel constructor already connects (the last test shows a refused port
        // throwing from it), so the listener must be started before the channel is built.
        _listener.Start();
        TelnetClient client = new TelnetClient("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port);
        client.Timeout = 5000;
        TelnetChannel channel = new TelnetChannel(null, client, settings, 80, 25);
        // The connection made by the constructor waits in the listen backlog, so this accept
        // returns at once.
        _server = _listener.AcceptSocket();
        // A missing reply then fails with a socket timeout after five seconds instead of hanging
        // the test.
        _server.ReceiveTimeout = 5000;
        return channel;
    }

    private static TelnetSettings Settings(bool localEcho)
    {
        TelnetSettings settings = new TelnetSettings();
        settings.TerminalType = "xterm";
        settings.LocalEcho = localEcho;
        return settings;
    }

    /// <summary>
    /// Receive may return fewer bytes than asked for, so the loop keeps reading until exactly count
    /// bytes have arrived.
    /// </summary>
    private byte[] ServerReads(int count)
    {
        byte[] data = new byte[count];
        for (int read = 0; read < count; )
            read += _server.Receive(data, read, count - read, SocketFlags.None);
        return data;
    }

    private static string ClientReads(TelnetChannel channel, int count)
    {
        byte[] data = new byte[count];
        int read = 0;
        while (read < count)
            read += channel.Read(data, read, count - read);
        return new string(data.Select(b => (char)b).ToArray());
    }

    [Fact]
    public void OptionsAreAnsweredPerOptionAndTheWindowSizeFollowsDo()
    {
        TelnetChannel channel = Open(Settings(false));
        // With LocalEcho off, the first thing the channel sends on opening is a request for the
        // server to echo.
        Assert.Equal(new byte[] { Iac, Do, Echo }, ServerReads(3));

        // Each option gets its own answer. WILL ECHO was already asked for and gets no reply. WILL
        // SGA gets DO, and the unknown option 99 gets DONT. DO TerminalType gets WILL, DO
        // WindowSize gets WILL followed at once by the size, and DO 99 gets WONT. "ok" follows as
        // plain data.
        _server.Send(new byte[] { Iac, Will, Echo, Iac, Will, Sga, Iac, Will, 99, Iac, Do, TerminalType,
            Iac, Do, WindowSize, Iac, Do, 99, (byte)'o', (byte)'k' });
        Assert.Equal("ok", ClientReads(channel, 2));

        // The size goes out as width then height, each as two bytes high byte first: 80 columns
        // becomes 0,80 and 25 rows becomes 0,25.
        Assert.Equal(new byte[] { Iac, Do, Sga, Iac, Dont, 99, Iac, Will, TerminalType,
            Iac, Will, WindowSize, Iac, Sb, WindowSize, 0, 80, 0, 25, Iac, Se, Iac, Wont, 99 }, ServerReads(24));

        // The server has already sent DO WindowSize, so a resize sends a fresh subnegotiation
        // straight away: 100 by 30 becomes 0,100,0,30.
        channel.SetTerminalSize(100, 30);
        Assert.Equal(new byte[] { Iac, Sb, WindowSize, 0, 100, 0, 30, Iac, Se }, ServerReads(9));
    }

    [Fact]
    public void LocalEchoRefusesTheServersEchoAndAResizeOffersTheWindowSize()
    {
        TelnetChannel channel = Open(Settings(true));
        _server.Send(new byte[] { Iac, Will, Echo, (byte)'x' });
        Assert.Equal("x", ClientReads(channel, 1));
        // With LocalEcho on, nothing is sent on opening, so the first bytes the server reads are
        // the refusal of its echo offer.
        Assert.Equal(new byte[] { Iac, Dont, Echo }, ServerReads(3));

        // This server never sent DO WindowSize, so the resize only offers the option and sends no
        // size.
        channel.SetTerminalSize(90, 20);
        Assert.Equal(new byte[] { Iac, Will, WindowSize }, ServerReads(3));
    }

    [Fact]
    public async Task TheTerminalTypeIsSentOnSendEvenWhenTheRequestIsSplit()
    {
        TelnetChannel channel = Open(Settings(false));
        // Discards the IAC DO ECHO that the channel sends on opening.
        ServerReads(3);

        // The client is already reading when the first part arrives, so it parses the two parts apart.
        Task<string> read = Task.Run(() => ClientReads(channel, 1));
        _server.Send(new byte[] { Iac, Sb, TerminalType });
        // The pause lets the first fragment be handled alone before the rest arrives.
        Thread.Sleep(200);
        // The 1 after the option is the terminal-type SEND request; the '!' is data that lets the
        // pending read finish.
        _server.Send(new byte[] { 1, Iac, Se, (byte)'!' });
        Assert.Equal("!", await read);

        // The reply is IS (0) followed by the ASCII text of the TerminalType setting.
        Assert.Equal(new byte[] { Iac, Sb, TerminalType, 0, (byte)'x', (byte)'t', (byte)'e', (byte)'r', (byte)'m', Iac, Se },
            ServerReads(11));
    }

    [Fact]
    public void EscapedIacAndEraseCharacterArriveAsData()
    {
        TelnetChannel channel = Open(Settings(false));
        // IAC IAC is an escaped 0xff data byte, IAC 247 comes out as 0x7f, and IAC 241 yields
        // nothing. The ten bytes sent therefore read as six characters: a, ÿ, b, DEL, c, d.
        _server.Send(new byte[] { (byte)'a', Iac, Iac, (byte)'b', Iac, 247, (byte)'c', Iac, 241, (byte)'d' });

        Assert.Equal("a\u00ffb\u007fcd", ClientReads(channel, 6));
    }

    [Theory]
    [InlineData((int)BreakSequence.TelnetBreak, new byte[] { Iac, 243 })]
    [InlineData((int)BreakSequence.BreakCharacter, new byte[] { 0x81 })]
    [InlineData((int)BreakSequence.CtrlC, new byte[] { 3 })]
    [InlineData((int)BreakSequence.CtrlX, new byte[] { 24 })]
    [InlineData((int)BreakSequence.CtrlZ, new byte[] { 26 })]
    public void ABreakSendsTheSequenceOfTheSetting(int sequence, byte[] expected)
    {
        // LocalEcho is on so that nothing is sent on opening, which makes the first bytes read the
        // break sequence itself.
        TelnetSettings settings = Settings(true);
        settings.BreakSequence = (BreakSequence)sequence;
        Open(settings).SendBreak(0);

        Assert.Equal(expected, ServerReads(expected.Length));
    }

    [Fact]
    public void ARefusedPortIsATelnetException()
    {
        // Nothing listens on loopback port 1, so the connection is refused.
        TelnetClient client = new TelnetClient("127.0.0.1", 1);
        client.Timeout = 5000;

        // The channel wraps the SocketException as the InnerException of a TelnetException.
        Exception error = Assert.Throws<ComponentPro.Net.TelnetException>(() => new TelnetChannel(null, client));
        Assert.IsType<SocketException>(error.InnerException);
    }
}
