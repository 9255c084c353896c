/*
 * Integration tests for SftpFtpHelper against live SFTP and FTP servers whose settings are read
 * from servers.env in the working folder. ConnectTest returns a connection id of at least 0, or -1
 * on failure, and the tests pass that id to the upload, download, delete and listing calls, which
 * report success as a bool. SFTP host keys are recorded in KnownHosts.xml in the working folder,
 * and the listing is read back as JSON from list.txt beside the helper's assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Xunit;

namespace SFTP_FTP_Demo.Helper.Tests
{
    /// <summary>
    /// Runs against the servers that tests/servers.sh starts. Each protocol writes under its own
    /// folder of /data.
    /// </summary>
    public class SftpFtpHelperTests
    {
        /// <summary>
        /// Only lines with '=' that don't start with '#' are kept, split at the first '=', so a
        /// value may itself contain '='; a repeated key makes ToDictionary throw, which fails the
        /// static initialiser and every test in the class.
        /// </summary>
        private static readonly Dictionary<string, string> Servers = File.ReadAllLines("servers.env")
            .Where(l => l.Contains("=") && !l.StartsWith("#"))
            .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));

        /// <summary>
        /// A null password falls back to servers.env, so a test overrides only the value it wants
        /// wrong; PROXY_PORT is parsed and the proxy settings are passed even when needProxy is
        /// false.
        /// </summary>
        private static int Connect(bool isSftp, bool needProxy = false, string password = null, string proxyPassword = null)
        {
            return SftpFtpHelper.ConnectTest(isSftp, Servers["SERVER_HOST"], int.Parse(Servers[isSftp ? "SFTP_PORT" : "FTP_PORT"]),
                Servers["LOGIN_USER"], password ?? Servers["LOGIN_PASSWORD"], needProxy, Servers["PROXY_HOST"], int.Parse(Servers["PROXY_PORT"]),
                Servers["PROXY_USER"], proxyPassword ?? Servers["PROXY_PASSWORD"]);
        }

        /// <summary>
        /// Files go into the shared temp folder under fixed names, so writing the same name again
        /// replaces the content; the upload test relies on this to send "first" and then "second".
        /// </summary>
        private static string LocalFile(string name, string text)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ConnectTest_Sftp_RecordsTheHostKeyAndRefusesAChangedOne()
        {
            // Deleting first makes this connect the one that records the key; File.Delete doesn't
            // throw when the file is absent.
            File.Delete("KnownHosts.xml");
            Assert.True(Connect(true) >= 0);
            var knownHosts = new XmlDocument();
            knownHosts.Load("KnownHosts.xml");
            // Entries are keyed by host and SFTP port joined with ':'.
            var entry = (XmlElement)knownHosts.SelectSingleNode("/KnownHosts/KnownHost[@host='" + Servers["SERVER_HOST"] + ":" + Servers["SFTP_PORT"] + "']");
            Assert.StartsWith("ssh-ed25519 ", entry.GetAttribute("fingerprint"));
            Assert.True(Connect(true) >= 0);

            // Replacing the recorded fingerprint with another ed25519 value makes the server's
            // real key look changed, so the next ConnectTest must refuse it and return -1.
            entry.SetAttribute("fingerprint", "ssh-ed25519 256 AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA");
            knownHosts.Save("KnownHosts.xml");
            Assert.Equal(-1, Connect(true));
            File.Delete("KnownHosts.xml");
        }

        [Fact]
        public void ConnectTest_Ftp_LogsInWithoutKnownHosts()
        {
            File.Delete("KnownHosts.xml");
            int first = Connect(false);
            Assert.True(first >= 0);
            // Ids are expected to rise by one per successful connection, and an FTP login must
            // never create KnownHosts.xml.
            Assert.Equal(first + 1, Connect(false));
            Assert.False(File.Exists("KnownHosts.xml"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ConnectTest_WrongPassword_ReturnsMinusOne(bool isSftp)
        {
            Assert.Equal(-1, Connect(isSftp, password: "wrong"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ConnectTest_GoesThroughTheSocks5Proxy(bool isSftp)
        {
            // A wrong proxy password must fail the whole connect with -1, which shows the proxy is
            // really in the path. The bool joins the string as True or False, so the upload goes
            // to /data/proxyTrue or /data/proxyFalse.
            Assert.Equal(-1, Connect(isSftp, needProxy: true, proxyPassword: "wrong"));
            int connId = Connect(isSftp, needProxy: true);
            Assert.True(connId >= 0);
            string folder = "/data/proxy" + isSftp;
            Assert.True(SftpFtpHelper.UploadFile(connId, LocalFile("proxy.txt", "via proxy"), folder));
            Assert.True(SftpFtpHelper.GetFileFolderInfo(connId, ""));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UploadFile_CreatesTheFoldersAndDownLoadFile_GetsTheFileBack(bool isSftp)
        {
            int connId = Connect(isSftp);
            // With isSftp true this is /data/updownTrue/new/nested, which doesn't exist yet, so
            // UploadFile must create each level; the second upload must overwrite the first file.
            string folder = "/data/updown" + isSftp + "/new/nested";
            Assert.True(SftpFtpHelper.UploadFile(connId, LocalFile("updown.txt", "first"), folder));
            Assert.True(SftpFtpHelper.UploadFile(connId, LocalFile("updown.txt", "second"), folder));

            string downloaded = Path.Combine(Path.GetTempPath(), "downloaded.txt");
            Assert.True(SftpFtpHelper.DownLoadFile(connId, folder + "/updown.txt", downloaded));
            Assert.Equal("second", File.ReadAllText(downloaded));
            // A missing remote file must give false rather than an exception.
            Assert.False(SftpFtpHelper.DownLoadFile(connId, folder + "/missing.txt", downloaded));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GetFileFolderInfo_WritesTheTreeWithoutExcludedFolders(bool isSftp)
        {
            int connId = Connect(isSftp);
            string top = "/data/list" + isSftp;
            Assert.True(SftpFtpHelper.UploadFile(connId, LocalFile("kept.txt", "12345"), top + "/a"));
            Assert.True(SftpFtpHelper.UploadFile(connId, LocalFile("hidden.txt", "x"), top + "/a/skip/b"));

            Assert.True(SftpFtpHelper.GetFileFolderInfo(connId, "skip,other"));
            string listFile = Path.Combine(Path.GetDirectoryName(typeof(SftpFtpFileInfo).Assembly.Location), "list.txt");
            var list = JsonConvert.DeserializeObject<List<SftpFtpFileInfo>>(File.ReadAllText(listFile));
            // Remote /data/listTrue/a/kept.txt must appear as data\listTrue\a\kept.txt, without
            // the leading slash and with backslashes; FileSize 5 is the byte count of "12345".
            SftpFtpFileInfo kept = list.Single(i => i.SftFtpFileFullName == top + "/a/kept.txt");
            Assert.Equal(5, kept.FileSize);
            Assert.Equal(@"data\list" + isSftp + @"\a\kept.txt", kept.FileFullName);
            Assert.Contains(list, i => i.IsDirectory && i.DirectoryFullName == @"data\list" + isSftp + @"\a");
            // Excluding "skip" must drop a/skip and everything below it, including hidden.txt in
            // a/skip/b. Folders are checked by their directory path and files by their file path,
            // and the "." and ".." entries must not be listed.
            Assert.DoesNotContain(list, i => (i.DirectoryFullName ?? i.FileFullName).Contains("skip"));
            Assert.DoesNotContain(list, i => i.DirectoryName == "." || i.DirectoryName == "..");

            // A folder that can't be listed (a GBK name, not UTF-8) fails the walk instead of being
            // left out. tests/servers.sh lays the remote tree in /srv/sftpftp-test/root.
            string gbkFolder = "/srv/sftpftp-test/root" + top + "/gbk";
            // Bash's $'...' quoting puts the two escaped bytes raw into the folder name, created
            // straight in the served tree rather than through the helper.
            Process.Start("bash", "-c \"mkdir -p " + gbkFolder + "/$'\\xd6\\xd0'\"").WaitForExit();
            try
            {
                Assert.False(SftpFtpHelper.GetFileFolderInfo(connId, "skip,other"));
            }
            finally
            {
                // The folder is removed in finally even when the assertion fails, so it can't
                // break later listings of the same tree.
                Process.Start("rm", "-rf " + gbkFolder).WaitForExit();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DeleteFile_RemovesTheFile(bool isSftp)
        {
            int connId = Connect(isSftp);
            string folder = "/data/delete" + isSftp;
            Assert.True(SftpFtpHelper.UploadFile(connId, LocalFile("gone.txt", "x"), folder));
            Assert.True(SftpFtpHelper.DeleteFile(connId, folder + "/gone.txt"));
            // The deletion is confirmed by a download of the same path now returning false.
            Assert.False(SftpFtpHelper.DownLoadFile(connId, folder + "/gone.txt", Path.Combine(Path.GetTempPath(), "gone.txt")));
        }

        [Fact]
        public void UnknownConnectionId_GivesFalse()
        {
            // This connect makes sure at least one connection exists, so the false results below
            // come from the unknown id -5 rather than from an empty set of connections.
            Assert.True(Connect(false) >= 0);
            Assert.False(SftpFtpHelper.GetFileFolderInfo(-5, ""));
            Assert.False(SftpFtpHelper.DownLoadFile(-5, "/data/x", "x"));
            Assert.False(SftpFtpHelper.UploadFile(-5, "x", "/data"));
            Assert.False(SftpFtpHelper.DeleteFile(-5, "/data/x"));
        }
    }
}
