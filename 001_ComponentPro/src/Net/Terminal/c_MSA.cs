namespace ComponentPro.Net.Terminal
{
    /// <summary>
    /// The settings of a telnet channel.
    /// </summary>
    internal class c_MSA
    {
        /// <summary>The terminal type sent to the server.</summary>
        internal string c_HZU;

        /// <summary>Whether typed text is echoed locally (the server's echo is then refused).</summary>
        internal bool c_O5U;

        /// <summary>What a break sends.</summary>
        internal BreakSequence c_N8U;
    }

    /// <summary>
    /// What a telnet break sends: the telnet BREAK command, or one of the characters.
    /// </summary>
    internal enum BreakSequence
    {
        TelnetBreak,
        BreakCharacter,
        CtrlC,
        CtrlX,
        CtrlZ
    }
}
