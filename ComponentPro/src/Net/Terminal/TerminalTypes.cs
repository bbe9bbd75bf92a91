using System;
using System.Windows.Forms;
using ComponentPro.Ssh;

namespace ComponentPro.Net.Terminal
{
    /// <summary>What the Enter key sends.</summary>
    public enum TerminalNewLineType
    {
        Cr,
        CrLf
    }

    /// <summary>What the cursor keys send: ESC [ A or ESC O A.</summary>
    public enum TerminalCursorKeys
    {
        Normal,
        Application
    }

    /// <summary>The sequences the function keys and the editing keys send.</summary>
    public enum TerminalKeysMode
    {
        /// <summary>ESC [ n ~; with Shift or Ctrl held, ESC [ n ; m ~.</summary>
        EscNumberWithControlKeys,
        /// <summary>ESC [ n ~.</summary>
        EscNumber,
        /// <summary>F1 to F5 as ESC [ [ A to E, the rest ESC [ n ~.</summary>
        Linux,
        /// <summary>F1 to F4 as ESC O P to S, the rest ESC [ n ~.</summary>
        XtermR6,
        /// <summary>ESC [ n ~, with the editing keys laid out as on a VT400 keyboard.</summary>
        Vt400,
        /// <summary>ESC O P and on.</summary>
        Vt100Plus,
        /// <summary>F1 to F12 as ESC [ M to X.</summary>
        Sco,
        /// <summary>ESC P and on; cursor keys ESC A to D.</summary>
        Vt52,
        UnixCentOS = Linux
    }

    /// <summary>What Home and End send: ESC [ 1 ~ and ESC [ 4 ~, or ESC [ H and ESC O w.</summary>
    public enum TerminalHomeAndEndKeys
    {
        Standard,
        Rxvt
    }

    /// <summary>What the Backspace key sends: 0x08 or 0x7F.</summary>
    public enum TerminalBackspaceKey
    {
        ControlH,
        Delete
    }

    /// <summary>How the cursor is drawn.</summary>
    public enum TerminalCursorStyles
    {
        Underline,
        Block,
        Invisible
    }

    /// <summary>The colour palette.</summary>
    public enum TerminalColorScheme
    {
        XTerm
    }

    /// <summary>The keys the terminal control sends sequences for.</summary>
    public enum FunctionKey
    {
        Backspace = (int)Keys.Back,
        Tab = (int)Keys.Tab,
        Enter = (int)Keys.Enter,
        Escape = (int)Keys.Escape,
        PageUp = (int)Keys.PageUp,
        PageDown = (int)Keys.PageDown,
        End = (int)Keys.End,
        Home = (int)Keys.Home,
        Left = (int)Keys.Left,
        Up = (int)Keys.Up,
        Right = (int)Keys.Right,
        Down = (int)Keys.Down,
        Insert = (int)Keys.Insert,
        Delete = (int)Keys.Delete,
        F1 = (int)Keys.F1,
        F2 = (int)Keys.F2,
        F3 = (int)Keys.F3,
        F4 = (int)Keys.F4,
        F5 = (int)Keys.F5,
        F6 = (int)Keys.F6,
        F7 = (int)Keys.F7,
        F8 = (int)Keys.F8,
        F9 = (int)Keys.F9,
        F10 = (int)Keys.F10,
        F11 = (int)Keys.F11,
        F12 = (int)Keys.F12
    }

    /// <summary>The new state of a shell session.</summary>
    public class ShellSessionStateChangedEventArgs : EventArgs
    {
        internal ShellSessionStateChangedEventArgs(ShellSessionState state)
        {
            State = state;
        }

        public ShellSessionState State { get; private set; }
    }

    public delegate void ShellSessionStateChangedEventHandler(object sender, ShellSessionStateChangedEventArgs e);

    public delegate void ScreenResizeRequestedEventHandler(object sender, ScreenResizeRequestedEventArgs e);
}
