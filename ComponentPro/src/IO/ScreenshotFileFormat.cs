namespace ComponentPro.IO
{
    /// <summary>The file format TerminalControl.Save writes the screen in.</summary>
    public enum ScreenshotFileFormat
    {
        /// <summary>Plain text.</summary>
        None,
        Bmp,
        Gif,
        Jpeg,
        Png,
        Tiff,
        /// <summary>The text with its colours, as an HTML page.</summary>
        Html,
        /// <summary>The text with SGR colour sequences.</summary>
        Ansi
    }
}
