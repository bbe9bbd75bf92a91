using System;

namespace ComponentPro.Net
{
    /// <summary>
    /// The exception thrown when a telnet connection fails.
    /// </summary>
    public class TelnetException : Exception
    {
        public TelnetException(string message) : base(message)
        {
        }

        public TelnetException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
