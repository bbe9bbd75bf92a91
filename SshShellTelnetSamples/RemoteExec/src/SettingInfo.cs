namespace SshShellTelnetSamples
{
    /// <summary>
    /// The program's settings, kept between runs.
    /// </summary>
    public class SettingInfo
    {
        // The terminal window (SshTerminal) keeps its own "Timeout", in milliseconds, under the same key.
        private const string TimeoutName = "RemoteExecTimeout";

        /// <summary>
        /// Time-out in seconds for connecting, logging in and waiting for a command's output.
        /// </summary>
        public int Timeout { get; set; }

        public static SettingInfo LoadConfig()
        {
            return new SettingInfo { Timeout = Util.GetIntProperty(TimeoutName, 30) };
        }

        public void SaveConfig()
        {
            Util.SaveProperty(TimeoutName, Timeout);
        }
    }
}
