namespace ComponentPro.Net.Terminal
{
    /// <summary>
    /// A terminal channel: the byte stream between a terminal shell and the remote side (a telnet
    /// connection or an SSH shell). Time-outs given to Poll are in microseconds.
    /// </summary>
    internal abstract class TerminalChannel
    {
        /// <summary>The kind of the channel.</summary>
        public abstract TerminalChannelKind Kind { get; }

        /// <summary>1 when data is ready to read within a short wait, else 0.</summary>
        public abstract int Available { get; }

        /// <summary>True when data can be read without waiting.</summary>
        public abstract bool DataAvailable { get; }

        /// <summary>The terminal's columns.</summary>
        public abstract int Columns { get; }

        /// <summary>The terminal's rows.</summary>
        public abstract int Rows { get; }

        /// <summary>Whether the channel is open.</summary>
        public abstract ChannelState GetState();

        /// <summary>Waits up to timeout microseconds for data.</summary>
        public abstract PollResult Poll(int timeout);

        /// <summary>Sends bytes; returns the count sent.</summary>
        public abstract int Write(byte[] buffer, int offset, int count);

        /// <summary>Reads bytes, waiting for them; returns 0 once the channel has closed.</summary>
        public abstract int Read(byte[] buffer, int offset, int count);

        /// <summary>Sets the terminal size and tells the remote side.</summary>
        public abstract void SetTerminalSize(int columns, int rows);

        /// <summary>Sends a break.</summary>
        public abstract void SendBreak(int duration);

        /// <summary>Closes the channel.</summary>
        public abstract void Close();
    }

    /// <summary>The kind of a terminal channel.</summary>
    internal enum TerminalChannelKind
    {
        /// <summary>An interactive shell.</summary>
        Shell
    }

    /// <summary>The result of waiting for data.</summary>
    internal enum PollResult
    {
        Ready,
        Timeout,
        Closed
    }

    /// <summary>The state of a channel.</summary>
    internal enum ChannelState
    {
        Open,
        Closed
    }
}
