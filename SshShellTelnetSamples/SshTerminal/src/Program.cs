using System;
using System.Text;
using System.Windows.Forms;

namespace SshShellTelnetSamples
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // The Settings dialog lists code pages the runtime may not hold by itself.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Application.Run(new Main());
        }
    }
}
