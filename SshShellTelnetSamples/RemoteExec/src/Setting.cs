using System.Windows.Forms;

namespace SshShellTelnetSamples
{
    /// <summary>
    /// The Settings dialog: edits the time-out. OK stores it in the SettingInfo; Cancel leaves it.
    /// </summary>
    public class Setting : Form
    {
        public Setting(SettingInfo settings)
        {
            var nudTimeout = Dialog.AddField(this, "Timeout (seconds):", new NumericUpDown { Minimum = 1, Maximum = 3600, Value = settings.Timeout });
            Dialog.AddButtons(this, "Settings", delegate { settings.Timeout = (int)nudTimeout.Value; });
        }
    }
}
