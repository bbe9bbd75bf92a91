namespace ComponentPro.Diagnostics
{
    /// <summary>
    /// The categories of trace lines.
    /// </summary>
    internal enum c_OJ
    {
        Assert
    }
}
