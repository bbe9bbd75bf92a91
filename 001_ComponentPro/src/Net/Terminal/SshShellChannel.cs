using System;
using System.Threading;
using Renci.SshNet;

namespace ComponentPro.Net.Terminal
{
    /// <summary>
    /// The terminal channel of an SSH shell session, over an SSH.NET shell stream.
    /// </summary>
    internal class SshShellChannel : c_ERA
    {
        private readonly ShellStream _stream;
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

        public override c_GRA c_LGB
        {
            get { return c_GRA.c_HGB; }
        }

        public override int c_LWB
        {
            get { return c_NVB(100) == c_HRA.Ready ? 1 : 0; }
        }

        public override bool c_NWB
        {
            get { return _stream.DataAvailable; }
        }

        public override int c_GTU
        {
            get { return _columns; }
        }

        public override int c_HTU
        {
            get { return _rows; }
        }

        public override c_FRA c_LVB()
        {
            return _closed || !_stream.CanWrite ? c_FRA.Closed : c_FRA.Open;
        }

        public override c_HRA c_NVB(int timeout)
        {
            int start = Environment.TickCount;
            while (true)
            {
                if (_stream.DataAvailable)
                    return c_HRA.Ready;
                if (c_LVB() == c_FRA.Closed)
                    return c_HRA.Closed;
                int left = timeout / 1000 - (Environment.TickCount - start);
                if (left <= 0)
                    return c_HRA.Timeout;
                _signal.WaitOne(Math.Min(left, 50));
            }
        }

        public override int c_DWB(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
            _stream.Flush();
            return count;
        }

        public override int c_FWB(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, count);
        }

        public override void c_PTU(int columns, int rows)
        {
            _columns = columns;
            _rows = rows;
            _stream.ChangeWindowSize((uint)columns, (uint)rows, 0, 0);
        }

        public override void c_QTU(int duration)
        {
            throw new NotSupportedException("An SSH shell channel cannot send a break.");
        }

        public override void c_JWB()
        {
            _closed = true;
            _stream.Dispose();
        }
    }
}
