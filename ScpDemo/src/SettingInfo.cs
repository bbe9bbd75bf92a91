using FtpSftpSamples;

namespace ScpDemo
{
    /// <summary>
    /// The program's settings, kept between runs.
    /// </summary>
    public class SettingInfo
    {
        /// <summary>Time-out in seconds for connecting, logging in and each step of a transfer.</summary>
        public int Timeout { get; set; }
        /// <summary>How many times a lost connection is made again.</summary>
        public int ReconnectionMaxRetries { get; set; }
        /// <summary>The wait in milliseconds before each try to connect again.</summary>
        public int ReconnectionFailureDelay { get; set; }

        public static SettingInfo LoadConfig()
        {
            return new SettingInfo
            {
                Timeout = Util.GetIntProperty("ScpTimeout", 30),
                ReconnectionMaxRetries = Util.GetIntProperty("ScpReconnectionMaxRetries", 3),
                ReconnectionFailureDelay = Util.GetIntProperty("ScpReconnectionFailureDelay", 5000)
            };
        }

        public void SaveConfig()
        {
            Util.SaveProperty("ScpTimeout", Timeout);
            Util.SaveProperty("ScpReconnectionMaxRetries", ReconnectionMaxRetries);
            Util.SaveProperty("ScpReconnectionFailureDelay", ReconnectionFailureDelay);
        }
    }
}
