/*
 * Base user control whose virtual UpdateData and Reset do nothing unless a subclass overrides
 * them.
 */
using System.Windows.Forms;

namespace SshShellTelnetSamples.Pages
{
    class BasePage : System.Windows.Forms.UserControl
    {
        public virtual void UpdateData(bool updateUi)
        {
        }

        public virtual void Reset() 
        {
        }
    }
}
