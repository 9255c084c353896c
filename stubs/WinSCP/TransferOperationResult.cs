// Stand-in for the WinSCP .NET assembly, which drives WinSCP.exe, a Windows program: only the
// members that SftpFtpHelper calls.
using System;

namespace WinSCP
{
    public enum TransferMode
    {
        /// <summary>The bytes go unchanged, the only mode that both transfers here use.</summary>
        Binary,
    }

    public sealed class TransferOptions
    {
        public TransferMode TransferMode { get; set; }
    }

    public sealed class TransferOperationResult
    {
        internal Exception Failure { get; set; }

        /// <summary>Throws the error of a transfer that failed.</summary>
        public void Check()
        {
            if (Failure != null) throw Failure;
        }
    }
}
