/*
 * Turns the result of a TLS server-certificate check into an event argument. The constructor puts
 * the server certificate first, then the rest of the chain. It folds the policy errors and every
 * chain status into one set of flag bits, and keeps in ErrorCode the raw flags that have no bit.
 * The handler then answers through Accept and AddToTrustedRoot.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace ComponentPro.Security.Certificates
{
    /// <summary>
    /// The server's certificate and what its validation found. Set Accept to accept it, or
    /// AddToTrustedRoot to add it to the current user's trusted roots and accept it.
    /// </summary>
    public class CertificateReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// The chain must not be null, because its elements and statuses are read directly.
        /// </summary>
        internal CertificateReceivedEventArgs(X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            ServerCertificates = new X509Certificate2Collection(new X509Certificate2(certificate));
            // Chain elements with the server certificate's thumbprint are skipped so it appears
            // once: a chain of server, intermediate and root gives that same list of three.
            foreach (X509ChainElement element in chain.ChainElements)
                if (element.Certificate.Thumbprint != ServerCertificates[0].Thumbprint)
                    ServerCertificates.Add(element.Certificate);

            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                Status |= CertificateVerificationStatus.EvthrWrongHost;
            // Each status ORs in its bit, so several problems add up; with none, Status stays 0.
            foreach (X509ChainStatus status in chain.ChainStatus)
            {
                switch (status.Status)
                {
                    case X509ChainStatusFlags.NoError:
                        break;
                    case X509ChainStatusFlags.NotTimeValid:
                        Status |= CertificateVerificationStatus.EvthrNotTimeValid;
                        break;
                    case X509ChainStatusFlags.Revoked:
                        Status |= CertificateVerificationStatus.EvthrRevoked;
                        break;
                    case X509ChainStatusFlags.UntrustedRoot:
                        Status |= CertificateVerificationStatus.EvthrUnknownCa;
                        break;
                    case X509ChainStatusFlags.ExplicitDistrust:
                        Status |= CertificateVerificationStatus.EvthrUntrusted;
                        break;
                    case X509ChainStatusFlags.PartialChain:
                        Status |= CertificateVerificationStatus.EvthrUnknown;
                        break;
                    case X509ChainStatusFlags.NotSignatureValid:
                    case X509ChainStatusFlags.InvalidExtension:
                    case X509ChainStatusFlags.InvalidBasicConstraints:
                        Status |= CertificateVerificationStatus.EvthrBadFormat;
                        break;
                    // Any other flag, such as RevocationStatusUnknown, sets EvthrGeneric and is
                    // kept in ErrorCode, ORed with any other flags that fell here.
                    default:
                        Status |= CertificateVerificationStatus.EvthrGeneric;
                        ErrorCode |= (int)status.Status;
                        break;
                }
            }
        }

        /// <summary>The server's certificate first, then the rest of its chain.</summary>
        public X509Certificate2Collection ServerCertificates { get; private set; }
        public CertificateVerificationStatus Status { get; private set; }
        /// <summary>The chain status flags behind EvthrGeneric.</summary>
        public int ErrorCode { get; private set; }
        /// <summary>
        /// Both start false.
        /// </summary>
        public bool Accept { get; set; }
        public bool AddToTrustedRoot { get; set; }
    }

    /// <summary>What is wrong with a server's certificate; 0 when nothing is.</summary>
    [Flags]
    public enum CertificateVerificationStatus
    {
        /// <summary>
        /// Each value is its own bit: an expired certificate for the wrong host gives 1 | 64 = 65.
        /// </summary>
        EvthrNotTimeValid = 1,
        EvthrRevoked = 2,
        EvthrUnknownCa = 4,
        EvthrUntrusted = 8,
        EvthrUnknown = 16,
        EvthrBadFormat = 32,
        EvthrWrongHost = 64,
        EvthrGeneric = 128
    }
}
