using System;

namespace ComponentPro.Licensing.Ssh
{
    /// <summary>
    /// The exception the SSH window forms catch around their components' set-up.
    /// </summary>
    public class UltimateLicenseException : Exception
    {
        public UltimateLicenseException(string message) : base(message)
        {
        }
    }
}

namespace ComponentPro.Licensing.Sftp
{
    /// <summary>
    /// The exception the SCP window form catches around its components' set-up.
    /// </summary>
    public class UltimateLicenseException : Exception
    {
        public UltimateLicenseException(string message) : base(message)
        {
        }
    }
}
