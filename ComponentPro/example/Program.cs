using System;
using System.Windows.Forms;
using ComponentPro.Net.Terminal;

namespace TelnetExample
{
    /// <summary>
    /// The host's part for the telnet terminal control: a window with the control docked in it,
    /// connected to the host and port given on the command line (TelnetExample host [port]).
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            TelnetTerminalControl terminal = new TelnetTerminalControl();
            terminal.Dock = DockStyle.Fill;
            terminal.ConnectCompleted += delegate (object sender, System.ComponentModel.AsyncCompletedEventArgs e)
            {
                if (e.Error != null)
                    MessageBox.Show(e.Error.Message, "Telnet");
            };

            Form form = new Form();
            form.Text = "Telnet " + string.Join(" ", args);
            form.ClientSize = terminal.GetSize(80, 24);
            form.Controls.Add(terminal);
            form.Load += delegate
            {
                if (args.Length > 1)
                    terminal.ConnectAsync(args[0], int.Parse(args[1]));
                else
                    terminal.ConnectAsync(args[0]);
            };
            Application.Run(form);
        }
    }
}
