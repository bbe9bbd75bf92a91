/*
 * Runs the client side of a Telnet session over a socket made by a proxy, and connects in the
 * constructor. Poll fills a 16 KB receive buffer and consumes bytes that are only negotiation
 * until a user-data byte is next. Read then copies runs of data from that buffer and hands each
 * IAC sequence to ParseCommand, a byte-by-byte state machine that may add one escaped byte to the
 * caller's output and answers option requests. Each option code maps to one TelnetOption with a
 * local WILL side and a remote DO side, whose state keeps replies from being sent twice. The
 * parser state, buffer position and shared negotiation buffer live in fields and are used by all
 * calls without locking.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using ComponentPro.Diagnostics;
using ComponentPro.Net.Terminal;

namespace ComponentPro.Net.Terminal {
  /// <summary>
  /// Terminal channel that turns a Telnet byte stream into plain terminal data and negotiates
  /// options with the server.
  /// </summary>
  internal class TelnetChannel : TerminalChannel {
    #region TELNET negotiation constants

    /// <summary>
    /// Written to the caller's output in place of an IAC EC (erase character) sequence.
    /// </summary>
    private const byte Delete = 127;                 /* delete character */

    // Well known options
    private const byte OptionBinary = 0;             /* allow 8 bit data path */
    private const byte OptionEcho = 1;               /* echo */
    private const byte OptionSuppressGoAhead = 3;    /* suppress GO-AHEAD command */
    private const byte OptionStatus = 5;             /* status */
    private const byte OptionTerminalType = 24;      /* negotiate terminal type */
    private const byte OptionEndOfRecord = 25;       /* end of record */
    private const byte OptionWindowSize = 31;        /* negotiate about window size */
    private const byte OptionTerminalSpeed = 32;     /* negotiate terminal speed */
    private const byte OptionRemoteFlowControl = 33; /* remote flow control */
    private const byte OptionXDisplayLocation = 35;  /* X display location */
    private const byte OptionEnvironment = 36;       /* negotiate environment */
    private const byte OptionAuthentication = 37;    /* negotiate authentication */
    private const byte OptionNewEnvironment = 39;    /* new environment */

    // Commands
    private const byte Se = 240;                     /* end of subnegotiation parameters */
    private const byte Nop = 241;                    /* nop */
    private const byte DataMark = 242;               /* data mark */
    private const byte Break = 243;                  /* break */
    private const byte InterruptProcess = 244;       /* interrupt process */
    private const byte AbortOutput = 245;            /* abort output */
    private const byte AreYouThere = 246;            /* are you there */
    private const byte EraseCharacter = 247;         /* erase character */
    private const byte EraseLine = 248;              /* erase line */
    private const byte GoAhead = 249;                /* go ahead */
    private const byte Sb = 250;                     /* begin of subnegotiation */
    private const byte Will = 251;                   /* I will be using option */
    private const byte Wont = 252;                   /* I won't be using option */
    private const byte Do = 253;                     /* please, you use option */
    private const byte Dont = 254;                   /* don't use option */
    private const byte Iac = 255;                    /* interpret as command */

    // Subnegotiation commands
    private const byte Is = 0;                       /* IS command */
    private const byte Send = 1;                     /* SEND command */
    #endregion

    /// <summary>
    /// Incremented atomically by each constructor, so every channel gets a distinct instanceId.
    /// </summary>
    private static int instanceCounter;
    private readonly int instanceId;
    private readonly TerminalChannelKind channelKind;
    private readonly TelnetSettings settings;

    private TelnetClient client;
    private NetworkSocket channel;

    private int columns;
    private int rows;

    private bool localEcho;
    private string terminalType;

    /// <summary>
    /// Bytes from bufferPosition up to bufferLength in receiveBuffer are received but not yet
    /// consumed; the buffer is refilled only once the two are equal.
    /// </summary>
    private int bufferPosition = 0;
    private int bufferLength = 0;
    private byte[] receiveBuffer = new byte[16384];

    /// <summary>
    /// Maps each option code to its TelnetOption; entries are created on first use by GetOption and
    /// last for the life of the channel.
    /// </summary>
    Hashtable options = new Hashtable();
    /// <summary>
    /// Kept across calls so that an IAC sequence split over two socket reads is resumed where it
    /// stopped.
    /// </summary>
    private ParserState state = ParserState.Data;
    // The subnegotiation being parsed and its IS or SEND byte, kept with state across reads.
    private byte command = 0xFF;
    private TelnetOption subnegotiated;
    private byte[] negotiationBuffer;

    /// <summary>
    /// Created on first use with IAC at index 0, so each outgoing command fills in from index 1;
    /// every request, reply and subnegotiation reuses it and overwrites the earlier contents.
    /// </summary>
    private byte[] NegotiationBuffer {
      get {
        if(negotiationBuffer == null) {
          negotiationBuffer = new byte[64];
          negotiationBuffer[0] = Iac;
        }
        return negotiationBuffer;
      }
    }

    #region Telnet option handlers

    #region interface OptionNegotiation

    /// <summary>
    /// One direction of an option: the WILL side is this client performing it, the DO side is the
    /// server performing it, and each side keeps its own negotiation state.
    /// </summary>
    private abstract class OptionNegotiation {
      #region Public interface

      public byte Code {
        get { return option.Code; }
      }

      public string Name {
        get { return option.Name; }
      }

      /// <summary>
      /// AcceptCommand is the verb sent both to request the option and to agree to it;
      /// RefuseCommand is the verb sent to decline it.
      /// </summary>
      public abstract byte AcceptCommand { get; }
      public abstract byte RefuseCommand { get; }

      public abstract string AcceptName { get; }
      public abstract string RefuseName { get; }

      public abstract bool IsLocal { get; }

      public OptionState State {
        get { return optionState; }
        set { optionState = value; }
      }

      /// <summary>
      /// The opposite direction of the same option; traces use it to name the verb the server sent.
      /// For example, a received WILL ECHO is handled on the DO side, whose Counterpart's
      /// AcceptName is "WILL".
      /// </summary>
      public abstract OptionNegotiation Counterpart { get; }

      #endregion

      public OptionNegotiation(TelnetChannel.TelnetOption option) {
        this.option = option;
      }

      private OptionState optionState = OptionState.None;
      protected TelnetChannel.TelnetOption option;
    }
    #endregion

    #region class WillNegotiation

    /// <summary>
    /// Client offers to start negotiation option.
    /// </summary>
    private class WillNegotiation : OptionNegotiation {
      #region Overrides

      public override byte AcceptCommand { get { return Will; } }
      public override byte RefuseCommand { get { return Wont; } }

      public override string AcceptName { get { return "WILL"; } }
      public override string RefuseName { get { return "WON'T"; } }

      public override bool IsLocal { get { return true; } }

      public override OptionNegotiation Counterpart { get { return option.DoSide; } }

      #endregion

      public WillNegotiation(TelnetChannel.TelnetOption option) : base(option) {
      }
    }
    #endregion

    #region class DoNegotiation

    /// <summary>
    /// Client asks the server to start negotiation option.
    /// </summary>
    private class DoNegotiation : OptionNegotiation {
      #region Overrides

      public override byte AcceptCommand { get { return Do; } }
      public override byte RefuseCommand { get { return Dont; } }

      public override string AcceptName { get { return "DO"; } }
      public override string RefuseName { get { return "DON'T"; } }

      public override bool IsLocal { get { return false; } }

      public override OptionNegotiation Counterpart { get { return option.WillSide; } }

      #endregion

      public DoNegotiation(TelnetChannel.TelnetOption option) : base(option) {
      }
    }
    #endregion

    #region class TelnetOption

    /// <summary>
    /// Holds an option code and its two sides, which are created once and then returned each time,
    /// so their negotiation state persists.
    /// </summary>
    private class TelnetOption {
      #region Public interface

      public byte Code {
        get { return code; }
      }

      /// <summary>
      /// Display name for trace messages; codes not listed give "Unknown".
      /// </summary>
      public string Name {
        get {
          switch(code) {
          case OptionBinary: return "Binary Transmission";
          case OptionEcho: return "Echo";
          case OptionSuppressGoAhead: return "Suppress Go Ahead";
          case OptionStatus: return "Status";
          case OptionTerminalType: return "Terminal type";
          case OptionEndOfRecord: return "End of record";
          case OptionWindowSize: return "Negotiate About Window Size";
          case OptionTerminalSpeed: return "Terminal speed";
          case OptionRemoteFlowControl: return "Remote flow control";
          case OptionXDisplayLocation: return "X display location";
          case OptionEnvironment: return "Environment";
          case OptionAuthentication: return "Authentication";
          case OptionNewEnvironment: return "New environment";
          default: return "Unknown";
          }
        }
      }

      /// <summary>
      /// The same WillNegotiation instance is returned on every call after the first.
      /// </summary>
      public OptionNegotiation WillSide {
        get {
          if(willSide == null) {
            willSide = new WillNegotiation(this);
          }
          return willSide;
        }
      }

      public OptionNegotiation DoSide {
        get {
          if(doSide == null) {
            doSide = new DoNegotiation(this);
          }
          return doSide;
        }
      }

      public TelnetOption(byte code) {
        this.code = code;
      }

      #endregion

      private byte code;
      private OptionNegotiation willSide;
      private OptionNegotiation doSide;
    }
    #endregion

    /// <summary>
    /// Data is outside any command; Command follows an IAC; Will, Do, Wont and Dont wait for the
    /// option byte; Subnegotiation waits for the option code after SB; SubnegotiationData is inside
    /// its parameters; SubnegotiationIac follows an IAC inside them.
    /// </summary>
    private enum ParserState {
      Data = 0,
      Command = 1,
      Will = 2,
      Do = 3,
      Wont = 4,
      Dont = 5,
      Subnegotiation = 6,
      SubnegotiationData = 7,
      SubnegotiationIac = 8,
    }

    /// <summary>
    /// Requested means this side sent a request and awaits the answer; Accepted and Refused record
    /// the outcome of the last exchange.
    /// </summary>
    private enum OptionState {
      None = 0,
      Requested = 1,
      Accepted = 3,
      Refused = 4,
    }
    #endregion
    /// <summary>
    /// Byte sequences that SendBreak chooses between, according to the BreakSequence setting.
    /// </summary>
    private static readonly byte[] BreakCharacterSequence = { 0x81 };
    private static readonly byte[] TelnetBreakSequence = { Iac, Break };
    /// <summary>
    /// The single control bytes Ctrl+C (3), Ctrl+X (24) and Ctrl+Z (26), sent as plain data.
    /// </summary>
    private static readonly byte[] CtrlCSequence = { 3 };
    private static readonly byte[] CtrlXSequence = { 24 };
    private static readonly byte[] CtrlZSequence = { 26 };

    /// <summary>
    /// Used when the settings give no terminal type or only whitespace.
    /// </summary>
    public const string DefaultTerminalType = "DEC-VT100";

    public const int DefaultColumns = 80;
    public const int DefaultRows = 25;

    /// <summary>
    /// Sent to the server as the text "38400,38400" in the terminal speed subnegotiation.
    /// </summary>
    public const int TransmitSpeed = 38400;
    public const int ReceiveSpeed = 38400;

    /// <summary>
    /// Opens a shell channel with no settings, so the size is 80x25, the terminal type is
    /// DEC-VT100, local echo is off and DO ECHO is sent.
    /// </summary>
    internal TelnetChannel(
      ProxyBase proxy,
      TelnetClient client)
      : this(
        proxy,
        client,
        TerminalChannelKind.Shell,
        null,
        -1,
        -1) {
    }

    internal TelnetChannel(
      ProxyBase proxy,
      TelnetClient client,
      TelnetSettings settings,
      int columns,
      int rows)
      : this(
        proxy,
        client,
        TerminalChannelKind.Shell,
        settings,
        columns,
        rows) {
    }

    /// <summary>
    /// Any negative column or row count falls back to the defaults, so -1, -1 gives 80x25. The
    /// channel connects before returning, and unless local echo is set it sends IAC DO ECHO to ask
    /// the server to echo input.
    /// </summary>
    private TelnetChannel(
      ProxyBase proxy,
      TelnetClient client,
      TerminalChannelKind channelKind,
      TelnetSettings settings,
      int columns,
      int rows) {
      instanceId = Interlocked.Increment(ref instanceCounter);

      this.client = client;
      this.channelKind = channelKind;

      this.columns = (columns < 0) ? DefaultColumns : columns;
      this.rows = (rows < 0) ? DefaultRows : rows;
      this.settings = settings;

      if(settings != null) {
        this.terminalType = settings.TerminalType;
        this.localEcho = settings.LocalEcho;
      }

      if(this.terminalType == null || this.terminalType.Trim().Length == 0) {
        this.terminalType = DefaultTerminalType;
      }

      // Taken before a null proxy is replaced, so the trace reports "NONE" for a direct
      // connection.
      string proxyDescription = (proxy != null) ? proxy.ToString() : "NONE";

      if(proxy == null) {
        proxy = new WebProxyEx();
      }

      this.channel = proxy.CreateSocket();
      // The socket uses the client's timeout for its operations.
      this.channel.Timeout = client.Timeout;

      WriteTrace(TraceEventType.Information,
        TraceCategory.Assert,
        "Connecting to {0}:{1} through proxy {4} [{2} v{3} (Evaluation Version)].",
        client.ServerName, client.ServerPort,
        "UltimateTelnet", GetType().Assembly.GetName().Version, proxyDescription);

      try {
        this.channel.Connect(client.ServerName, client.ServerPort);

        TcpSocket tcpSocket = this.channel as TcpSocket;
        if(tcpSocket != null) {
          // Urgent (out-of-band) data such as the Telnet data mark is delivered inline in the
          // normal byte stream, where ParseCommand sees it.
          tcpSocket.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline, 1);
        }
      } catch(SocketException x) {
        // Socket errors are rethrown as TelnetException with a formatted message; any other
        // exception is logged and rethrown unchanged.
        throw LogError(x);
      } catch(Exception x) {
        LogError(x);
        throw;
      }

      // DO ECHO is marked Requested here, so a later WILL ECHO from the server is only
      // acknowledged and gets no second reply.
      if(!this.localEcho) {
        OptionNegotiation echo = GetOption(OptionEcho).DoSide;
        RequestOption(echo);
      }
    }

    /// <summary>
    /// Logs the error and returns the wrapping exception so the caller can throw it at the point of
    /// failure.
    /// </summary>
    private Exception LogError(SocketException error) {
      LogError((Exception)error);
      return new TelnetException(SocketErrorMessage.Format(error), error);
    }

    private void LogError(Exception error) {
      WriteTrace(TraceEventType.Error, TraceCategory.Assert, error.ToString());
    }

    internal void WriteTrace(TraceEventType eventType, TraceCategory category, string message) {
      XTrace.WriteLine(this, eventType, category.ToString(), message);
    }

    internal void WriteTrace(TraceEventType eventType, TraceCategory category, string format, params object[] args) {
      XTrace.WriteLine(this, eventType, category.ToString(), format, args);
    }

    internal void WriteTrace(
      TraceEventType eventType,
      TraceCategory category,
      string message,
      byte[] buffer, int offset, int count) {
      XTrace.WriteLine(this, eventType, category.ToString(), message, buffer, offset, count);
    }

    /// <summary>
    /// Tells whether the bytes at index will produce user data, without changing the parser state.
    /// In Data state any byte other than IAC is data. Otherwise it walks a copy of the state: IAC
    /// IAC (an escaped 255) and IAC EC each yield one data byte, so FF FF gives true; FF FB 01
    /// gives false, as does a lone IAC at the end of the buffer or any state past Command.
    /// </summary>
    private bool IsDataAvailable(byte[] buffer, int index, int end) {
      if(state == ParserState.Data) {
        if(buffer[index] != Iac) {
          return true;
        }
      }

      int i;
      ParserState current = state;

      for(i = index; i < end; i++) {
        switch(current) {
        case ParserState.Data:
          current = ParserState.Command;
          break;
        case ParserState.Command:
          // An escaped IAC or an erase character after IAC is a data byte.
          switch(buffer[i]) {
          case EraseCharacter:
          case Iac:
            return true;
          default:
            return false;
          }
        default:
          return false;
        }
      }

      return false;
    }

    public override TerminalChannelKind Kind {
      get { return channelKind; }
    }

    /// <summary>
    /// Waits up to Poll(100) and reports 1 when data is ready and 0 otherwise, not the number of
    /// bytes waiting.
    /// </summary>
    public override int Available {
      get {
        if(Poll(100) == PollResult.Ready) {
          return 1;
        }
        return 0;
      }
    }

    /// <summary>
    /// Buffered bytes count as available even when they are only negotiation commands that Read
    /// will consume.
    /// </summary>
    public override bool DataAvailable {
      get {
        if(bufferPosition < bufferLength) {
          return true;
        }
        NetworkSocket current = channel;
        if(current == null) {
          return false;
        }
        return current.DataAvailable;
      }
    }

    public override int Columns {
      get { return columns; }
    }

    public override int Rows {
      get { return rows; }
    }

    public override ChannelState GetState() {
      NetworkSocket current = channel;
      if(current == null || current.GetState() == SocketState.Closed) {
        return ChannelState.Closed;
      }
      return ChannelState.Open;
    }

    /// <summary>
    /// When the buffer is empty it polls the socket and reads up to 16384 bytes; a read of zero
    /// bytes means the peer closed. It then consumes command sequences until a data byte is next
    /// and returns Ready. If the buffer held only commands it loops with the time left, and once
    /// the timeout has passed it returns Timeout if anything was received, else polls once more
    /// with a minimal wait.
    /// </summary>
    public override PollResult Poll(int timeout) {
      int start = Environment.TickCount;
      int remaining = timeout;
      bool received = false;

      while(true) {
        if(bufferPosition == bufferLength) {
          try {
            NetworkSocket current = channel;
            if(current == null) {
              return PollResult.Closed;
            }

            if(!current.Poll(remaining, SelectMode.SelectRead)) {
              return PollResult.Timeout;
            }

            received = true;
            bufferPosition = 0;
            bufferLength = ReceiveData(receiveBuffer, 0, receiveBuffer.Length);
            if(bufferLength == 0) {
              return PollResult.Closed;
            }
          } catch(SocketException x) {
            throw LogError(x);
          } catch(Exception x) {
            LogError(x);
            throw;
          }
        }

        int unused = 0;
        while(bufferPosition < bufferLength) {
          if(IsDataAvailable(receiveBuffer, bufferPosition, bufferLength)) {
            return PollResult.Ready;
          }
          // No output array is given because IsDataAvailable has just ruled out IAC IAC and IAC
          // EC, the only sequences that write output.
          ParseCommand(receiveBuffer, ref bufferPosition, bufferLength, null, ref unused, ref unused);
        }

        int elapsed = (Environment.TickCount - start) * 1000;
        if(elapsed < timeout) {
          remaining = timeout - elapsed;
        } else {
          if(received) {
            return PollResult.Timeout;
          }
          remaining = 1;
        }
      }
    }

    /// <summary>
    /// Validates the range and then sends the bytes unchanged; no IAC doubling is done here.
    /// Returns the count reported by the socket.
    /// </summary>
    public override int Write(byte[] buffer, int offset, int count) {
      if(buffer == null) {
        throw new ArgumentNullException("buffer");
      }
      if(count < 0) {
        throw new ArgumentOutOfRangeException("count");
      }
      if(offset < 0) {
        throw new ArgumentOutOfRangeException("offset");
      }
      if(offset + count > buffer.Length) {
        throw new ArgumentException("The sum of offset and count is larger than the buffer length.");
      }
      if(count == 0) {
        return 0;
      }

      return SendData(buffer, offset, count, SocketFlags.None);
    }

    /// <summary>
    /// Raises ObjectDisposedException once Close has cleared the socket, and traces both the byte
    /// count and the bytes sent.
    /// </summary>
    private int SendData(byte[] buffer, int offset, int count, SocketFlags flags) {
      NetworkSocket current = channel;
      if(current == null) {
        throw new ObjectDisposedException("Telnet channel has been already closed.");
      }

      try {
        int sent = current.Write(buffer, offset, count, flags);
        WriteTrace(TraceEventType.Verbose, TraceCategory.Assert, "Sent {0} byte(s) of data.", sent);
        WriteTrace(TraceEventType.Transfer, TraceCategory.Assert, "Sent data: ", buffer, offset, sent);
        return sent;
      } catch(SocketException x) {
        throw LogError(x);
      } catch(Exception x) {
        LogError(x);
        throw;
      }
    }

    /// <summary>
    /// Blocks until data is ready, returning 0 if the channel closes while waiting. It then copies
    /// runs of data up to the next IAC and lets ParseCommand handle each IAC sequence. For example,
    /// with "ab FF FF c" buffered and count 10 it copies "ab", turns FF FF into one 255 byte and
    /// copies "c", so it returns 4 unless a short poll brings more data.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) {
      if(buffer == null) {
        throw new ArgumentNullException("buffer");
      }
      if(count < 0) {
        throw new ArgumentOutOfRangeException("count");
      }
      if(offset < 0) {
        throw new ArgumentOutOfRangeException("offset");
      }
      if(offset + count > buffer.Length) {
        throw new ArgumentException("The sum of offset and count is larger than the buffer length.");
      }
      if(count == 0) {
        return 0;
      }

      if(bufferPosition == bufferLength) {
        bool waiting = true;
        while(waiting) {
          // A timeout from Poll just starts another wait; only Ready or Closed ends the loop.
          switch(Poll(60000000)) {
          case PollResult.Ready:
            waiting = false;
            break;
          case PollResult.Closed:
            return 0;
          }
        }
      }

      int read = 0;
      while(read < count) {
        // Finishes a sequence left half-parsed by an earlier call, so its remaining bytes are not
        // copied out as data.
        if(state != ParserState.Data) {
          ParseCommand(receiveBuffer, ref bufferPosition, bufferLength, buffer, ref offset, ref read);
        }

        // The run to copy ends at the next IAC, at the end of the buffer, or when the caller's
        // count is reached, whichever comes first.
        int iacIndex = Array.IndexOf<byte>(receiveBuffer, Iac, bufferPosition, bufferLength - bufferPosition);
        int length;
        if(iacIndex > bufferPosition) {
          length = Math.Min(iacIndex - bufferPosition, count - read);
        } else if(iacIndex == bufferPosition) {
          length = 0;
        } else {
          length = Math.Min(bufferLength - bufferPosition, count - read);
        }

        if(length > 0) {
          Array.Copy(receiveBuffer, bufferPosition, buffer, offset, length);
          bufferPosition += length;
          offset += length;
          read += length;
        }

        // Reached only with bufferPosition at an IAC or at the end of the buffer, and with at
        // least one free output slot, which an IAC IAC or IAC EC sequence needs.
        if(read < count) {
          ParseCommand(receiveBuffer, ref bufferPosition, bufferLength, buffer, ref offset, ref read);
        }

        // Once the buffer is used up, a short poll refills it and skips any leading commands; if
        // no data is ready, the bytes read so far are returned.
        if(bufferPosition == bufferLength && Poll(100) != PollResult.Ready) {
          return read;
        }
      }

      return read;
    }

    /// <summary>
    /// Raises ObjectDisposedException once the socket is cleared, and traces the count and bytes
    /// received; zero means the peer closed.
    /// </summary>
    private int ReceiveData(byte[] buffer, int offset, int count) {
      NetworkSocket current = channel;
      if(current == null) {
        throw new ObjectDisposedException("Telnet channel has been already closed.");
      }

      try {
        int received = current.Read(buffer, offset, count, SocketFlags.None);
        WriteTrace(TraceEventType.Verbose, TraceCategory.Assert, "Received {0} byte(s) of data.", received);
        WriteTrace(TraceEventType.Transfer, TraceCategory.Assert, "Received data: ", buffer, offset, received);
        return received;
      } catch(SocketException x) {
        throw LogError(x);
      } catch(Exception x) {
        LogError(x);
        throw;
      }
    }

    /// <summary>
    /// Stores the new size first, because any later window size message reads these fields. If the
    /// server has already accepted the option, the size is sent at once; otherwise WILL NAWS is
    /// requested, and the server's DO later triggers SendSubnegotiation with the stored size. While
    /// a request is pending, further calls only update the fields.
    /// </summary>
    public override void SetTerminalSize(int columns, int rows) {
      this.columns = columns;
      this.rows = rows;

      WriteTrace(TraceEventType.Verbose, TraceCategory.Assert, "Set terminal size to {0}x{1}.", columns, rows);

      OptionNegotiation windowSize = GetOption(OptionWindowSize).WillSide;
      if(windowSize.State == OptionState.Accepted) {
        SendSubnegotiation(windowSize);
        return;
      }

      RequestOption(windowSize);
    }

    public override void SendBreak(int duration) {
      WriteTrace(TraceEventType.Verbose, TraceCategory.Assert, "Send BREAK.");

      // With no settings, or with a BreakSequence value not listed below, the Telnet BREAK command
      // IAC BRK is sent.
      if(settings == null) {
        SendData(TelnetBreakSequence, 0, TelnetBreakSequence.Length, SocketFlags.None);
        return;
      }

      switch(settings.BreakSequence) {
      case BreakSequence.BreakCharacter:
        SendData(BreakCharacterSequence, 0, BreakCharacterSequence.Length, SocketFlags.None);
        break;
      case BreakSequence.CtrlC:
        SendData(CtrlCSequence, 0, CtrlCSequence.Length, SocketFlags.None);
        break;
      case BreakSequence.CtrlX:
        SendData(CtrlXSequence, 0, CtrlXSequence.Length, SocketFlags.None);
        break;
      case BreakSequence.CtrlZ:
        SendData(CtrlZSequence, 0, CtrlZSequence.Length, SocketFlags.None);
        break;
      default:
        SendData(TelnetBreakSequence, 0, TelnetBreakSequence.Length, SocketFlags.None);
        break;
      }
    }

    /// <summary>
    /// Clears the field before closing, so other methods see a closed channel, and a second Close
    /// does nothing.
    /// </summary>
    public override void Close() {
      NetworkSocket current = channel;
      if(current != null) {
        channel = null;
        current.Close();
      }
    }

    /// <summary>
    /// Consumes bytes from index up to end until one command is complete or the input runs out,
    /// resuming from the state field. In Data state it assumes buffer[index] is IAC, so callers
    /// enter it only at an IAC. It writes at most one byte to output, a 255 for IAC IAC or Delete
    /// for IAC EC, advancing offset and count.
    /// </summary>
    public void ParseCommand(byte[] buffer, ref int index, int end, byte[] output, ref int offset, ref int count) {
      while(index < end) {
        OptionNegotiation negotiation;
        byte b = buffer[index++];

        switch(state) {
        case ParserState.Data:
          state = ParserState.Command;
          break;

        case ParserState.Command:
          switch(b) {
          case Iac:
            output[offset++] = b;
            count++;
            state = ParserState.Data;
            return;
          case EraseCharacter:
            output[offset++] = Delete;
            count++;
            state = ParserState.Data;
            return;
          case Sb:
            state = ParserState.Subnegotiation;
            break;
          case Will:
            state = ParserState.Will;
            break;
          case Do:
            state = ParserState.Do;
            break;
          case Wont:
            state = ParserState.Wont;
            break;
          case Dont:
            state = ParserState.Dont;
            break;
          // Any other command after IAC, such as NOP, GA or data mark, is dropped with no reply.
          default:
            state = ParserState.Data;
            return;
          }
          break;

        // The server offers to perform an option, answered on the DO side. Binary and
        // suppress-go-ahead are accepted, and echo is accepted unless local echo is on. For
        // example, FF FB 01 with local echo off answers FF FD 01, or sends nothing if DO ECHO was
        // already requested.
        case ParserState.Will:
          negotiation = GetOption(b).DoSide;
          switch(b) {
          case OptionBinary:
          case OptionSuppressGoAhead:
            AcceptOption(negotiation);
            break;
          case OptionEcho:
            if(localEcho) {
              RefuseOption(negotiation);
            } else {
              AcceptOption(negotiation);
            }
            break;
          default:
            RefuseOption(negotiation);
            break;
          }
          state = ParserState.Data;
          return;

        // The server asks this client to perform an option, answered on the WILL side. Terminal
        // type and speed values are sent later, when the server's SEND subnegotiation arrives; the
        // window size is sent at once.
        case ParserState.Do:
          negotiation = GetOption(b).WillSide;
          switch(b) {
          case OptionBinary:
          case OptionSuppressGoAhead:
          case OptionTerminalType:
          case OptionTerminalSpeed:
            AcceptOption(negotiation);
            break;
          case OptionWindowSize:
            AcceptOption(negotiation);
            SendSubnegotiation(negotiation);
            break;
          default:
            RefuseOption(negotiation);
            break;
          }
          state = ParserState.Data;
          return;

        // WONT refers to the server's side (DO) and DONT to this client's side (WILL); both are
        // only recorded as refused and get no reply.
        case ParserState.Wont:
        case ParserState.Dont:
          if(state == ParserState.Wont) {
            negotiation = GetOption(b).DoSide;
          } else {
            negotiation = GetOption(b).WillSide;
          }
          negotiation.State = OptionState.Refused;
          WriteTrace(TraceEventType.Verbose, TraceCategory.Assert, "Received {0} option refuse for: {1}.",
            negotiation.Counterpart.RefuseName, negotiation.Name);
          state = ParserState.Data;
          return;

        // Remembers which option the parameters belong to and clears any IS or SEND byte kept from
        // an earlier subnegotiation.
        case ParserState.Subnegotiation:
          subnegotiated = GetOption(b);
          command = 0xFF;
          state = ParserState.SubnegotiationData;
          break;

        // Only the first IS or SEND byte is kept; any other parameter byte is skipped.
        case ParserState.SubnegotiationData:
          switch(b) {
          case Is:
          case Send:
            if(command == 0xFF) {
              command = b;
            }
            break;
          case Iac:
            state = ParserState.SubnegotiationIac;
            break;
          }
          break;

        // IAC SE ends the subnegotiation and IAC IAC is an escaped 255 within it; any other byte
        // is logged and parsing returns to Data.
        case ParserState.SubnegotiationIac:
          switch(b) {
          case Se:
            state = ParserState.Data;
            break;
          case Iac:
            state = ParserState.SubnegotiationData;
            break;
          default:
            WriteTrace(TraceEventType.Error, TraceCategory.Assert,
              "Unexpected byte ({0:X2}) received during option subnegotiation.", b);
            state = ParserState.Data;
            break;
          }
          break;

        default:
          throw new InvalidOperationException();
        }

        // State is Data here only when a subnegotiation has just ended. A SEND is answered on the
        // WILL side, so IAC SB 24 SEND IAC SE gets IAC SB 24 IS followed by the terminal type and
        // IAC SE.
        if(state == ParserState.Data) {
          if(command == Send) {
            SendSubnegotiation(subnegotiated.WillSide);
          }
          return;
        }
      }
    }

    /// <summary>
    /// From None or Refused the server is asking, so the agreeing verb is sent, for example IAC DO
    /// code for the DO side. From Requested the message answers this client's own request and needs
    /// no reply, which keeps the two sides from echoing each other. From Accepted nothing is sent
    /// either.
    /// </summary>
    private void AcceptOption(OptionNegotiation negotiation) {
      switch(negotiation.State) {
      case OptionState.None:
      case OptionState.Refused:
        NegotiationBuffer[1] = negotiation.AcceptCommand;
        NegotiationBuffer[2] = negotiation.Code;
        WriteTrace(TraceEventType.Verbose, TraceCategory.Assert, "Accepting {0} option request for: {1}.",
          negotiation.Counterpart.AcceptName, negotiation.Name);
        SendData(NegotiationBuffer, 0, 3, SocketFlags.None);
        break;
      case OptionState.Requested:
        WriteTrace(TraceEventType.Verbose, TraceCategory.Assert, "Received {0} option acknowledge for: {1}.",
          negotiation.Counterpart.AcceptName, negotiation.Name);
        break;
      }
      negotiation.State = OptionState.Accepted;
    }

    /// <summary>
    /// Sends the refusing verb whatever the current state and marks this side Refused.
    /// </summary>
    private void RefuseOption(OptionNegotiation negotiation) {
      NegotiationBuffer[1] = negotiation.RefuseCommand;
      NegotiationBuffer[2] = negotiation.Code;
      WriteTrace(TraceEventType.Verbose, TraceCategory.Assert, "Refusing {0} option request for: {1}.",
        negotiation.Counterpart.AcceptName, negotiation.Name);
      SendData(NegotiationBuffer, 0, 3, SocketFlags.None);
      negotiation.State = OptionState.Refused;
    }

    /// <summary>
    /// Sends a request only from None or Refused; a request that is pending or already accepted is
    /// not repeated.
    /// </summary>
    private void RequestOption(OptionNegotiation negotiation) {
      switch(negotiation.State) {
      case OptionState.None:
      case OptionState.Refused:
        break;
      default:
        return;
      }

      NegotiationBuffer[1] = negotiation.AcceptCommand;
      NegotiationBuffer[2] = negotiation.Code;
      WriteTrace(TraceEventType.Verbose, TraceCategory.Assert, "Requesting {0} option for: {1}.",
        negotiation.AcceptName, negotiation.Name);
      SendData(NegotiationBuffer, 0, 3, SocketFlags.None);
      negotiation.State = OptionState.Requested;
    }

    /// <summary>
    /// Builds IAC SB code, the parameters and IAC SE in the shared buffer and sends it. Terminal
    /// type and speed carry the IS byte, but window size does not. Other option codes send nothing.
    /// </summary>
    private void SendSubnegotiation(OptionNegotiation negotiation, params object[] args) {
      int length;
      switch(negotiation.Code) {
      case OptionTerminalType:
        NegotiationBuffer[1] = Sb;
        NegotiationBuffer[2] = negotiation.Code;
        NegotiationBuffer[3] = Is;
        // After the 4-byte header and 2-byte trailer, the 64-byte buffer leaves room for a
        // terminal type of at most 58 ASCII bytes.
        length = 4;
        string type = WriteTerminalType(NegotiationBuffer, ref length, false);
        NegotiationBuffer[length++] = Iac;
        NegotiationBuffer[length++] = Se;
        WriteTrace(TraceEventType.Verbose, TraceCategory.Assert, "Sending Terminal Type IS Subnegotiation ({0}).", type);
        SendData(NegotiationBuffer, 0, length, SocketFlags.None);
        return;

      case OptionWindowSize:
        NegotiationBuffer[1] = Sb;
        NegotiationBuffer[2] = negotiation.Code;
        length = 3;
        // For 80x25 the full message is FF FA 1F 00 50 00 19 FF F0, nine bytes.
        string size = WriteWindowSize(NegotiationBuffer, ref length, false);
        NegotiationBuffer[length++] = Iac;
        NegotiationBuffer[length++] = Se;
        WriteTrace(TraceEventType.Verbose, TraceCategory.Assert, "Sending Subnegotiation About Window Size ({0}).", size);
        SendData(NegotiationBuffer, 0, length, SocketFlags.None);
        return;

      case OptionTerminalSpeed:
        NegotiationBuffer[1] = Sb;
        NegotiationBuffer[2] = negotiation.Code;
        NegotiationBuffer[3] = Is;
        length = 4;
        string speed = WriteTerminalSpeed(NegotiationBuffer, ref length, false);
        NegotiationBuffer[length++] = Iac;
        NegotiationBuffer[length++] = Se;
        WriteTrace(TraceEventType.Verbose, TraceCategory.Assert, "Sending Terminal Speed IS Subnegotiation ({0}).", speed);
        SendData(NegotiationBuffer, 0, length, SocketFlags.None);
        return;
      }
    }

    /// <summary>
    /// Writes columns and then rows as 16-bit big-endian values, so 300 columns become 01 2C. Each
    /// byte passes through AdvanceEscaped, so a byte of 255, as in 255 columns (00 FF), is doubled.
    /// </summary>
    private string WriteWindowSize(byte[] buffer, ref int index, bool escapeSe) {
      buffer[index] = (byte)((columns >> 8) & 0xFF);
      AdvanceEscaped(buffer, ref index, escapeSe);
      buffer[index] = (byte)(columns & 0xFF);
      AdvanceEscaped(buffer, ref index, escapeSe);
      buffer[index] = (byte)((rows >> 8) & 0xFF);
      AdvanceEscaped(buffer, ref index, escapeSe);
      buffer[index] = (byte)(rows & 0xFF);
      AdvanceEscaped(buffer, ref index, escapeSe);
      return string.Format("{0}x{1}", columns, rows);
    }

    /// <summary>
    /// The byte at index is already written. If it is IAC, a second IAC is written after it, and
    /// with escapeSe the same is done for SE; index then moves past both. For example, 255 at index
    /// 3 leaves FF FF at indexes 3 and 4 and index at 5.
    /// </summary>
    private void AdvanceEscaped(byte[] buffer, ref int index, bool escapeSe) {
      if(buffer[index] == Iac) {
        buffer[++index] = Iac;
      }
      if(escapeSe && buffer[index] == Se) {
        buffer[++index] = Se;
      }
      index++;
    }

    /// <summary>
    /// Copies the terminal type as ASCII with no escaping; characters outside ASCII become '?'
    /// under Encoding.ASCII.
    /// </summary>
    private string WriteTerminalType(byte[] buffer, ref int index, bool escapeSe) {
      byte[] bytes = Encoding.ASCII.GetBytes(terminalType);
      Array.Copy(bytes, 0, buffer, index, bytes.Length);
      index += bytes.Length;
      return terminalType;
    }

    /// <summary>
    /// The text is always "38400,38400" from the two speed constants.
    /// </summary>
    private string WriteTerminalSpeed(byte[] buffer, ref int index, bool escapeSe) {
      string speed = string.Format("{0},{1}", TransmitSpeed, ReceiveSpeed);
      byte[] bytes = Encoding.ASCII.GetBytes(speed);
      Array.Copy(bytes, 0, buffer, index, bytes.Length);
      index += bytes.Length;
      return speed;
    }

    /// <summary>
    /// Creates the option on first lookup and stores it under its code, so later lookups return the
    /// same object and its negotiation state.
    /// </summary>
    private TelnetOption GetOption(byte code) {
      TelnetOption option = (TelnetOption)options[code];
      if(option == null) {
        option = new TelnetOption(code);
        options[code] = option;
      }
      return option;
    }
  }
}
