namespace ComponentPro.Diagnostics
{
    /// <summary>
    /// The categories of trace lines.
    /// </summary>
    internal enum TraceCategory
    {
        Assert
    }
}
