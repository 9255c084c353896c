// Stand-in for the WinSCP .NET assembly, which drives WinSCP.exe, a Windows program: only the
// members that SftpFtpHelper calls. SFTP goes through SSH.NET, FTP through FluentFTP.
using System;
using System.IO;
using System.Linq;
using System.Net;
using FluentFTP;
using FluentFTP.Proxy.SyncProxy;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace WinSCP
{
    /// <summary>
    /// One SFTP or FTP connection. Failures throw. Calls are serialised, so parallel workers may
    /// share one session.
    /// </summary>
    public sealed class Session : IDisposable
    {
        private readonly object _sync = new object();
        private SftpClient _sftp;
        private FtpClient _ftp;

        /// <summary>Kept for the caller; there is no WinSCP.exe whose version could be checked.</summary>
        public bool DisableVersionCheck { get; set; }

        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>Returns the SFTP server's host-key fingerprint without logging in.</summary>
        public string ScanFingerprint(SessionOptions sessionOptions, string algorithm)
        {
            // WinSCP also accepts "MD5" here; this stub scans only SHA-256 and throws for any
            // other algorithm.
            if (algorithm != "SHA-256") throw new NotSupportedException("Only SHA-256 fingerprints are scanned.");
            string fingerprint = null;
            using (var client = new SftpClient(CreateConnectionInfo(sessionOptions)))
            {
                client.HostKeyReceived += (sender, e) =>
                {
                    fingerprint = Fingerprint(e);
                    e.CanTrust = false;
                };
                try
                {
                    client.Connect();
                }
                catch (SshConnectionException) when (fingerprint != null)
                {
                    // Refusing the key ends the connection before the login.
                }
            }
            return fingerprint;
        }

        /// <summary>Logs in. An SFTP server must present the host key of SshHostKeyFingerprint.</summary>
        public void Open(SessionOptions sessionOptions)
        {
            lock (_sync)
            {
                if (sessionOptions.Protocol == Protocol.Sftp)
                {
                    _sftp = new SftpClient(CreateConnectionInfo(sessionOptions)) { OperationTimeout = Timeout };
                    _sftp.HostKeyReceived += (sender, e) => e.CanTrust = Fingerprint(e) == sessionOptions.SshHostKeyFingerprint;
                    _sftp.Connect();
                    return;
                }
                var login = new NetworkCredential(sessionOptions.UserName, sessionOptions.Password);
                if (sessionOptions.UsesSocks5Proxy)
                {
                    _ftp = new FtpClientSocks5Proxy(new FtpProxyProfile
                    {
                        ProxyHost = sessionOptions.RawSettings["ProxyHost"],
                        ProxyPort = int.Parse(sessionOptions.RawSettings["ProxyPort"]),
                        ProxyCredentials = new NetworkCredential(sessionOptions.RawSettings["ProxyUserName"], sessionOptions.RawSettings["ProxyPassword"]),
                        FtpHost = sessionOptions.HostName,
                        FtpPort = sessionOptions.PortNumber,
                        FtpCredentials = login,
                    });
                }
                else
                {
                    _ftp = new FtpClient(sessionOptions.HostName, login, sessionOptions.PortNumber);
                }
                _ftp.Config.ConnectTimeout = _ftp.Config.ReadTimeout = (int)Timeout.TotalMilliseconds;
                _ftp.Connect();
            }
        }

        /// <summary>Lists a remote folder, with "." and ".." first where the server lists them.</summary>
        public RemoteDirectoryInfo ListDirectory(string path)
        {
            lock (_sync)
            {
                var files = _sftp != null
                    ? _sftp.ListDirectory(path).Select(f => new RemoteFileInfo { Name = f.Name, FullName = f.FullName, IsDirectory = f.IsDirectory, Length = f.Length, LastWriteTime = f.LastWriteTime })
                    : _ftp.GetListing(path).Select(f => new RemoteFileInfo { Name = f.Name, FullName = f.FullName, IsDirectory = f.Type == FtpObjectType.Directory, Length = f.Size, LastWriteTime = f.Modified });
                return new RemoteDirectoryInfo { Files = files.OrderBy(f => f.Name == "." || f.Name == ".." ? 0 : 1).ToList() };
            }
        }

        /// <summary>True when a remote file or folder of that path exists.</summary>
        public bool FileExists(string path)
        {
            lock (_sync)
            {
                return _sftp != null ? _sftp.Exists(path) : _ftp.FileExists(path) || _ftp.DirectoryExists(path);
            }
        }

        public void CreateDirectory(string path)
        {
            lock (_sync)
            {
                if (_sftp != null) _sftp.CreateDirectory(path);
                else _ftp.CreateDirectory(path);
            }
        }

        public void RemoveFile(string path)
        {
            lock (_sync)
            {
                if (_sftp != null) _sftp.DeleteFile(path);
                else _ftp.DeleteFile(path);
            }
        }

        /// <summary>
        /// Downloads one remote file to a local file path, or into a local folder when the path
        /// ends with a separator; with remove, the remote file is deleted afterwards.
        /// </summary>
        public TransferOperationResult GetFiles(string remotePath, string localPath, bool remove)
        {
            // WinSCP takes remotePath as a mask and transfers every match, while this stub opens
            // it as exactly one file name; the folder case here tests the platform separator, '/'
            // on Linux, where WinSCP expects a backslash.
            if (localPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                localPath = Path.Combine(localPath, remotePath.Substring(remotePath.LastIndexOf('/') + 1));
            return Transfer(() =>
            {
                if (_sftp != null)
                {
                    using (Stream remote = _sftp.OpenRead(remotePath))
                    using (Stream local = File.Create(localPath))
                        remote.CopyTo(local);
                }
                else if (_ftp.DownloadFile(localPath, remotePath) != FtpStatus.Success)
                {
                    throw new IOException("Download of " + remotePath + " failed.");
                }
                if (remove) RemoveFile(remotePath);
            });
        }

        /// <summary>
        /// Uploads one local file to a remote file path, overwriting it; with remove, the local
        /// file is deleted afterwards.
        /// </summary>
        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove, TransferOptions options)
        {
            // The options argument is ignored, and remotePath is always taken as the target file;
            // WinSCP instead puts the file into the folder when remotePath ends with a slash.
            return Transfer(() =>
            {
                if (_sftp != null)
                {
                    using (Stream local = File.OpenRead(localPath))
                        _sftp.UploadFile(local, remotePath, true);
                }
                else if (_ftp.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite) != FtpStatus.Success)
                {
                    throw new IOException("Upload to " + remotePath + " failed.");
                }
                if (remove) File.Delete(localPath);
            });
        }

        public void Close()
        {
            lock (_sync)
            {
                _sftp?.Disconnect();
                _ftp?.Disconnect();
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _sftp?.Dispose();
                _ftp?.Dispose();
            }
        }

        private TransferOperationResult Transfer(Action transfer)
        {
            var result = new TransferOperationResult();
            lock (_sync)
            {
                try
                {
                    transfer();
                }
                catch (Exception e)
                {
                    result.Failure = e;
                }
            }
            return result;
        }

        private ConnectionInfo CreateConnectionInfo(SessionOptions sessionOptions)
        {
            var password = new PasswordAuthenticationMethod(sessionOptions.UserName, sessionOptions.Password);
            ConnectionInfo info = sessionOptions.UsesSocks5Proxy
                ? new ConnectionInfo(sessionOptions.HostName, sessionOptions.PortNumber, sessionOptions.UserName, ProxyTypes.Socks5,
                    sessionOptions.RawSettings["ProxyHost"], int.Parse(sessionOptions.RawSettings["ProxyPort"]),
                    sessionOptions.RawSettings["ProxyUserName"], sessionOptions.RawSettings["ProxyPassword"], password)
                : new ConnectionInfo(sessionOptions.HostName, sessionOptions.PortNumber, sessionOptions.UserName, password);
            info.Timeout = Timeout;
            return info;
        }

        private static string Fingerprint(HostKeyEventArgs e)
        {
            return e.HostKeyName + " " + e.KeyLength + " " + e.FingerPrintSHA256;
        }
    }
}
