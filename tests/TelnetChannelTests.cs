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

    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    private Socket _server;

    public void Dispose()
    {
        _listener.Stop();
        if (_server != null)
            _server.Close();
    }

    private c_VSA Open(c_MSA settings)
    {
        _listener.Start();
        TelnetClient client = new TelnetClient("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port);
        client.Timeout = 5000;
        c_VSA channel = new c_VSA(null, client, settings, 80, 25);
        _server = _listener.AcceptSocket();
        _server.ReceiveTimeout = 5000;
        return channel;
    }

    private static c_MSA Settings(bool localEcho)
    {
        c_MSA settings = new c_MSA();
        settings.c_HZU = "xterm";
        settings.c_O5U = localEcho;
        return settings;
    }

    private byte[] ServerReads(int count)
    {
        byte[] data = new byte[count];
        for (int read = 0; read < count; )
            read += _server.Receive(data, read, count - read, SocketFlags.None);
        return data;
    }

    private static string ClientReads(c_VSA channel, int count)
    {
        byte[] data = new byte[count];
        int read = 0;
        while (read < count)
            read += channel.c_FWB(data, read, count - read);
        return new string(data.Select(b => (char)b).ToArray());
    }

    [Fact]
    public void OptionsAreAnsweredPerOptionAndTheWindowSizeFollowsDo()
    {
        c_VSA channel = Open(Settings(false));
        Assert.Equal(new byte[] { Iac, Do, Echo }, ServerReads(3));

        _server.Send(new byte[] { Iac, Will, Echo, Iac, Will, Sga, Iac, Will, 99, Iac, Do, TerminalType,
            Iac, Do, WindowSize, Iac, Do, 99, (byte)'o', (byte)'k' });
        Assert.Equal("ok", ClientReads(channel, 2));

        Assert.Equal(new byte[] { Iac, Do, Sga, Iac, Dont, 99, Iac, Will, TerminalType,
            Iac, Will, WindowSize, Iac, Sb, WindowSize, 0, 80, 0, 25, Iac, Se, Iac, Wont, 99 }, ServerReads(24));

        channel.c_PTU(100, 30);
        Assert.Equal(new byte[] { Iac, Sb, WindowSize, 0, 100, 0, 30, Iac, Se }, ServerReads(9));
    }

    [Fact]
    public void LocalEchoRefusesTheServersEchoAndAResizeOffersTheWindowSize()
    {
        c_VSA channel = Open(Settings(true));
        _server.Send(new byte[] { Iac, Will, Echo, (byte)'x' });
        Assert.Equal("x", ClientReads(channel, 1));
        Assert.Equal(new byte[] { Iac, Dont, Echo }, ServerReads(3));

        channel.c_PTU(90, 20);
        Assert.Equal(new byte[] { Iac, Will, WindowSize }, ServerReads(3));
    }

    [Fact]
    public async Task TheTerminalTypeIsSentOnSendEvenWhenTheRequestIsSplit()
    {
        c_VSA channel = Open(Settings(false));
        ServerReads(3);

        // The client is already reading when the first part arrives, so it parses the two parts apart.
        Task<string> read = Task.Run(() => ClientReads(channel, 1));
        _server.Send(new byte[] { Iac, Sb, TerminalType });
        Thread.Sleep(200);
        _server.Send(new byte[] { 1, Iac, Se, (byte)'!' });
        Assert.Equal("!", await read);

        Assert.Equal(new byte[] { Iac, Sb, TerminalType, 0, (byte)'x', (byte)'t', (byte)'e', (byte)'r', (byte)'m', Iac, Se },
            ServerReads(11));
    }

    [Fact]
    public void EscapedIacAndEraseCharacterArriveAsData()
    {
        c_VSA channel = Open(Settings(false));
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
        c_MSA settings = Settings(true);
        settings.c_N8U = (BreakSequence)sequence;
        Open(settings).c_QTU(0);

        Assert.Equal(expected, ServerReads(expected.Length));
    }

    [Fact]
    public void ARefusedPortIsATelnetException()
    {
        TelnetClient client = new TelnetClient("127.0.0.1", 1);
        client.Timeout = 5000;

        Exception error = Assert.Throws<ComponentPro.Net.TelnetException>(() => new c_VSA(null, client));
        Assert.IsType<SocketException>(error.InnerException);
    }
}
