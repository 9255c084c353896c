// Stand-in for the WinSCP .NET assembly, which drives WinSCP.exe, a Windows program: only the
// members that SftpFtpHelper calls.
using System.Collections.Generic;

namespace WinSCP
{
    public enum Protocol
    {
        Sftp,
        Ftp,
    }

    public sealed class SessionOptions
    {
        internal readonly Dictionary<string, string> RawSettings = new Dictionary<string, string>();

        public Protocol Protocol { get; set; }
        public string HostName { get; set; }
        public int PortNumber { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>The SHA-256 fingerprint that Session.Open requires of an SFTP server's host key.</summary>
        public string SshHostKeyFingerprint { get; set; }

        /// <summary>
        /// Keeps a raw setting. ProxyMethod 2 sends every connection through the SOCKS5 proxy at
        /// ProxyHost and ProxyPort, logging in with ProxyUserName and ProxyPassword.
        /// </summary>
        public void AddRawSettings(string setting, string value)
        {
            RawSettings[setting] = value;
        }

        internal bool UsesSocks5Proxy
        {
            get { return RawSettings.TryGetValue("ProxyMethod", out string method) && method == "2"; }
        }
    }
}
