// Stand-in for the WinSCP .NET assembly, which drives WinSCP.exe, a Windows program: only the
// members that SftpFtpHelper calls.
using System;
using System.Collections.Generic;

namespace WinSCP
{
    public sealed class RemoteDirectoryInfo
    {
        public List<RemoteFileInfo> Files { get; internal set; }
    }

    public sealed class RemoteFileInfo
    {
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public bool IsDirectory { get; internal set; }
        public long Length { get; internal set; }
        public DateTime LastWriteTime { get; internal set; }
    }
}
