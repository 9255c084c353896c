/*
 * Holds one remote entry: a directory (name, converted path) or a file (name, original and
 * converted paths, size). Instances are serialized to JSON.
 */
using System;

namespace SFTP_FTP_Demo.Helper
{
    public class SftpFtpFileInfo
    {
        public bool IsDirectory { get; set; }

        public string DirectoryName { get; set; }

        public string DirectoryFullName { get; set; }

        public string FileName { get; set; }

        public string FileFullName { get; set; }

        public long FileSize { get; set; }

        public DateTime LastWriteTime { get; set; }

        public string SftFtpFileFullName { get; set; }
    }
}
