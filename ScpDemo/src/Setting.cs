using System.Windows.Forms;
using SshShellTelnetSamples;

namespace ScpDemo
{
    /// <summary>
    /// The Settings dialog: edits the time-out and the reconnection settings. OK stores them in the
    /// SettingInfo; Cancel leaves it.
    /// </summary>
    public class Setting : Form
    {
        public Setting(SettingInfo settings)
        {
            var nudTimeout = Dialog.AddField(this, "Timeout (seconds):", new NumericUpDown { Minimum = 1, Maximum = 3600, Value = settings.Timeout });
            var nudRetries = Dialog.AddField(this, "Reconnection retries:", new NumericUpDown { Maximum = 100, Value = settings.ReconnectionMaxRetries });
            var nudDelay = Dialog.AddField(this, "Retry delay (ms):", new NumericUpDown { Maximum = 600000, Increment = 1000, Value = settings.ReconnectionFailureDelay });
            Dialog.AddButtons(this, "Settings", delegate
            {
                settings.Timeout = (int)nudTimeout.Value;
                settings.ReconnectionMaxRetries = (int)nudRetries.Value;
                settings.ReconnectionFailureDelay = (int)nudDelay.Value;
            });
        }
    }
}
