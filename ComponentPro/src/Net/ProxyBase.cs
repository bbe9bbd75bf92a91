namespace ComponentPro.Net
{
    /// <summary>
    /// The base of the proxy settings: it makes the socket a channel connects with.
    /// </summary>
    public abstract class ProxyBase
    {
        internal abstract NetworkSocket CreateSocket();
    }
}
