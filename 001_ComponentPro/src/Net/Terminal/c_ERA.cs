namespace ComponentPro.Net.Terminal
{
    /// <summary>
    /// A terminal channel: the byte stream between a terminal shell and the remote side (a telnet
    /// connection or an SSH shell). Time-outs given to c_NVB are in microseconds.
    /// </summary>
    internal abstract class c_ERA
    {
        /// <summary>The kind of the channel.</summary>
        public abstract c_GRA c_LGB { get; }

        /// <summary>1 when data is ready to read within a short wait, else 0.</summary>
        public abstract int c_LWB { get; }

        /// <summary>True when data can be read without waiting.</summary>
        public abstract bool c_NWB { get; }

        /// <summary>The terminal's columns.</summary>
        public abstract int c_GTU { get; }

        /// <summary>The terminal's rows.</summary>
        public abstract int c_HTU { get; }

        /// <summary>Whether the channel is open.</summary>
        public abstract c_FRA c_LVB();

        /// <summary>Waits up to timeout microseconds for data.</summary>
        public abstract c_HRA c_NVB(int timeout);

        /// <summary>Sends bytes; returns the count sent.</summary>
        public abstract int c_DWB(byte[] buffer, int offset, int count);

        /// <summary>Reads bytes, waiting for them; returns 0 once the channel has closed.</summary>
        public abstract int c_FWB(byte[] buffer, int offset, int count);

        /// <summary>Sets the terminal size and tells the remote side.</summary>
        public abstract void c_PTU(int columns, int rows);

        /// <summary>Sends a break.</summary>
        public abstract void c_QTU(int duration);

        /// <summary>Closes the channel.</summary>
        public abstract void c_JWB();
    }

    /// <summary>The kind of a terminal channel.</summary>
    internal enum c_GRA
    {
        /// <summary>An interactive shell.</summary>
        c_HGB
    }

    /// <summary>The result of waiting for data.</summary>
    internal enum c_HRA
    {
        Ready,
        Timeout,
        Closed
    }

    /// <summary>The state of a channel.</summary>
    internal enum c_FRA
    {
        Open,
        Closed
    }
}
