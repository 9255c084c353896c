/*
 * Runs SFTP or FTP operations through WinSCP sessions that are looked up by small integer
 * connection ids. ConnectTest opens a test session and, on success, stores the connection settings
 * in the static conns dictionary under a new id. GetFileFolderInfo, DownLoadFile, UploadFile and
 * DeleteFile look up that id, rebuild the session options, open a fresh session for the call and
 * close it afterwards. For SFTP, each call first settles the host key: a fingerprint recorded in
 * KnownHosts.xml for host:port is reused, and otherwise it is scanned and appended to that file.
 * ConnectTest must succeed before any other method can find an id, and failures come back only as
 * false or -1.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using WinSCP;

namespace SFTP_FTP_Demo.Helper
{
    public static class SftpFtpHelper
    {
        /// <summary>
        /// A relative path, so it is resolved against the process's current working directory. It
        /// holds one KnownHost element per host:port, with a fingerprint attribute.
        /// </summary>
        private const string KnownHostsFile = "KnownHosts.xml";

        /// <summary>
        /// Settings for every connection that passed ConnectTest, keyed by the id it returned. It
        /// is created on the first success and stays null until then, so the other methods'
        /// ContainsKey call throws and they end in false.
        /// </summary>
        public static Dictionary<int, Info> conns { get; set; }

        /// <summary>
        /// 連線取得ConnID
        /// </summary>
        /// <returns>成功連線返回ConnId大於等於0,失敗返回-1</returns>
        public static int ConnectTest(bool isSftp, string ip, int port, string userName, string password, bool needProxy, string proxyHost, int proxyPort, string proxyUserName, string proxyPassword)
        {
            try
            {
                // Built straight from the arguments here; the other methods rebuild the same
                // options from a stored Info.
                var sessionOptions = new SessionOptions
                {
                    Protocol = isSftp ? Protocol.Sftp : Protocol.Ftp,
                    HostName = ip,
                    PortNumber = port,
                    UserName = userName,
                    Password = password,
                };

                if (needProxy)
                {
                    // Proxy configuration goes in as raw session settings, and the values are
                    // handed to the library unchanged.
                    sessionOptions.AddRawSettings("ProxyMethod", "2");
                    sessionOptions.AddRawSettings("ProxyHost", proxyHost);
                    sessionOptions.AddRawSettings("ProxyPort", proxyPort.ToString());
                    // A null proxy user name or password becomes an empty string. The reassigned
                    // values are also what gets stored in Info below, so the later methods pass
                    // non-null strings.
                    if (string.IsNullOrEmpty(proxyUserName))
                    {
                        proxyUserName = "";
                    }

                    if (string.IsNullOrEmpty(proxyPassword))
                    {
                        proxyPassword = "";
                    }
                    sessionOptions.AddRawSettings("ProxyUserName", proxyUserName);
                    sessionOptions.AddRawSettings("ProxyPassword", proxyPassword);
                }

                // SFTP needs the server's host key fingerprint before Open; FTP skips this whole
                // block.
                if (isSftp)
                {
                    // Lookup key for the known-hosts file, for example host h and port 22 give
                    // "h:22". The same host on another port is therefore recorded separately.
                    string hostPortStr = string.Format("{0}:{1}", sessionOptions.HostName, port);
                    XmlDocument knownHostsDocument = new XmlDocument();
                    // A missing file starts an in-memory document with an empty KnownHosts root.
                    // It is written to disk only when a new fingerprint is added below.
                    if (File.Exists(KnownHostsFile))
                    {
                        knownHostsDocument.Load(KnownHostsFile);
                    }
                    else
                    {
                        knownHostsDocument.AppendChild(knownHostsDocument.CreateElement("KnownHosts"));
                    }
                    // Selects the fingerprint attribute of the first KnownHost element whose host
                    // attribute equals the host:port string; null means this host:port has no
                    // entry yet.
                    XmlNode knownHostPortStorageNode = knownHostsDocument.DocumentElement.SelectSingleNode("KnownHost[@host='" + hostPortStr + "']/@fingerprint");
                    string fingerPrint = null;
                    if (knownHostPortStorageNode != null)
                    {
                        fingerPrint = knownHostPortStorageNode.Value;
                    }
                    else
                    {
                        // With no stored fingerprint, a short-lived session scans the server's
                        // SHA-256 host key without logging in. The value is then reused for this
                        // host:port by every later call.
                        using (Session session = new Session())
                        {
                            session.DisableVersionCheck = true;

                            fingerPrint = session.ScanFingerprint(
                                sessionOptions, "SHA-256");
                        }

                        // The new entry is appended and the file saved, so later calls from any of
                        // the methods read it instead of scanning again.
                        XmlElement knownHostPortStorageElement = knownHostsDocument.CreateElement("KnownHost");
                        knownHostsDocument.DocumentElement.AppendChild(knownHostPortStorageElement);
                        knownHostPortStorageElement.SetAttribute("host", hostPortStr);
                        knownHostPortStorageElement.SetAttribute("fingerprint", fingerPrint);
                        knownHostsDocument.Save(KnownHostsFile);
                    }
                    // With the fingerprint set, Open refuses a server that presents a different
                    // key.
                    sessionOptions.SshHostKeyFingerprint = fingerPrint;
                }
                // Opening and closing a real session is the actual test. Any failure here, in the
                // proxy setup or in the fingerprint step lands in the catch and returns -1 without
                // storing an id.
                using (Session session = new Session())
                {
                    session.Timeout = TimeSpan.FromMinutes(10);
                    session.DisableVersionCheck = true;
                    session.Open(sessionOptions);

                    session.Close();
                }
                if (conns == null)
                {
                    conns = new Dictionary<int, Info>();
                }
                // The new id is the current entry count, so ids run 0, 1, 2 in order of success.
                // For example, after two successful calls the third one gets 2.
                int connId = conns.Count;
                // The password and proxy credentials are kept so later operations can reopen
                // sessions without the caller passing them again.
                conns.Add(connId, new Info() { ip = ip, port = port, isSftp = isSftp, password = password, userName = userName, needProxy = needProxy, proxyHost = proxyHost, proxyPort = proxyPort, proxyUserName = proxyUserName, proxyPassword = proxyPassword });
                return connId;
            }
            catch (Exception)
            {
                // Bad credentials, a changed host key, a network error and so on all collapse to
                // -1; the cause is discarded.
                return -1;
            }
        }

        /// <summary>
        /// Per-id connection settings kept in conns. Each public operation copies them into new
        /// SessionOptions.
        /// </summary>
        public class Info
        {
            public bool isSftp;
            public string ip;
            public int port;
            public string userName;
            public string password;
            public bool needProxy;
            public string proxyHost;
            public int proxyPort;
            public string proxyUserName;
            public string proxyPassword;
        }

        /// <summary>
        /// 獲取檔案裡目錄資訊
        /// </summary>
        /// <returns>True為獲取成功</returns>
        public static bool GetFileFolderInfo(int connId, string excludeFolderName)
        {
            try
            {
                if (!conns.ContainsKey(connId))
                {
                    return false;
                }
                bool isSftp = conns[connId].isSftp;
                string password = conns[connId].password;
                string userName = conns[connId].userName;
                int port = conns[connId].port;
                string ip = conns[connId].ip;

                var sessionOptions = new SessionOptions
                {
                    Protocol = isSftp ? Protocol.Sftp : Protocol.Ftp,
                    HostName = ip,
                    PortNumber = port,
                    UserName = userName,
                    Password = password,
                };

                // Stored proxy credentials are passed as they are; ConnectTest already turned null
                // values into empty strings.
                if (conns[connId].needProxy)
                {
                    sessionOptions.AddRawSettings("ProxyMethod", "2");
                    sessionOptions.AddRawSettings("ProxyHost", conns[connId].proxyHost);
                    sessionOptions.AddRawSettings("ProxyPort", conns[connId].proxyPort.ToString());
                    sessionOptions.AddRawSettings("ProxyUserName", conns[connId].proxyUserName);
                    sessionOptions.AddRawSettings("ProxyPassword", conns[connId].proxyPassword);
                }

                // The same known-hosts step as in ConnectTest, so a fingerprint recorded by any
                // earlier call is reused here.
                if (isSftp)
                {
                    string hostPortStr = string.Format("{0}:{1}", sessionOptions.HostName, port);
                    XmlDocument knownHostsDocument = new XmlDocument();
                    if (File.Exists(KnownHostsFile))
                    {
                        knownHostsDocument.Load(KnownHostsFile);
                    }
                    else
                    {
                        knownHostsDocument.AppendChild(knownHostsDocument.CreateElement("KnownHosts"));
                    }
                    XmlNode knownHostPortStorageNode = knownHostsDocument.DocumentElement.SelectSingleNode("KnownHost[@host='" + hostPortStr + "']/@fingerprint");
                    string fingerPrint = null;
                    if (knownHostPortStorageNode != null)
                    {
                        fingerPrint = knownHostPortStorageNode.Value;
                    }
                    else
                    {
                        using (Session session = new Session())
                        {
                            session.DisableVersionCheck = true;

                            fingerPrint = session.ScanFingerprint(
                                sessionOptions, "SHA-256");
                        }

                        XmlElement knownHostPortStorageElement = knownHostsDocument.CreateElement("KnownHost");
                        knownHostsDocument.DocumentElement.AppendChild(knownHostPortStorageElement);
                        knownHostPortStorageElement.SetAttribute("host", hostPortStr);
                        knownHostPortStorageElement.SetAttribute("fingerprint", fingerPrint);
                        knownHostsDocument.Save(KnownHostsFile);
                    }
                    sessionOptions.SshHostKeyFingerprint = fingerPrint;
                }

                // Filled from several worker threads by GetFileFolderInfoFirst, which is why every
                // Add is locked.
                List<SftpFtpFileInfo> result = new List<SftpFtpFileInfo>();
                using (Session session = new Session())
                {
                    session.Timeout = TimeSpan.FromMinutes(10);
                    session.DisableVersionCheck = true;
                    session.Open(sessionOptions);

                    // A comma-separated value such as "tmp,logs" becomes ["tmp", "logs"]. Names
                    // are not trimmed and are compared exactly with each directory's own name, so
                    // "tmp, logs" excludes "tmp" and " logs". A matching folder is skipped at any
                    // depth, together with everything below it.
                    List<string> excludeFolderNameList = new List<string>();
                    if (!string.IsNullOrWhiteSpace(excludeFolderName))
                    {
                        excludeFolderNameList = excludeFolderName.Split(',').ToList();
                    }

                    // Starts at the root. The walk has finished when this returns, so Close below
                    // does not race the worker threads that share this session.
                    GetFileFolderInfoFirst("/", excludeFolderNameList, session, result);

                    session.Close();
                }

                // CodeBase is a URI, so it goes through Uri.LocalPath to get a file path; the
                // parent directory of that path is where list.txt is written.
                string executingFilePath = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
                DirectoryInfo di = new DirectoryInfo(executingFilePath).Parent;
                string listFile = Path.Combine(di.FullName, "list.txt");
                // A failed delete is ignored, because the writer below is opened with append set
                // to false and overwrites the file anyway.
                if (File.Exists(listFile))
                {
                    try
                    {
                        File.Delete(listFile);
                    }
                    catch
                    { }
                }
                // Writes the flat list with directories and files mixed; fields that do not apply
                // to an entry's kind are written as null. Entry order follows how the parallel
                // workers finished, so it can differ between runs.
                JsonSerializer serializer = new JsonSerializer();
                StreamWriter sw = new StreamWriter(listFile, false, Encoding.UTF8);
                serializer.Serialize(new JsonTextWriter(sw), result);
                sw.Flush();
                sw.Close();
                return true;
            }
            catch (Exception)
            {
                // Any other failure, such as a listing error other than permission denied or an
                // error writing list.txt, also returns false.
                return false;
            }
        }

        /// <summary>
        /// Handles the top level of path. Entries run on parallel workers that share the result
        /// list and the session, so every Add and every listing below is locked; neither List&lt;T&gt;
        /// nor Session supports concurrent calls.
        /// </summary>
        private static void GetFileFolderInfoFirst(string path, List<string> excludeFolderNameList, Session session, List<SftpFtpFileInfo> result)
        {
            // The root listing is taken on the calling thread before any worker starts, so it is
            // not locked.
            RemoteDirectoryInfo directoryInfo = session.ListDirectory(path);
            // Copied into a list so Parallel.For can index the entries.
            List<RemoteFileInfo> fileList = directoryInfo.Files.ToList();

            // Runs at most one worker per processor. Parallel.For returns only after every entry
            // is done, and it rethrows a worker's exception wrapped in an AggregateException.
            Parallel.For(0, fileList.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, (index) =>
            {
                RemoteFileInfo fileInfo = fileList[index];

                // Skips the . and .. entries wherever they appear in the root listing.
                if (fileInfo.IsDirectory && (fileInfo.Name == ".." || fileInfo.Name == "."))
                {
                    return;
                }

                SftpFtpFileInfo info = new SftpFtpFileInfo();

                if (fileInfo.IsDirectory)
                {
                    if (excludeFolderNameList.Contains(fileInfo.Name))
                    {
                        return;
                    }
                    info.IsDirectory = true;
                    info.DirectoryName = fileInfo.Name;
                    // Drops the leading slash and turns separators into backslashes, for example
                    // /data/in becomes data\in.
                    info.DirectoryFullName = fileInfo.FullName.Substring(1).Replace("/", @"\");
                    info.LastWriteTime = fileInfo.LastWriteTime;
                    lock (result)
                    {
                        result.Add(info);
                    }

                    // Runs on this worker thread, so the whole subtree of one top-level folder is
                    // walked on a single thread while other top-level folders proceed in parallel.
                    GetFileFolderInfo(fileInfo.FullName, excludeFolderNameList, session, result);
                }
                else
                {
                    info.IsDirectory = false;
                    info.FileName = fileInfo.Name;
                    // Files also keep the untouched remote path, for example /data/a.txt, while
                    // FileFullName becomes data\a.txt. Directories get only the converted form.
                    info.SftFtpFileFullName = fileInfo.FullName;
                    info.FileFullName = fileInfo.FullName.Substring(1).Replace("/", @"\");
                    info.FileSize = fileInfo.Length;
                    info.LastWriteTime = fileInfo.LastWriteTime;
                    lock (result)
                    {
                        result.Add(info);
                    }
                }
            });
        }

        /// <summary>
        /// 遞迴取得所有夾內的檔案和夾資訊
        /// </summary>
        private static void GetFileFolderInfo(string path, List<string> excludeFolderNameList, Session session, List<SftpFtpFileInfo> result)
        {
            // Walks one directory depth-first. Each subfolder is added to result before its own
            // contents, so a folder always appears before its children in the list.
            try
            {
                RemoteDirectoryInfo directoryInfo;
                // Listing is the only session call here, and it is locked on the session object
                // because several top-level folders may be walked at the same time.
                lock (session)
                {
                    directoryInfo = session.ListDirectory(path);
                }

                int count = 0;

                foreach (RemoteFileInfo fileInfo in directoryInfo.Files)
                {
                    count++;
                    // Only the first two entries are tested for . and ..; later entries go through
                    // the normal directory or file handling.
                    if ((count <= 2) && fileInfo.IsDirectory && (fileInfo.Name == ".." || fileInfo.Name == ".")) //會莫名地多出位置為前兩個的'..'和'.'的fileInfo
                    {
                        continue;
                    }
                    SftpFtpFileInfo info = new SftpFtpFileInfo();

                    if (fileInfo.IsDirectory)
                    {
                        // The exclusion check is repeated at every depth, and an excluded folder
                        // is not entered.
                        if (excludeFolderNameList.Contains(fileInfo.Name))
                        {
                            continue;
                        }
                        info.IsDirectory = true;
                        info.DirectoryName = fileInfo.Name;
                        info.DirectoryFullName = fileInfo.FullName.Substring(1).Replace("/", @"\");
                        info.LastWriteTime = fileInfo.LastWriteTime;
                        lock (result)
                        {
                            result.Add(info);
                        }

                        // Recursion reuses the same session; the lock is held only during each
                        // listing, so other threads can list in between.
                        GetFileFolderInfo(fileInfo.FullName, excludeFolderNameList, session, result);
                    }
                    else
                    {
                        info.IsDirectory = false;
                        info.FileName = fileInfo.Name;
                        info.SftFtpFileFullName = fileInfo.FullName;
                        info.FileFullName = fileInfo.FullName.Substring(1).Replace("/", @"\");
                        info.FileSize = fileInfo.Length;
                        info.LastWriteTime = fileInfo.LastWriteTime;
                        lock (result)
                        {
                            result.Add(info);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A folder whose listing fails with a message containing "Permission denied" is
                // left out silently with all its contents. The folder's own entry was already
                // added by the caller. Any other error propagates and aborts the walk.
                if (ex.Message.Contains("Permission denied"))
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// 傳檔
        /// </summary>
        public static bool DownLoadFile(int connId, string ftpPath, string localPath)
        {
            // Each call opens its own session from the stored settings and closes it afterwards;
            // nothing stays open between calls.
            try
            {
                if (!conns.ContainsKey(connId))
                {
                    // Errors are reported only on the console; the caller sees just false.
                    Console.WriteLine("no key");
                    return false;
                }
                bool isSftp = conns[connId].isSftp;
                string password = conns[connId].password;
                string userName = conns[connId].userName;
                int port = conns[connId].port;
                string ip = conns[connId].ip;

                var sessionOptions = new SessionOptions
                {
                    Protocol = isSftp ? Protocol.Sftp : Protocol.Ftp,
                    HostName = ip,
                    PortNumber = port,
                    UserName = userName,
                    Password = password,
                };

                if (conns[connId].needProxy)
                {
                    sessionOptions.AddRawSettings("ProxyMethod", "2");
                    sessionOptions.AddRawSettings("ProxyHost", conns[connId].proxyHost);
                    sessionOptions.AddRawSettings("ProxyPort", conns[connId].proxyPort.ToString());
                    sessionOptions.AddRawSettings("ProxyUserName", conns[connId].proxyUserName);
                    sessionOptions.AddRawSettings("ProxyPassword", conns[connId].proxyPassword);
                }

                // After the first SFTP call for a host:port, this step only reads KnownHosts.xml.
                if (isSftp)
                {
                    string hostPortStr = string.Format("{0}:{1}", sessionOptions.HostName, port);
                    XmlDocument knownHostsDocument = new XmlDocument();
                    if (File.Exists(KnownHostsFile))
                    {
                        knownHostsDocument.Load(KnownHostsFile);
                    }
                    else
                    {
                        knownHostsDocument.AppendChild(knownHostsDocument.CreateElement("KnownHosts"));
                    }
                    XmlNode knownHostPortStorageNode = knownHostsDocument.DocumentElement.SelectSingleNode("KnownHost[@host='" + hostPortStr + "']/@fingerprint");
                    string fingerPrint = null;
                    if (knownHostPortStorageNode != null)
                    {
                        fingerPrint = knownHostPortStorageNode.Value;
                    }
                    else
                    {
                        using (Session session = new Session())
                        {
                            session.DisableVersionCheck = true;

                            fingerPrint = session.ScanFingerprint(
                                sessionOptions, "SHA-256");
                        }

                        XmlElement knownHostPortStorageElement = knownHostsDocument.CreateElement("KnownHost");
                        knownHostsDocument.DocumentElement.AppendChild(knownHostPortStorageElement);
                        knownHostPortStorageElement.SetAttribute("host", hostPortStr);
                        knownHostPortStorageElement.SetAttribute("fingerprint", fingerPrint);
                        knownHostsDocument.Save(KnownHostsFile);
                    }
                    sessionOptions.SshHostKeyFingerprint = fingerPrint;
                }
                using (Session session = new Session())
                {
                    session.Timeout = TimeSpan.FromMinutes(10);
                    session.DisableVersionCheck = true;
                    session.Open(sessionOptions);

                    // Copies the remote ftpPath to localPath and keeps the remote source, because
                    // remove is false. Check throws if any transfer in the operation failed, so a
                    // partial failure still returns false.
                    TransferOperationResult downLoadResult = session.GetFiles(ftpPath, localPath, false);
                    downLoadResult.Check();
                    session.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Uploads one local file into the remote folder ftpPath, creating missing folders first.
        /// It prints any error and returns false.
        /// </summary>
        public static bool UploadFile(int connId, string localPath, string ftpPath)
        {
            try
            {
                if (!conns.ContainsKey(connId))
                {
                    Console.WriteLine("no key");
                    return false;
                }
                bool isSftp = conns[connId].isSftp;
                string password = conns[connId].password;
                string userName = conns[connId].userName;
                int port = conns[connId].port;
                string ip = conns[connId].ip;

                var sessionOptions = new SessionOptions
                {
                    Protocol = isSftp ? Protocol.Sftp : Protocol.Ftp,
                    HostName = ip,
                    PortNumber = port,
                    UserName = userName,
                    Password = password,
                };

                if (conns[connId].needProxy)
                {
                    sessionOptions.AddRawSettings("ProxyMethod", "2");
                    sessionOptions.AddRawSettings("ProxyHost", conns[connId].proxyHost);
                    sessionOptions.AddRawSettings("ProxyPort", conns[connId].proxyPort.ToString());
                    sessionOptions.AddRawSettings("ProxyUserName", conns[connId].proxyUserName);
                    sessionOptions.AddRawSettings("ProxyPassword", conns[connId].proxyPassword);
                }

                if (isSftp)
                {
                    string hostPortStr = string.Format("{0}:{1}", sessionOptions.HostName, port);
                    XmlDocument knownHostsDocument = new XmlDocument();
                    if (File.Exists(KnownHostsFile))
                    {
                        knownHostsDocument.Load(KnownHostsFile);
                    }
                    else
                    {
                        knownHostsDocument.AppendChild(knownHostsDocument.CreateElement("KnownHosts"));
                    }
                    XmlNode knownHostPortStorageNode = knownHostsDocument.DocumentElement.SelectSingleNode("KnownHost[@host='" + hostPortStr + "']/@fingerprint");
                    string fingerPrint = null;
                    if (knownHostPortStorageNode != null)
                    {
                        fingerPrint = knownHostPortStorageNode.Value;
                    }
                    else
                    {
                        using (Session session = new Session())
                        {
                            session.DisableVersionCheck = true;

                            fingerPrint = session.ScanFingerprint(
                                sessionOptions, "SHA-256");
                        }

                        XmlElement knownHostPortStorageElement = knownHostsDocument.CreateElement("KnownHost");
                        knownHostsDocument.DocumentElement.AppendChild(knownHostPortStorageElement);
                        knownHostPortStorageElement.SetAttribute("host", hostPortStr);
                        knownHostPortStorageElement.SetAttribute("fingerprint", fingerPrint);
                        knownHostsDocument.Save(KnownHostsFile);
                    }
                    sessionOptions.SshHostKeyFingerprint = fingerPrint;
                }
                using (Session session = new Session())
                {
                    session.Timeout = TimeSpan.FromMinutes(10);
                    session.DisableVersionCheck = true;
                    session.Open(sessionOptions);
                    TransferOptions transferOptions = new TransferOptions();
                    // Binary mode sends the bytes unchanged, so no line-ending conversion happens
                    // over FTP.
                    transferOptions.TransferMode = TransferMode.Binary;
                    // The target is the folder plus the local file name, for example ftpPath /in
                    // and localPath C:\x\a.txt give /in/a.txt.
                    string remoteFilePath = ftpPath + @"/" + Path.GetFileName(localPath);
                    bool remoteDirExist = session.FileExists(ftpPath);
                    if (!remoteDirExist)
                    {
                        // ftpPath is expected to begin with "/". For /in/sub the split gives "",
                        // "in", "sub"; index 0 is skipped, and /in and then /in/sub are each
                        // checked and created if missing.
                        List<string> ftpPaths = ftpPath.Split('/').ToList();
                        string combPath = "";
                        for (int i = 1; i < ftpPaths.Count; i++)
                        {
                            combPath += @"/" + ftpPaths[i];
                            remoteDirExist = session.FileExists(combPath);
                            if (!remoteDirExist)
                            {
                                session.CreateDirectory(combPath);
                            }
                        }
                    }
                    TransferOperationResult transferResult;
                    // remove is false, so the local file is kept. Check turns any failed transfer
                    // into an exception, which ends in false.
                    transferResult = session.PutFiles(localPath, remoteFilePath, false, transferOptions);
                    transferResult.Check();

                    session.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Removes one remote file and counts it a success only if the path no longer exists
        /// afterwards.
        /// </summary>
        public static bool DeleteFile(int connId, string ftpPath)
        {
            try
            {
                if (!conns.ContainsKey(connId))
                {
                    Console.WriteLine("no key");
                    return false;
                }
                bool isSftp = conns[connId].isSftp;
                string password = conns[connId].password;
                string userName = conns[connId].userName;
                int port = conns[connId].port;
                string ip = conns[connId].ip;

                var sessionOptions = new SessionOptions
                {
                    Protocol = isSftp ? Protocol.Sftp : Protocol.Ftp,
                    HostName = ip,
                    PortNumber = port,
                    UserName = userName,
                    Password = password,
                };

                if (conns[connId].needProxy)
                {
                    // The same stored proxy settings as the other operations, passed as raw
                    // session settings.
                    sessionOptions.AddRawSettings("ProxyMethod", "2");
                    sessionOptions.AddRawSettings("ProxyHost", conns[connId].proxyHost);
                    sessionOptions.AddRawSettings("ProxyPort", conns[connId].proxyPort.ToString());
                    sessionOptions.AddRawSettings("ProxyUserName", conns[connId].proxyUserName);
                    sessionOptions.AddRawSettings("ProxyPassword", conns[connId].proxyPassword);
                }

                if (isSftp)
                {
                    string hostPortStr = string.Format("{0}:{1}", sessionOptions.HostName, port);
                    XmlDocument knownHostsDocument = new XmlDocument();
                    if (File.Exists(KnownHostsFile))
                    {
                        knownHostsDocument.Load(KnownHostsFile);
                    }
                    else
                    {
                        knownHostsDocument.AppendChild(knownHostsDocument.CreateElement("KnownHosts"));
                    }
                    XmlNode knownHostPortStorageNode = knownHostsDocument.DocumentElement.SelectSingleNode("KnownHost[@host='" + hostPortStr + "']/@fingerprint");
                    string fingerPrint = null;
                    if (knownHostPortStorageNode != null)
                    {
                        fingerPrint = knownHostPortStorageNode.Value;
                    }
                    else
                    {
                        using (Session session = new Session())
                        {
                            session.DisableVersionCheck = true;

                            fingerPrint = session.ScanFingerprint(
                                sessionOptions, "SHA-256");
                        }

                        XmlElement knownHostPortStorageElement = knownHostsDocument.CreateElement("KnownHost");
                        knownHostsDocument.DocumentElement.AppendChild(knownHostPortStorageElement);
                        knownHostPortStorageElement.SetAttribute("host", hostPortStr);
                        knownHostPortStorageElement.SetAttribute("fingerprint", fingerPrint);
                        knownHostsDocument.Save(KnownHostsFile);
                    }
                    sessionOptions.SshHostKeyFingerprint = fingerPrint;
                }
                using (Session session = new Session())
                {
                    // This operation uses a twenty-minute timeout instead of the ten minutes used
                    // elsewhere.
                    session.Timeout = TimeSpan.FromMinutes(20);
                    session.DisableVersionCheck = true;
                    session.Open(sessionOptions);

                    // A path that does not exist is not an error: nothing is removed, the second
                    // check also finds nothing, and the method returns true.
                    bool removeFileExist = session.FileExists(ftpPath);
                    if (removeFileExist)
                        session.RemoveFile(ftpPath);

                    removeFileExist = session.FileExists(ftpPath);

                    session.Close();
                    // True only when the path is gone after the removal attempt.
                    return !removeFileExist;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
        }

    }
}
