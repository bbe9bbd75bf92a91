using System;
using System.Threading;
using Renci.SshNet;

namespace ComponentPro.Net.Terminal
{
    /// <summary>
    /// The terminal channel of an SSH shell session, over an SSH.NET shell stream.
    /// </summary>
    internal class SshShellChannel : TerminalChannel
    {
        private readonly ShellStream _stream;
        /// <summary>
        /// Set when data arrives or the stream closes, so Poll wakes early.
        /// </summary>
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private volatile bool _closed;
        private int _columns;
        private int _rows;

        public SshShellChannel(ShellStream stream, int columns, int rows)
        {
            _stream = stream;
            _columns = columns;
            _rows = rows;
            _stream.DataReceived += delegate { _signal.Set(); };
            _stream.Closed += delegate { _closed = true; _signal.Set(); };
        }

        public override TerminalChannelKind Kind
        {
            get { return TerminalChannelKind.Shell; }
        }

        public override int Available
        {
            // Poll(100) is 100 / 1000 = 0 ms, so this never waits: it is 1 only when data is
            // already there.
            get { return Poll(100) == PollResult.Ready ? 1 : 0; }
        }

        public override bool DataAvailable
        {
            get { return _stream.DataAvailable; }
        }

        public override int Columns
        {
            get { return _columns; }
        }

        public override int Rows
        {
            get { return _rows; }
        }

        public override ChannelState GetState()
        {
            return _closed || !_stream.CanWrite ? ChannelState.Closed : ChannelState.Open;
        }

        /// <summary>
        /// The timeout is in microseconds. Data is checked before the state, so data buffered
        /// before a close is still reported as Ready.
        /// </summary>
        public override PollResult Poll(int timeout)
        {
            int start = Environment.TickCount;
            while (true)
            {
                if (_stream.DataAvailable)
                    return PollResult.Ready;
                if (GetState() == ChannelState.Closed)
                    return PollResult.Closed;
                // A timeout of 2,000,000 µs gives 2000 ms; the difference of two TickCount values
                // stays right across their wrap-around.
                int left = timeout / 1000 - (Environment.TickCount - start);
                if (left <= 0)
                    return PollResult.Timeout;
                // Waits in steps of at most 50 ms, so a missed signal delays the result by 50 ms
                // at most.
                _signal.WaitOne(Math.Min(left, 50));
            }
        }

        public override int Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
            // Flushes so that every write is sent at once.
            _stream.Flush();
            return count;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, count);
        }

        public override void SetTerminalSize(int columns, int rows)
        {
            _columns = columns;
            _rows = rows;
            _stream.ChangeWindowSize((uint)columns, (uint)rows, 0, 0);
        }

        public override void SendBreak(int duration)
        {
            throw new NotSupportedException("An SSH shell channel cannot send a break.");
        }

        public override void Close()
        {
            // Set before Dispose, so GetState reports Closed even if the Closed event is not
            // raised.
            _closed = true;
            _stream.Dispose();
        }
    }
}
