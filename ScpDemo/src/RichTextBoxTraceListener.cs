using System.Diagnostics;
using System.Windows.Forms;

namespace ScpDemo
{
    /// <summary>
    /// Writes each trace line at the end of a log box, from any thread.
    /// </summary>
    public class RichTextBoxTraceListener : TraceListener
    {
        private readonly RichTextBox _box;

        public RichTextBoxTraceListener(RichTextBox box)
        {
            _box = box;
        }

        public override void Write(string message)
        {
            if (_box.IsDisposed)
                return;
            if (_box.InvokeRequired)
                _box.BeginInvoke(new MethodInvoker(() => _box.AppendText(message)));
            else
                _box.AppendText(message);
        }

        public override void WriteLine(string message)
        {
            Write(message + "\n");
        }
    }
}
