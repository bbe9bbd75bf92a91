/*
 * Starts the RemoteExec window on a single-threaded apartment UI thread.
 */
using System;
using System.Windows.Forms;

namespace SshShellTelnetSamples
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new RemoteExec());
        }
    }
}
