namespace ComponentPro.Net.Terminal
{
    /// <summary>
    /// The settings of a telnet channel.
    /// </summary>
    internal class TelnetSettings
    {
        /// <summary>The terminal type sent to the server.</summary>
        internal string TerminalType;

        /// <summary>Whether typed text is echoed locally (the server's echo is then refused).</summary>
        internal bool LocalEcho;

        /// <summary>What a break sends.</summary>
        internal BreakSequence BreakSequence;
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
