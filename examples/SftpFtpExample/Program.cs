/*
 * Command-line driver for SftpFtpHelper. It takes an optional "proxy" word from anywhere in the
 * arguments and connects through ConnectTest with settings read from environment variables. It
 * then runs list, upload, download or delete on the returned connection id. The exit code is 0
 * when the operation returned true, 1 when it returned false and 2 for bad usage. For list, it
 * prints list.txt, read from the folder of the helper's assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SFTP_FTP_Demo.Helper;

namespace SftpFtpExample
{
    /// <summary>
    /// Connects with ConnectTest, then runs the operation that the command line names. The server
    /// settings come from the environment, as tests/servers.env names them.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var a = new List<string>(args);
            // List.Remove drops only the first "proxy", so its position doesn't matter; "sftp list
            // proxy" leaves ["sftp", "list"], which still passes the count check below.
            bool needProxy = a.Remove("proxy");
            if (a.Count < 2 || (a[0] != "sftp" && a[0] != "ftp"))
            {
                Console.Error.WriteLine("usage: SftpFtpExample sftp|ftp [proxy] list [EXCLUDE] | upload LOCALFILE REMOTEFOLDER | download REMOTEFILE LOCALPATH | delete REMOTEFILE");
                return 2;
            }
            bool isSftp = a[0] == "sftp";
            // Setting turns an unset variable into "", so int.Parse throws when a port is missing,
            // and PROXY_PORT must be numeric even when no proxy is requested.
            int connId = SftpFtpHelper.ConnectTest(isSftp, Setting("SERVER_HOST"), int.Parse(Setting(isSftp ? "SFTP_PORT" : "FTP_PORT")),
                Setting("LOGIN_USER"), Setting("LOGIN_PASSWORD"), needProxy, Setting("PROXY_HOST"), int.Parse(Setting("PROXY_PORT")),
                Setting("PROXY_USER"), Setting("PROXY_PASSWORD"));
            // The id is printed even when the connect failed, and the operation still runs on it
            // and reports its own result.
            Console.WriteLine("ConnectTest: " + connId);
            bool ok;
            switch (a[1])
            {
                case "list":
                    ok = SftpFtpHelper.GetFileFolderInfo(connId, a.Count > 2 ? a[2] : "");
                    if (ok) Console.WriteLine(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(SftpFtpHelper).Assembly.Location), "list.txt")));
                    break;
                case "upload": ok = SftpFtpHelper.UploadFile(connId, a[2], a[3]); break;
                case "download": ok = SftpFtpHelper.DownLoadFile(connId, a[2], a[3]); break;
                case "delete": ok = SftpFtpHelper.DeleteFile(connId, a[2]); break;
                default: Console.Error.WriteLine("unknown operation " + a[1]); return 2;
            }
            Console.WriteLine(a[1] + ": " + ok);
            return ok ? 0 : 1;
        }

        private static string Setting(string name)
        {
            return Environment.GetEnvironmentVariable(name) ?? "";
        }
    }
}
