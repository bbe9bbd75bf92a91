using System;

namespace ComponentPro.IO
{
    /// <summary>
    /// The progress of a transfer: of the current file (Percentage) and of the whole call (TotalPercentage).
    /// </summary>
    public class FileSystemProgressEventArgs : EventArgs
    {
        internal FileSystemProgressEventArgs(TransferState state, double percentage, double totalPercentage)
        {
            State = state;
            Percentage = percentage;
            TotalPercentage = totalPercentage;
        }

        public TransferState State { get; private set; }
        public double Percentage { get; private set; }
        public double TotalPercentage { get; private set; }
    }

    /// <summary>The stage of a transfer.</summary>
    public enum TransferState
    {
        Transferring,
        TransferringResume,
        Transferred,
        TransferredResume
    }
}
