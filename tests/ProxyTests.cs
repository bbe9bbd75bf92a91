/*
 * Builds a WebProxyEx for each proxy type and runs an SSH login and a shell command through it. It
 * also checks that a wrong proxy password makes Connect throw.
 */
using ComponentPro.Net;
using ComponentPro.Net.Terminal;
using Xunit;

/// <summary>
/// The proxy settings, through the local tinyproxy (HTTP CONNECT, 8888) and danted (SOCKS, 1080).
/// </summary>
public class ProxyTests
{
    internal static WebProxyEx Proxy(ProxyType type)
    {
        WebProxyEx proxy = new WebProxyEx();
        proxy.Server = Local.Host;
        proxy.Port = type == ProxyType.HttpConnect ? 8888 : 1080;
        proxy.ProxyType = type;
        // Socks4 gets no user name or password; Socks5 and HttpConnect get the test user's.
        if (type != ProxyType.Socks4)
        {
            proxy.UserName = Local.User;
            proxy.Password = Local.Password;
        }
        return proxy;
    }

    [Theory]
    [InlineData(ProxyType.Socks4)]
    [InlineData(ProxyType.Socks5)]
    [InlineData(ProxyType.HttpConnect)]
    public void AnSshShellWorksThroughEachProxy(ProxyType type)
    {
        SshClient client = new SshClient();
        client.Proxy = Proxy(type);
        client.Connect(Local.Host);
        client.Authenticate(Local.User, Local.Password);
        TerminalShell shell = client.CreateShell(true);
        shell.WriteCommand("echo $SSH_CLIENT");
        string response = shell.ReadToEnd();
        client.Disconnect();

        // $SSH_CLIENT begins with the address the SSH server saw the connection come from. The
        // proxy is on Local.Host, so that address is 127.0.0.1.
        Assert.StartsWith("127.0.0.1 ", response);
    }

    [Fact]
    public void AWrongProxyPasswordFailsTheConnect()
    {
        SshClient client = new SshClient();
        client.Proxy = Proxy(ProxyType.HttpConnect);
        client.Proxy.Password = "wrong";

        Assert.Contains("Unauthorized", Assert.ThrowsAny<System.Exception>(() => client.Connect(Local.Host)).Message);
    }
}
