/*
 * Keeps a grid of character cells for a terminal control and runs every character written to it
 * through a small state machine that handles control characters, escape sequences and CSI
 * sequences. Put sends each character, by parser state, to Control, Print, Escape or Csi, and
 * these move the cursor, fill, shift or scroll rows of Lines within the bounds MoveTo enforces.
 * Lines and _other hold the main and alternate screens, which the alternate-screen modes swap.
 * Replies such as cursor-position reports go back through the owner's Transmit, and Write asks the
 * owner to repaint once per call. Parser state persists between calls, so a sequence split across
 * two Write calls is still read whole.
 */
using System;
using System.Collections.Generic;
using ComponentPro.Ssh;

namespace ComponentPro.Net.Terminal
{
    /// <summary>One character cell: the character, its palette colours and its attributes.</summary>
    internal struct Cell
    {
        /// <summary>
        /// Bit values combined in Flags; Sgr sets and clears each one separately, so a cell can be
        /// bold, underlined and reversed at once.
        /// </summary>
        public const int Bold = 1, Underline = 2, Reverse = 4;

        public char Char;
        /// <summary>
        /// Palette index: 0 to 7 from SGR 30 to 37, 8 to 15 from 90 to 97, and up to 255 through
        /// 38;5;n.
        /// </summary>
        public int Fore;
        public int Back;
        public int Flags;
    }

    /// <summary>
    /// The screen of a terminal control: Columns x Rows cells and the cursor, and the xterm-style
    /// interpreter that the shell's text (and text written locally) goes through.
    /// </summary>
    public class TerminalScreen
    {
        /// <summary>
        /// Skip drops exactly one character after a charset or line-attribute introducer; String
        /// ignores everything until BEL or ESC.
        /// </summary>
        private enum State { Text, Escape, Skip, Csi, String }

        private readonly TerminalControl _owner;
        internal Cell[][] Lines;
        private Cell[][] _other; // the screen not shown: the main one while the alternate one is up
        internal int Columns, Rows;
        /// <summary>
        /// Zero-based cursor column and row, kept inside the grid by MoveTo.
        /// </summary>
        internal int X, Y;
        internal int Fore, Back;
        internal bool Wrap, ApplicationCursor, CursorVisible, Alternate;
        private int _flags;
        /// <summary>
        /// Set when a character lands in the last column with Wrap on; the next printed character
        /// first moves to a new line, so a line filled exactly to the edge does not scroll early.
        /// </summary>
        private bool _wrapPending, _insert;
        /// <summary>
        /// Inclusive rows of the scroll region used by line feed, reverse index and the S, T, L and
        /// M sequences.
        /// </summary>
        private int _top, _bottom;
        private int _savedX, _savedY, _savedFore, _savedBack, _savedFlags;
        /// <summary>
        /// The last printed character, which CSI b repeats.
        /// </summary>
        private char _last = ' ';
        private State _state;
        private readonly List<int> _params = new List<int>();
        /// <summary>
        /// The number being read; -1 means no digits yet, which Parameter then treats as missing.
        /// </summary>
        private int _param;
        /// <summary>
        /// The private marker (such as '?') and the intermediate byte of the current CSI sequence;
        /// either one being set changes or suppresses dispatch.
        /// </summary>
        private char _prefix, _intermediate;

        internal TerminalScreen(TerminalControl owner, int columns, int rows)
        {
            _owner = owner;
            Columns = columns;
            Rows = rows;
            Reset();
        }

        /// <summary>
        /// Puts text on the screen as if the shell had sent it; nothing is sent.
        /// </summary>
        public void Write(string text)
        {
            foreach (char c in text)
                Put(c);
            // Repainting once per call rather than per character keeps long writes cheap.
            _owner.Invalidate();
        }

        /// <summary>
        /// Moves the cursor to the start of the next line.
        /// </summary>
        public void WriteLine()
        {
            // Going through Write sends CR LF through the parser and triggers the repaint.
            Write("\r\n");
        }

        /// <summary>Clears both screens and sets every mode and colour back to the control's settings.</summary>
        internal void Reset()
        {
            Fore = _owner.ForeColorIndex;
            Back = _owner.BackColorIndex;
            _flags = 0;
            Wrap = _owner.AutoWrap;
            ApplicationCursor = _owner.CursorKeys == TerminalCursorKeys.Application;
            CursorVisible = true;
            Alternate = _insert = _wrapPending = false;
            _state = State.Text;
            X = Y = _top = 0;
            _bottom = Rows - 1;
            // Saving here means a restore with no earlier save returns to the top left with the
            // default colours.
            SaveCursor();
            // Resizing from an empty array gives all-blank rows in the colours just reset.
            Lines = Resized(new Cell[0][], 0, Columns, Rows);
            _other = Resized(new Cell[0][], 0, Columns, Rows);
        }

        /// <summary>Changes the size, keeping the text at the top left (and the cursor's line in view).</summary>
        internal void Resize(int columns, int rows)
        {
            // Lines dropped from the top so the cursor's row fits: with Y = 30 and 24 rows, shift
            // is 7 and old row 30 becomes row 23.
            int shift = Math.Max(0, Y - rows + 1);
            Lines = Resized(Lines, shift, columns, rows);
            // The hidden screen is kept from its top, with no shift.
            _other = Resized(_other, 0, columns, rows);
            Columns = columns;
            Rows = rows;
            _top = 0;
            _bottom = rows - 1;
            // MoveTo clamps the cursor to the new size and clears any pending wrap.
            MoveTo(X, Y - shift);
        }

        /// <summary>
        /// Builds fresh rows, copying from row y + shift of the old array; old rows that are too
        /// long are cut, and rows past the old end stay blank. Cell is a struct, so copied cells
        /// are values, not shared.
        /// </summary>
        private Cell[][] Resized(Cell[][] lines, int shift, int columns, int rows)
        {
            Cell[][] result = new Cell[rows][];
            for (int y = 0; y < rows; y++)
            {
                result[y] = new Cell[columns];
                // Fill uses the current Fore and Back, so new blank cells take the colours in
                // effect.
                Fill(result[y], 0, columns);
                if (y + shift < lines.Length)
                    Array.Copy(lines[y + shift], result[y], Math.Min(columns, lines[y + shift].Length));
            }
            return result;
        }

        private void Put(char c)
        {
            switch (_state)
            {
                case State.Text:
                    // ESC starts a sequence, other C0 characters go to Control, and DEL is
                    // dropped.
                    if (c == '\x1b')
                        _state = State.Escape;
                    else if (c < ' ')
                        Control(c);
                    else if (c != '\x7f')
                        Print(c);
                    break;
                case State.Escape:
                    _state = State.Text;
                    Escape(c);
                    break;
                case State.Skip:
                    // Consumes one character, such as the B of ESC ( B.
                    _state = State.Text;
                    break;
                case State.String: // OSC, DCS, APC, PM: skipped up to BEL or ST
                    // An ESC inside the string moves to Escape, so ESC \ ends it: the backslash
                    // matches no case there and parsing returns to Text.
                    if (c == '\a')
                        _state = State.Text;
                    else if (c == '\x1b')
                        _state = State.Escape;
                    break;
                case State.Csi:
                    // Digits build _param from 0 when it is missing, so "12" gives 1, then 12; the
                    // 65535 cap keeps long digit runs from overflowing.
                    if (c >= '0' && c <= '9')
                        _param = Math.Min(Math.Max(_param, 0) * 10 + c - '0', 65535);
                    else if (c == ';' || c == ':')
                    {
                        // Colon and semicolon both separate, so 38:5:n arrives as three ordinary
                        // parameters.
                        _params.Add(_param);
                        _param = -1;
                    }
                    else if (c >= '<' && c <= '?')
                        _prefix = c;
                    else if (c >= ' ' && c <= '/')
                        _intermediate = c;
                    else if (c >= '@' && c <= '~')
                    {
                        // The final byte stores the last parameter, so ESC [ m gives a list of one
                        // -1, which Sgr reads as 0.
                        _params.Add(_param);
                        _state = State.Text;
                        // Sequences with an intermediate byte, or with a private marker other than
                        // '?' on h and l, are parsed fully but not acted on.
                        if (_intermediate == 0 && (_prefix == 0 || _prefix == '?' && (c == 'h' || c == 'l')))
                            Csi(c);
                    }
                    else if (c == '\x1b')
                        _state = State.Escape;
                    else if (c < ' ')
                        Control(c);
                    break;
            }
        }

        private void Control(char c)
        {
            switch (c)
            {
                case '\b':
                    // MoveTo clamps, so a backspace at column 0 stays put.
                    MoveTo(X - 1, Y);
                    break;
                case '\t':
                    // Tab stops every 8 columns: X = 5 gives 8, X = 8 gives 16, clamped to the
                    // last column.
                    MoveTo((X / 8 + 1) * 8, Y);
                    break;
                case '\n':
                case '\v':
                case '\f':
                    // No carriage return is implied; only the row changes.
                    LineFeed();
                    break;
                case '\r':
                    MoveTo(0, Y);
                    break;
            }
        }

        private void Print(char c)
        {
            // Completes a wrap deferred by the previous character.
            if (_wrapPending)
            {
                X = 0;
                LineFeed();
            }
            // Insert mode pushes the rest of the line right by one, losing its last cell.
            if (_insert)
                Shift(1);
            Lines[Y][X] = new Cell { Char = c, Fore = Fore, Back = Back, Flags = _flags };
            _last = c;
            // At the last column the cursor stays; with Wrap off, further characters overwrite
            // that cell.
            if (X < Columns - 1)
                X++;
            else
                _wrapPending = Wrap;
        }

        private void Escape(char c)
        {
            switch (c)
            {
                case '[':
                    _state = State.Csi;
                    _params.Clear();
                    _param = -1;
                    _prefix = _intermediate = '\0';
                    break;
                case ']':
                case 'P':
                case '_':
                case '^':
                case 'X':
                    _state = State.String;
                    break;
                case '(':
                case ')':
                case '*':
                case '+':
                case '#':
                case '%':
                    _state = State.Skip;
                    break;
                case '7':
                    SaveCursor();
                    break;
                case '8':
                    RestoreCursor();
                    break;
                case 'D':
                    LineFeed();
                    break;
                case 'E':
                    X = 0;
                    LineFeed();
                    break;
                case 'M':
                    // Reverse index: at the region's top the region scrolls down; elsewhere the
                    // cursor moves up, clamped at row 0.
                    if (Y == _top)
                        Scroll(_top, _bottom, -1);
                    else
                        MoveTo(X, Y - 1);
                    break;
                case 'c':
                    Reset();
                    break;
            }
        }

        /// <summary>Parameter i, or def when it is missing or 0.</summary>
        private int Parameter(int i, int def)
        {
            // Missing parameters are stored as -1 and an explicit 0 as 0, so both give def; ESC [
            // 0 A moves up by one.
            return i < _params.Count && _params[i] > 0 ? _params[i] : def;
        }

        private void Csi(char c)
        {
            int n = Parameter(0, 1);
            switch (c)
            {
                case 'A': MoveTo(X, Y - n); break;
                case 'B': MoveTo(X, Y + n); break;
                case 'C': MoveTo(X + n, Y); break;
                case 'D': MoveTo(X - n, Y); break;
                case 'E': MoveTo(0, Y + n); break;
                case 'F': MoveTo(0, Y - n); break;
                case 'G':
                case '`': MoveTo(n - 1, Y); break;
                case 'H':
                // Row;column, one-based and counted from the screen top: ESC [ 5 ; 10 H sets X =
                // 9, Y = 4.
                case 'f': MoveTo(Parameter(1, 1) - 1, n - 1); break;
                case 'd': MoveTo(X, n - 1); break;
                case 'J':
                    // Mode 0 erases after the cursor, 1 before it, 2 everything; 3 and above do
                    // nothing. Whole rows other than the cursor's are filled here, and the
                    // cursor's row is handled by EraseLine with the same mode.
                    int mode = Parameter(0, 0);
                    if (mode < 3)
                    {
                        for (int y = 0; y < Rows; y++)
                            if (mode == 2 || (mode == 0 ? y > Y : y < Y))
                                Fill(Lines[y], 0, Columns);
                        if (mode < 2)
                            EraseLine(mode);
                    }
                    break;
                case 'K': EraseLine(Parameter(0, 0)); break;
                // Erases n cells from the cursor without moving it; Fill stops at the line end.
                case 'X': Fill(Lines[Y], X, X + n); break;
                case '@': Shift(n); break;
                case 'P': Shift(-n); break;
                case 'L':
                    // Inserting or deleting lines only works inside the region, moving rows from
                    // the cursor's row down to the bottom.
                    if (Y >= _top && Y <= _bottom)
                        Scroll(Y, _bottom, -n);
                    break;
                case 'M':
                    if (Y >= _top && Y <= _bottom)
                        Scroll(Y, _bottom, n);
                    break;
                case 'S': Scroll(_top, _bottom, n); break;
                case 'T': Scroll(_top, _bottom, -n); break;
                case 'r':
                    // One-based top;bottom clamped to Rows: ESC [ 2 ; 20 r on 24 rows gives rows 1
                    // to 19; a top not above bottom restores the full screen.
                    _top = Math.Min(Parameter(0, 1), Rows) - 1;
                    _bottom = Math.Min(Parameter(1, Rows), Rows) - 1;
                    if (_top >= _bottom)
                    {
                        _top = 0;
                        _bottom = Rows - 1;
                    }
                    MoveTo(0, 0);
                    break;
                case 's': SaveCursor(); break;
                case 'u': RestoreCursor(); break;
                case 'm': Sgr(); break;
                case 'n':
                    // Status report: 6 answers with the one-based cursor position, 5 with an OK
                    // status.
                    if (n == 6)
                        _owner.Transmit("\x1b[" + (Y + 1) + ";" + (X + 1) + "R");
                    else if (n == 5)
                        _owner.Transmit("\x1b[0n");
                    break;
                case 'h':
                case 'l':
                    SetModes(c == 'h');
                    break;
                case 't':
                    // Window operation 8 carries rows then columns; missing values default to the
                    // current size, and the owner's event is raised instead of resizing here.
                    if (Parameter(0, 0) == 8)
                        _owner.OnScreenResizeRequested(new ScreenResizeRequestedEventArgs(Parameter(2, Columns), Parameter(1, Rows)));
                    break;
                case 'b':
                    // The repeat count is capped at the screen's cell count to bound the work for
                    // huge n.
                    for (int i = Math.Min(n, Columns * Rows); i > 0; i--)
                        Print(_last);
                    break;
            }
        }

        private void Sgr()
        {
            for (int i = 0; i < _params.Count; i++)
            {
                // A missing parameter (-1) counts as 0, a full reset.
                int p = Math.Max(_params[i], 0);
                if (p == 0)
                {
                    Fore = _owner.ForeColorIndex;
                    Back = _owner.BackColorIndex;
                    _flags = 0;
                }
                else if (p == 1) _flags |= Cell.Bold;
                else if (p == 4) _flags |= Cell.Underline;
                else if (p == 7) _flags |= Cell.Reverse;
                else if (p == 22) _flags &= ~Cell.Bold;
                else if (p == 24) _flags &= ~Cell.Underline;
                else if (p == 27) _flags &= ~Cell.Reverse;
                else if (p >= 30 && p <= 37) Fore = p - 30;
                else if (p == 39) Fore = _owner.ForeColorIndex;
                else if (p >= 40 && p <= 47) Back = p - 40;
                else if (p == 49) Back = _owner.BackColorIndex;
                else if (p >= 90 && p <= 97) Fore = p - 82;
                else if (p >= 100 && p <= 107) Back = p - 92;
                else if ((p == 38 || p == 48) && i + 2 < _params.Count && _params[i + 1] == 5)
                {
                    int index = Math.Min(Math.Max(_params[i + 2], 0), 255);
                    if (p == 38)
                        Fore = index;
                    else
                        Back = index;
                    i += 2;
                }
                else if ((p == 38 || p == 48) && i + 1 < _params.Count && _params[i + 1] == 2)
                    i += 4; // a true colour is skipped
            }
        }

        private void SetModes(bool on)
        {
            foreach (int p in _params)
            {
                // Without the '?' marker only mode 4, insert, is recognised.
                if (_prefix != '?')
                {
                    if (p == 4)
                        _insert = on;
                    continue;
                }
                switch (p)
                {
                    case 1: ApplicationCursor = on; break;
                    case 7: Wrap = on; break;
                    case 25: CursorVisible = on; break;
                    case 47:
                    case 1047:
                    case 1049:
                        // Mode 1049 also saves the cursor before entering and restores it after
                        // leaving; 47 and 1047 only swap.
                        if (p == 1049 && on)
                            SaveCursor();
                        // Swapping only on a real change means a repeated set neither clears the
                        // screen again nor swaps back.
                        if (on != Alternate)
                        {
                            Cell[][] lines = Lines;
                            Lines = _other;
                            _other = lines;
                            Alternate = on;
                            // The alternate screen is blanked on entry, while the main screen
                            // waits untouched in _other.
                            if (on)
                                foreach (Cell[] line in Lines)
                                    Fill(line, 0, Columns);
                        }
                        if (p == 1049 && !on)
                            RestoreCursor();
                        break;
                }
            }
        }

        private void EraseLine(int mode)
        {
            // Mode 0 erases from the cursor to the end, 1 from the start through the cursor,
            // anything else the whole line.
            if (mode == 0)
                Fill(Lines[Y], X, Columns);
            else
                Fill(Lines[Y], 0, mode == 1 ? X + 1 : Columns);
        }

        private void LineFeed()
        {
            // Only a line feed on the region's bottom row scrolls; below the region the cursor
            // moves down until the last row.
            if (Y == _bottom)
                Scroll(_top, _bottom, 1);
            else
                MoveTo(X, Y + 1);
            // Needed because the Scroll path, unlike MoveTo, leaves the pending wrap set.
            _wrapPending = false;
        }

        /// <summary>Scrolls lines top to bottom up by n (down when n is negative), blank lines coming in.</summary>
        private void Scroll(int top, int bottom, int n)
        {
            // The step count is capped at the region's height. With top 0, bottom 23 and n = 2,
            // rows 2 to 23 move to 0 to 21 and rows 22 and 23 become blank.
            for (int i = Math.Min(Math.Abs(n), bottom - top + 1); i > 0; i--)
            {
                // A new array per incoming line, since Array.Copy on Lines moves row references
                // and rows must not share an array.
                Cell[] line = new Cell[Columns];
                Fill(line, 0, Columns);
                if (n > 0)
                {
                    Array.Copy(Lines, top + 1, Lines, top, bottom - top);
                    Lines[bottom] = line;
                }
                else
                {
                    Array.Copy(Lines, top, Lines, top + 1, bottom - top);
                    Lines[top] = line;
                }
            }
        }

        /// <summary>Inserts n blanks at the cursor (deletes -n characters when n is negative).</summary>
        private void Shift(int n)
        {
            Cell[] line = Lines[Y];
            // Capped at the cells from the cursor to the end: with 80 columns, X = 78 and n = 5,
            // count is 2, nothing moves and cells 78 and 79 are blanked.
            int count = Math.Min(Math.Abs(n), Columns - X);
            if (n > 0)
                Array.Copy(line, X, line, X + count, Columns - X - count);
            else
                Array.Copy(line, X + count, line, X, Columns - X - count);
            // Blanks go at the cursor when inserting and at the line end when deleting.
            int from = n > 0 ? X : Columns - count;
            Fill(line, from, from + count);
        }

        private void Fill(Cell[] line, int from, int to)
        {
            // The end is capped at the line length, so callers may pass any larger bound.
            for (int x = from; x < Math.Min(to, line.Length); x++)
                line[x] = new Cell { Char = ' ', Fore = Fore, Back = Back };
        }

        private void MoveTo(int x, int y)
        {
            X = Math.Min(Math.Max(x, 0), Columns - 1);
            Y = Math.Min(Math.Max(y, 0), Rows - 1);
            _wrapPending = false;
        }

        private void SaveCursor()
        {
            _savedX = X;
            _savedY = Y;
            _savedFore = Fore;
            _savedBack = Back;
            _savedFlags = _flags;
        }

        private void RestoreCursor()
        {
            Fore = _savedFore;
            Back = _savedBack;
            _flags = _savedFlags;
            // MoveTo clamps a saved position that lies outside a since-shrunk screen.
            MoveTo(_savedX, _savedY);
        }
    }
}
