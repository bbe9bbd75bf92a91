using System;

namespace ComponentPro.Ssh
{
    /// <summary>
    /// The screen size the remote side asks for (CSI 8;rows;columns t).
    /// </summary>
    public class ScreenResizeRequestedEventArgs : EventArgs
    {
        internal ScreenResizeRequestedEventArgs(int columns, int rows)
        {
            Columns = columns;
            Rows = rows;
        }

        public int Columns { get; private set; }
        public int Rows { get; private set; }
    }
}
