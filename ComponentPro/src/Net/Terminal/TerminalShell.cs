using System;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ComponentPro.Shell;

namespace ComponentPro.Net.Terminal
{
    /// <summary>
    /// A shell session for sending commands and reading their output as text, over a terminal
    /// channel (SSH or telnet).
    /// </summary>
    public class TerminalShell
    {
        /// <summary>How long the shell must stay quiet at its prompt before ReadToEnd returns (ms).</summary>
        private const int QuietTime = 300;

        private static readonly Regex Prompt = new Regex(@"[$#>%] ?\z");
        private static readonly Regex Escape = new Regex(@"\x1b(\[([\x30-\x3f]*)([\x20-\x2f]*)([\x40-\x7e])|\][^\x07\x1b]*(\x07|\x1b\\)|[\x20-\x2f]*[\x30-\x7e])|\x00");

        private readonly TerminalChannel _channel;
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
        private string _lastCommand;

        /// <param name="channel">The channel to the remote shell.</param>
        /// <param name="client">The client the shell belongs to.</param>
        internal TerminalShell(TerminalChannel channel, object client)
        {
            _channel = channel;
            Timeout = 30000;
        }

        internal TerminalChannel Channel
        {
            get { return _channel; }
        }

        /// <summary>
        /// The longest time in milliseconds that ReadToEnd waits for the shell's prompt; 0 or less waits
        /// without limit.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Sends a command line: the command and a new line.
        /// </summary>
        public void WriteCommand(string command)
        {
            if (command == null)
                throw new ArgumentNullException("command");
            byte[] data = Encoding.UTF8.GetBytes(command + "\n");
            _channel.Write(data, 0, data.Length);
            _lastCommand = command;
        }

        /// <summary>
        /// Reads the shell's output until it is quiet at its prompt, or until Timeout, and returns it as
        /// text: terminal control sequences removed (one that clears the screen becomes a form feed),
        /// lines ending in "\n", without the echoed line of the last command (with the echo off, the shell
        /// still sends its new line) and without the prompt. Returns null
        /// once the shell has ended and nothing is left to read.
        /// </summary>
        public string ReadToEnd()
        {
            StringBuilder received = new StringBuilder();
            byte[] buffer = new byte[4096];
            char[] chars = new char[4096];
            int start = Environment.TickCount;
            bool closed = false;
            bool atPrompt = false;

            while (true)
            {
                int wait = Timeout > 0 ? Timeout - (Environment.TickCount - start) : int.MaxValue;
                if (wait <= 0)
                    break;
                if (atPrompt)
                    wait = Math.Min(wait, QuietTime);

                PollResult result = _channel.Poll(Math.Min(wait, 1000) * 1000);
                if (result == PollResult.Closed)
                {
                    closed = true;
                    break;
                }
                if (result == PollResult.Timeout)
                {
                    if (atPrompt && wait <= QuietTime)
                        break;
                    continue;
                }

                int read = _channel.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    closed = true;
                    break;
                }
                received.Append(chars, 0, _decoder.GetChars(buffer, 0, read, chars, 0));
                atPrompt = Prompt.IsMatch(ToText(received.ToString()));
            }

            if (closed && received.Length == 0)
                return null;

            string text = ToText(received.ToString());
            if (_lastCommand != null && (text.StartsWith(_lastCommand + "\n") || text.StartsWith("\n")))
                text = text.Substring(text.IndexOf('\n') + 1);
            if (atPrompt)
                text = text.Substring(0, text.LastIndexOfAny(new char[] { '\n', '\f' }) + 1);
            _lastCommand = null;
            return text;
        }

        /// <summary>
        /// Terminal output as plain text: control sequences dropped, a screen clear (CSI J or 2J) as a
        /// form feed, CR LF as LF and other CRs dropped.
        /// </summary>
        private static string ToText(string output)
        {
            string text = Escape.Replace(output, delegate (Match m)
            {
                return m.Groups[4].Value == "J" && m.Groups[2].Value != "1" && m.Groups[2].Value != "3" ? "\f" : "";
            });
            return text.Replace("\r\n", "\n").Replace("\r", "");
        }

        #region Async methods

        /// <summary>
        /// Occurs when a WriteCommandAsync call has completed.
        /// </summary>
        public event AsyncCompletedEventHandler WriteCommandCompleted;

        protected virtual void OnWriteCommandCompleted(object sender, AsyncCompletedEventArgs e)
        {
            AsyncCompletedEventHandler handler = WriteCommandCompleted;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>
        /// Sends a command line on a worker thread and raises WriteCommandCompleted when it is sent.
        /// </summary>
        public Task WriteCommandAsync(string command)
        {
            if (command == null)
                throw new ArgumentNullException("command");
            return AsyncMethodRunner.Start(this, OnWriteCommandCompleted, null, ExecuteAsyncMethod, 0, new object[] { command });
        }

        private static object ExecuteAsyncMethod(object instance, AsyncOperation asyncOperation, int methodId, params object[] args)
        {
            ((TerminalShell)instance).WriteCommand((string)args[0]);
            return null;
        }

        #endregion
    }
}
