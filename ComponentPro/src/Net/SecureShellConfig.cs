namespace ComponentPro.Net
{
    /// <summary>
    /// The SSH protocol settings of a client (algorithms and the like); SSH.NET's defaults apply.
    /// </summary>
    public class SecureShellConfig
    {
    }
}
