/*
 * Runs the Windows Forms message loop with a Main form as the program's window.
 */
using System;
using System.Windows.Forms;

namespace ScpDemo
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Main());
        }
    }
}
