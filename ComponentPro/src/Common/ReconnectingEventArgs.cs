using System;

namespace ComponentPro.Common
{
    /// <summary>
    /// Raised before each try to connect again after the connection was lost.
    /// </summary>
    public class ReconnectingEventArgs : EventArgs
    {
    }
}
