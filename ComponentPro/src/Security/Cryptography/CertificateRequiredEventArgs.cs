using System;
using System.Security.Cryptography.X509Certificates;

namespace ComponentPro.Security.Cryptography
{
    /// <summary>Asks for the client certificates to offer the server; null offers none.</summary>
    public class CertificateRequiredEventArgs : EventArgs
    {
        internal CertificateRequiredEventArgs()
        {
        }

        public X509Certificate2Collection Certificates { get; set; }
    }
}
