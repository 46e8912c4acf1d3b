/*
 * Checks update servers for changed files, downloads them into a Temp folder beside the
 * executable, and launches the main program. The constructor reads the local UpdateList.xml for
 * server URLs and the entry point. CheckForUpdate must run next: it fetches the first reachable
 * server's UpdateList.xml and compares its Name/Hash file entries with the local ones to fill
 * FilesToUpdate. DownloadUpdateFiles then uses the ServerConfigXml, UpdaterUrl and FilesToUpdate
 * that call set, stops running copies of the entry point, fetches each file and raises the
 * download events. CopyDirectoryFiles copies a downloaded tree into place, RunMainApp starts the
 * entry point, and the shortcut methods point desktop, Start menu and startup links at
 * AutoUpdate.exe.
 */
using System;
using System.Net;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace AutoUpdate
{
    public class AppUpdater
    {
        /// <summary>
        /// Rebuilt as a new collection on each CheckForUpdate call, with at most one entry per file
        /// name; DownloadUpdateFiles walks it in insertion order.
        /// </summary>
        public UpdateFileCollection FilesToUpdate { get; private set; }
        /// <summary>
        /// Base URL of the server whose UpdateList.xml downloaded; each file URL is built as
        /// UpdaterUrl + "/" + file name.
        /// </summary>
        public String UpdaterUrl { get; private set; }
        /// <summary>
        /// Filled in document order from every Url element of the local config;
        /// DownloadServerConfigFile tries the entries first to last.
        /// </summary>
        public List<String> UpdaterUrlList { get; private set ; }
        public XmlFiles LocalConfigXml { get; private set; }
        public XmlFiles ServerConfigXml { get; private set; }
        public String InstallPath { get; private set; }
        public String MainAppFile { get; private set; }
        public String NotDeleteFiles { get; private set; }
        /// <summary>
        /// Ends with a backslash so that file names can be appended directly, e.g. "...\Temp\" +
        /// "a.dll".
        /// </summary>
        public String TempUpdatePath { get; private set; }
        public Boolean MainAppIsRunning { get; private set; }
        /// <summary>
        /// 传进来的启动参数
        /// </summary>
        public string m_strArgs = string.Empty;
        private FrmMessage frmMsg = null;

        /// <summary>
        /// DownloadUpdateFiles sets this to true when it kills that process; nothing in this class
        /// resets it.
        /// </summary>
        public bool bLisMessageClientRunning = false;   // 判断是否有进程占用文件

        /// <summary>
        /// If the local UpdateList.xml is missing, the constructor shows a message and returns
        /// early, leaving UpdaterUrlList, LocalConfigXml, TempUpdatePath and InstallPath null.
        /// </summary>
        public AppUpdater(string[] args)
        {
            // Only the first command-line argument is kept and later passed to the launched
            // program; any others are dropped.
            if (args.Length > 0)
            {
                m_strArgs = args[0];
            }
            
            string xmlfile = Application.StartupPath + "\\UpdateList.xml";

            // After the early return, CheckForUpdate yields -1 because DownloadServerConfigFile
            // sees an empty TempUpdatePath, and RunMainApp takes its second branch.
            if (!File.Exists(xmlfile))
            {
                MessageBox.Show("客户端配置文件不存在：" + xmlfile);
                return;
            }

            UpdaterUrlList = new List<String>();
            LocalConfigXml = new XmlFiles(xmlfile);

            InitUpdateServerList(LocalConfigXml);

            // Resolves to "<startup folder>\Temp\"; both the server config and every downloaded
            // file land under it.
            TempUpdatePath = Path.Combine(Application.StartupPath, "Temp") + "\\";
            InstallPath = Application.StartupPath;
            MainAppFile = LocalConfigXml.GetNodeValue("AutoUpdater/Application/EntryPoint");

            // Clears any Temp tree left by an earlier run so stale files are not mixed in; a
            // missing folder throws, and that exception is ignored.
            try
            {
                System.IO.Directory.Delete(TempUpdatePath, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the "//Url" query, so Url elements at any depth of the local config are collected,
        /// duplicates included.
        /// </summary>
        private void InitUpdateServerList(XmlFiles xmlFiles)
        {
            XmlNodeList xmlNodeList = LocalConfigXml.SelectNodes("//Url");
            foreach (XmlNode urlNode in xmlNodeList)
            {
                UpdaterUrlList.Add(urlNode.InnerText);
            }
        }

        void ShowLiveMsg(string msg)
        {
        }

        /// <summary>
        /// 检测是否有新版本
        /// </summary>
        /// <returns></returns>
        public int CheckForUpdate()
        {
            // Returns -1 when no server's UpdateList.xml could be downloaded, otherwise the number
            // of files queued in FilesToUpdate (0 means up to date); any other exception is logged
            // with the chosen URL and rethrown.
            try
            {
                //清除待更新的文件列表
                FilesToUpdate = new UpdateFileCollection();
                //下载文件列表配置文件
                if (1 != this.DownloadServerConfigFile())
                {
                    // FilesToUpdate is already an empty collection here, so a caller that ignores
                    // the -1 sees nothing to download.
                    return -1;
                }

                //从服务器端的配置文件取得待更新的文件列表
                ServerConfigXml = new XmlFiles(TempUpdatePath + "UpdateList.xml");

                String nodeValue = "1";//强制更新指定文件

                if (null != ServerConfigXml.SelectSingleNode("AutoUpdater/Application/ForceClientPath"))
                {
                    nodeValue = ServerConfigXml.SelectSingleNode("AutoUpdater/Application/ForceClientPath").InnerText;
                }

                // Installed files are always compared against the executable's own folder.
                InstallPath = Application.StartupPath;

                // The server's entry point replaces the local one, so later launches and process
                // checks use the server's value.
                MainAppFile = ServerConfigXml.GetNodeValue("AutoUpdater/Application/EntryPoint");

                NotDeleteFiles = ServerConfigXml.GetNodeValue("AutoUpdater/Application/NotDeleteFiles");

                XmlNodeList serverNodeList = ServerConfigXml.GetNodeList("AutoUpdater/Files");
                XmlNodeList localNodeList = LocalConfigXml.GetNodeList("AutoUpdater/Files");

                // Flat list alternating name and hash, e.g. [a.dll, H1, b.dll, H2]; a name found
                // at index i has its hash at i + 1.
                ArrayList arrList = new ArrayList();
                for (int i = 0; i < localNodeList.Count; ++i)
                {
                    String fileName = localNodeList.Item(i).Attributes["Name"].Value.Trim();
                    String hashCode = localNodeList.Item(i).Attributes["Hash"].Value.Trim();
                    arrList.Add(fileName);
                    arrList.Add(hashCode);
                }

                //对比好文件列表
                int count = 0;
                List<String> existsFile = new List<String>();
                // A server entry is queued when its name is absent from the local list, its file
                // is missing on disk, or its hash text differs from the local one.
                for (int i = 0; i < serverNodeList.Count; ++i)
                {
                    String fileName = serverNodeList.Item(i).Attributes["Name"].Value.Trim();
                    String hashCode = serverNodeList.Item(i).Attributes["Hash"].Value.Trim();

                    String strFilePath;

                    if (InstallPath.EndsWith("\\") || InstallPath.EndsWith("/"))
                    {
                        strFilePath = InstallPath + fileName;
                    }
                    else
                    {
                        strFilePath = InstallPath + "\\" + fileName;
                    }

                    // IndexOf returns the first match; with [a.dll, H1, b.dll, H2], looking up
                    // "b.dll" gives 2 and its local hash is arrList[3] = H2.
                    int nRet = arrList.IndexOf(fileName);
                    // A name missing from the local list, or a file that no longer exists under
                    // InstallPath, is downloaded no matter what the hashes say.
                    if ((nRet == -1) || !File.Exists(strFilePath))
                    {
                        UpdateFileInfo updateFileInfo = new UpdateFileInfo();
                        updateFileInfo.Index = count;
                        updateFileInfo.FileName = fileName;
                        updateFileInfo.IsRequireVersionFile = true;
                        updateFileInfo.strHash = hashCode;

                        //如果该文件已经判断需要下载了，则避免重复下载
                        if (!existsFile.Contains(fileName))
                        {
                            // existsFile guards against the same name appearing more than once in
                            // the server list, so count and Index stay contiguous from 0.
                            existsFile.Add(fileName);
                            FilesToUpdate.Add(updateFileInfo);
                            ++count;
                        }
                    }
                    else if (nRet > -1 && (hashCode.CompareTo(arrList[nRet + 1].ToString()) != 0))
                    {
                        // Reached when the name is listed locally and the file exists but the
                        // trimmed hashes differ, e.g. server H3 against local H2, so the file is
                        // queued.
                        UpdateFileInfo updateFileInfo = new UpdateFileInfo();
                        updateFileInfo.Index = count;
                        updateFileInfo.FileName = fileName;
                        updateFileInfo.IsRequireVersionFile = true;
                        updateFileInfo.strHash = hashCode;

                        //如果该文件已经判断需要下载了，则避免重复下载
                        if (!existsFile.Contains(fileName))
                        {
                            existsFile.Add(fileName);
                            FilesToUpdate.Add(updateFileInfo);
                            ++count;
                        }
                    }
                }

                #region 关闭客户端消息任务进程
                // The process is killed only if its executable sits in this folder, so it releases
                // files before they are replaced.
                Process[] arrPro = System.Diagnostics.Process.GetProcesses();
                foreach (Process proc in arrPro)
                {
                    if (proc.ProcessName.ToLower() == "lis.client.messageclient")//查找客户端消息任务进程
                    {
                        if (File.Exists(Application.StartupPath + @"\lis.client.messageclient.exe"))
                        {
                            proc.Kill();
                        }
                    }
                }
                #endregion

                #region 删除多余的文件
                System.IO.DirectoryInfo directory = new DirectoryInfo(Application.StartupPath);
                System.IO.FileInfo[] fileInfos = directory.GetFiles();

                foreach (FileInfo file in fileInfos)
                {
                    bool bExist = false;
                    for (int i = 0; i < serverNodeList.Count; ++i)
                    {
                        if (serverNodeList.Item(i).Attributes["Name"].Value.Trim() == file.Name)
                        {
                            bExist = true;
                            break;
                        }
                    }

                    if (!bExist)
                    {
                        try
                        {
                        }
                        catch (Exception)
                        { }
                    }
                }
                #endregion

                // count equals FilesToUpdate.Count, because it is incremented only alongside each
                // Add.
                return count;
            }
            catch (Exception ex)
            {
                // UpdaterUrl is included so the log shows which server's list caused the failure.
                lib.Logger.Logger.WriteBussError("AutoUpdate", "AutoUpdate", "UpdaterUrl:" + UpdaterUrl + "\r\n" + ex);
                throw;
            }
        }

        /// <summary>
        /// Returns 1 after the first URL whose UpdateList.xml downloads into the Temp folder,
        /// otherwise 0; a failure to create the Temp folder is shown, logged and rethrown.
        /// </summary>
        private int DownloadServerConfigFile()
        {
            int nRet = 0;
            String serverXmlFile = "";

            // An empty path means the constructor returned early, so nothing is attempted.
            if (String.IsNullOrEmpty(TempUpdatePath))
            {
                return nRet;
            }

            try
            {
                if (!Directory.Exists(TempUpdatePath))
                    Directory.CreateDirectory(TempUpdatePath);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("无法创建目录：" + TempUpdatePath);
                lib.Logger.Logger.WriteException("更新日记", "更新失败", "无法创建目录：" + TempUpdatePath + "\r\n" + ex.ToString());
                throw;
            }

            serverXmlFile = TempUpdatePath + "UpdateList.xml";

            // Servers are tried in config order, and the loop stops at the first success.
            for (int i = 0; i < UpdaterUrlList.Count; ++i)
            {
                if (1 == this.DownloadServerConfigFile(UpdaterUrlList[i], serverXmlFile))
                {
                    UpdaterUrl = UpdaterUrlList[i];
                    nRet = 1;
                    break;
                }
            }

            // When every server fails, UpdaterUrl still falls back to the first entry so it is not
            // left null; the return value stays 0.
            if (nRet == 0 && UpdaterUrlList.Count > 0)
            {
                UpdaterUrl = UpdaterUrlList[0];
                nRet = 0;
            }

            return nRet;
        }

        /// <summary>
        /// Returns 1 on success and 0 on any exception, which lets the caller move on to the next
        /// URL.
        /// </summary>
        private int DownloadServerConfigFile(String url, String serverXmlFile)
        {
            ShowLiveMsg(string.Format("连接服务器：{0}", url));

            try
            {
                System.Net.WebClient webClient = new System.Net.WebClient();
                // A null proxy makes the client connect directly instead of using the system proxy
                // settings.
                webClient.Proxy = null;
                webClient.DownloadFile(url + "/UpdateList.xml", serverXmlFile);


                return 1;
            }
            catch (Exception ex)
            {
                ShowLiveMsg(string.Format("连接服务器：{0} 失败！", url));
                // Only the exception message is logged, and 0 is returned.
                lib.Logger.Logger.WriteBussError("AutoUpdate", "下载更新配置文件", "UpdaterUrl:" + url + "\r\n" + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// 下载新版本
        /// </summary>
        public void DownloadUpdateFiles()
        {
            // Needs CheckForUpdate to have run first, because ServerConfigXml, UpdaterUrl and
            // FilesToUpdate all come from that call.
            String mainAppFile = ServerConfigXml.GetNodeValue("//EntryPoint");
            Process[] arrPro = System.Diagnostics.Process.GetProcesses();
            List<Process> existsProcesses = new List<Process>();//存放正在运行的所有进程
            foreach (Process proc in arrPro)
            {
                // ProcessName has no extension, so ".exe" is appended before a case-insensitive
                // comparison with the entry point, e.g. "Client" matches "client.exe".
                if (proc.ProcessName.ToLower() + ".exe" == mainAppFile.ToLower())//查找应用程序名称
                {
                    for (int i = 0; i < proc.Threads.Count; ++i)
                    {
                        proc.Threads[i].Dispose();
                    }
                    existsProcesses.Add(proc);
                }
                if (proc.ProcessName.ToLower() == "lis.client.messageclient")//查找客户端消息任务进程
                {
                    if (File.Exists(Application.StartupPath + @"\lis.client.messageclient.exe"))
                    {
                        bLisMessageClientRunning = true;
                        proc.Kill();
                    }
                }
            }

            if (existsProcesses.Count > 0)
            {
                // If the Setting/NoticFourceUpdate key is absent, the default true means the user
                // is asked.
                bool isNoticeForceUpdate = IniConfigMgr.GetConfig("Setting", "NoticFourceUpdate", true);   //是否提示用户强制关闭程序

                if (isNoticeForceUpdate)
                {
                    // The dialog defaults to No, so pressing Enter cancels the update.
                    DialogResult dialogResult = MessageBox.Show(String.Format("更新失败，检测到有{0}个客户端进程\r\n{1}\r\n正在运行。是否继续更新？\r\n\r\n  【是】：强制关闭程序并更新\r\n  【否】：取消更新并退出", existsProcesses.Count, existsProcesses[0].ProcessName),
                                            "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
                    if (dialogResult == DialogResult.Yes)
                    {
                        foreach (Process process in existsProcesses)
                        {
                            process.Kill();
                        }
                    }
                    else
                    {
                        // Declining exits the application and aborts the current thread, so no
                        // files are downloaded.
                        Application.Exit();
                        Thread.CurrentThread.Abort();
                    }
                }
                else
                {
                    // With prompting turned off, every matching process is killed without asking.
                    foreach (Process process in existsProcesses)
                    {
                        process.Kill();
                    }
                }
            }

            foreach (UpdateFileInfo updateFileInfo in this.FilesToUpdate)
            {                    
                String filename = updateFileInfo.FileName;
                String downUrl = UpdaterUrl + "/" + filename;//获取IIS的虚拟路径

                // Any name that resolves outside the Temp folder, such as one containing "..", is
                // reported as a download error and skipped.
                if (!IsPathUnderFolder(TempUpdatePath, TempUpdatePath + filename))
                {
                    lib.Logger.Logger.WriteException(this.GetType().Name, "DownloadUpdateFiles()", "Invalid file name: " + filename);
                    OnDownloadError(filename, downUrl, TempUpdatePath + filename, 0, "Invalid file name: " + filename);
                    continue;
                }

                long fileTotalSize = 0;
                WebRequest request = System.Net.WebRequest.Create(downUrl);
                WebResponse response = null;
                try
                {
                    // A failed request is logged, reported through DownloadFileError, and the loop
                    // continues with the next file.
                    response = request.GetResponse();
                }
                catch(Exception ex)
                {
                    lib.Logger.Logger.WriteException(this.GetType().Name, "DownloadUpdateFiles() 285", ex.ToString());
                    OnDownloadError(filename, downUrl, TempUpdatePath + filename, 0, ex.Message);
                    continue;
                }

                // ContentLength is -1 when the server sends no length header.
                fileTotalSize = response.ContentLength;

                OnBeginDownload(filename, downUrl, TempUpdatePath + filename, fileTotalSize, string.Empty);
                   
                try
                {
                    Stream stream = response.GetResponseStream();

                    // For an unknown length, the whole body is read into memory first, so its
                    // length becomes the total size and the read loop below works unchanged.
                    if (fileTotalSize < 0)
                    {//服务器没有给出文件长度时，先读完整个文件
                        MemoryStream memoryStream = new MemoryStream();
                        stream.CopyTo(memoryStream);
                        memoryStream.Position = 0;
                        stream = memoryStream;
                        fileTotalSize = memoryStream.Length;
                    }

                    // The entire file is held in one array of the reported size before anything is
                    // written to disk.
                    Byte[] btArr = new Byte[fileTotalSize];

                    int intSize = btArr.Length;
                    int intPosition = 0;
                    long currentDownSize = 0;

                    while (fileTotalSize > 0)
                    {
                        //让其他程序有机会运行 
                        System.Windows.Forms.Application.DoEvents();
                        // intSize is the space left in the buffer, so one Read never writes past
                        // the end of btArr.
                        int intRead = stream.Read(btArr, intPosition, intSize);
                        if (intRead == 0)
                        {
                            break;
                        }

                        intPosition += intRead;
                        intSize -= intRead;
                        currentDownSize += intRead;

                        // 计算当前文件已下载百分比
                        float fDown = intPosition / 1024f;
                        float fAll = btArr.Length / 1024f;
                        // The percentage is bytes read over total, e.g. 512 of 2048 bytes gives
                        // 0.5 / 2 * 100 = 25, shown as "25%".
                        int iPerCent = Convert.ToInt32(fDown / fAll * 100);
                        string strPercent = iPerCent.ToString() + "%";

                        // The size argument carries the bytes received so far, not the total.
                        OnDownloadFileProgress(filename, downUrl, TempUpdatePath + filename, currentDownSize, strPercent);
                    }

                    // Space still left after the stream ends means fewer bytes arrived than
                    // announced; the exception goes to the catch below and becomes a
                    // DownloadFileError.
                    if (intSize > 0)
                    {
                        throw new IOException("连接中断，文件没有下载完整：" + filename);
                    }

                    //保存文件
                    String localFileName = TempUpdatePath + filename;

                    //如果目录不存在则创建
                    this.CreateDirtory(localFileName);

                    // CreateDirtory has already created any subfolders in the file name, so the
                    // stream can be opened.
                    using (FileStream fileStream = new FileStream(localFileName, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        fileStream.Write(btArr, 0, btArr.Length);
                    }

                    stream.Close();

                    // EndDownloadFile is raised only after the file has been written.
                    OnEndDownload(filename, downUrl, TempUpdatePath + filename, fileTotalSize, string.Empty);
                }
                catch (Exception ex)
                {
                    // Errors here stop only this file; the loop continues with the next one.
                    OnDownloadError(filename, downUrl, TempUpdatePath + filename, fileTotalSize, ex.Message);
                }
                finally
                {
                    // The response is closed whether or not the read succeeded.
                    response.Close();
                }
            }

            // DownloadFinish is raised once all queued files have been tried, including when some
            // failed.
            OnDownloadFinish();
        }

        /// <summary>
        /// Returns true only when path, after full resolution, lies strictly inside baseFolder;
        /// invalid paths that make GetFullPath throw return false.
        /// </summary>
        private static bool IsPathUnderFolder(String baseFolder, String path)
        {
            try
            {
                String basePath = Path.GetFullPath(baseFolder);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                String fullPath = Path.GetFullPath(path);
                // With base "C:\app\Temp\", the path "C:\app\Temp\sub\a.dll" passes,
                // "C:\app\x.dll" fails the prefix test, and the folder itself fails the length
                // test.
                return fullPath.Length > basePath.Length && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates every missing folder on the way to a file path; an existing file skips the work,
        /// and errors are logged and rethrown.
        /// </summary>
        private void CreateDirtory(String path)
        {
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    String[] arrValue = path.Split('\\');
                    string temp = string.Empty;
                    // The last segment is the file name and is skipped, so "C:\app\Temp\sub\a.dll"
                    // creates C:\, C:\app\, C:\app\Temp\ and C:\app\Temp\sub\ where missing.
                    for (int i = 0; i < arrValue.Length - 1; i++)
                    {
                        temp = temp + arrValue[i].Trim() + "\\";
                        if (!System.IO.Directory.Exists(temp))
                            System.IO.Directory.CreateDirectory(temp);
                    }
                }
            }
            catch (Exception ex)
            {
                lib.Logger.Logger.WriteException(this.GetType().Name, "CreateDirtory() ", ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// 拷贝下载的文件
        /// </summary>
        /// <param name="sourcePath">源目录</param>
        /// <param name="destPath">目标目录</param>
        public static void CopyDirectoryFiles(String sourcePath, String destPath)
        {
            // Copies every file of sourcePath into destPath, overwriting existing ones, then
            // recurses into each subfolder; any exception is logged and rethrown.
            try
            {
                if (!Directory.Exists(destPath))
                {//目标目录不存在则创建
                    System.IO.Directory.CreateDirectory(destPath);
                }

                //复制文件
                String[] arrFiles = System.IO.Directory.GetFiles(sourcePath);

                for (int i = 0; i < arrFiles.Length; ++i)
                {
                    // Splitting on both separators makes the last element the bare file name
                    // whichever separator the path uses.
                    String[] fs = arrFiles[i].Split('\\', '/');

                    //对自己的处理
                    if (new System.IO.FileInfo(Application.ExecutablePath).Name.ToLower() == fs[fs.Length - 1].ToLower())
                    {
                        // When a copied file has the same name as the running executable, the
                        // executable is first moved to "<ProductName>.tmp" in its own folder, so
                        // the copy can write a new file under the original name.
                        File.Delete(Application.StartupPath + "\\" + Application.ProductName + ".tmp");
                        String selfTmp = Application.StartupPath + "\\" + Application.ProductName + ".tmp";
                        File.Move(Application.ExecutablePath, selfTmp);
                        File.Delete(Application.ExecutablePath);
                        FileInfo fi = new FileInfo(selfTmp);
                        // The moved-aside copy is marked hidden so it does not show in normal
                        // folder listings.
                        fi.Attributes = FileAttributes.Hidden;
                    }

                    //copy
                    System.IO.File.Copy(arrFiles[i], destPath + "\\" + fs[fs.Length - 1], true);//老版本覆盖
                }



                //循环子目录
                String[] arrDirectories = System.IO.Directory.GetDirectories(sourcePath);


                // Subfolders are copied depth-first, and the same name-based self check applies
                // inside them.
                for (int i = 0; i < arrDirectories.Length; ++i)
                {
                    String[] ds = arrDirectories[i].Split('\\', '/');
                    CopyDirectoryFiles(arrDirectories[i], destPath + "\\" + ds[ds.Length - 1]);
                }

            }
            catch (Exception ex)
            {
                lib.Logger.Logger.WriteException("AppUpdater", "CreateDirtory() ", ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// 启动主程序
        /// </summary>
        public void RunMainApp()
        {
            // InstallPath is empty only when the constructor returned early; in that case the
            // local config is looked for again.
            if (!String.IsNullOrEmpty(InstallPath))
            {
                String mainAppPath = InstallPath + "\\" + MainAppFile;//启动相对目录下的引导程序更新客户端

                if (File.Exists(mainAppPath))
                {
                    // The entry point is started only if it exists; otherwise the method returns
                    // without any message.
                    StartApp(mainAppPath, m_strArgs);
                }
            }
            else
            {
                string strLocalUpdateList = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath , "UpdateList.xml");
                // If the config still does not exist, nothing is launched.
                if (!File.Exists(strLocalUpdateList))
                {
                    return;
                }
                XmlFiles localConfigXml = new XmlFiles(strLocalUpdateList);
                InstallPath = Application.StartupPath;
                MainAppFile = localConfigXml.GetNodeValue("AutoUpdater/Application/EntryPoint");

                String mainAppPath = InstallPath + "\\" + MainAppFile;//启动相对目录下的引导程序更新客户端
                if (File.Exists(mainAppPath))
                {
                    StartApp(mainAppPath, m_strArgs);
                }
            }
        }

        /// <summary>
        /// The working directory is set to the program's own folder, so relative paths inside the
        /// started program resolve there.
        /// </summary>
        public static void StartApp(String path, String arg)
        {
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo(path, arg);
            process.StartInfo.WorkingDirectory = Path.GetDirectoryName(path);
            process.Start();
        }

        /// <summary>
        /// 检测主程序是否启动
        /// </summary>
        /// <returns></returns>
        public Boolean IsMainAppRunning()
        {
            // ServerConfigXml must be loaded; "//EntryPoint" matches the first EntryPoint element
            // anywhere in the server config.
            String mainAppFile = ServerConfigXml.GetNodeValue("//EntryPoint");
            Boolean result = false;
            Process[] arrPro = System.Diagnostics.Process.GetProcesses();
            foreach (Process proc in arrPro)
            {
                if (proc.ProcessName.ToLower() + ".exe" == mainAppFile.ToLower())
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// 创建桌面快捷方式
        /// </summary>
        public void CreateDesktopShortcut()
        {
            // On any failure the error is logged and a message is shown; nothing is rethrown.
            try
            {
                IWshRuntimeLibrary.WshShell WshUtility = new IWshRuntimeLibrary.WshShellClass();
                String desktopName = ServerConfigXml.GetNodeValue("AutoUpdater/Application/DesktopName");
                String desktopPath = GetAllUsersDesktopFolderPath();
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)WshUtility.CreateShortcut(desktopPath + "\\" + desktopName + ".lnk");

                // Each shortcut opens AutoUpdate.exe rather than the main program, so launching
                // from it runs the updater first.
                shortcut.TargetPath = InstallPath + "\\AutoUpdate.exe";
                shortcut.WorkingDirectory = InstallPath;
                // WindowStyle 1 opens the target in a normal window.
                shortcut.WindowStyle = 1;
                shortcut.Description = ServerConfigXml.GetNodeValue("AutoUpdater/Updater/Description");
                // ",0" takes the first icon embedded in the main program's file.
                shortcut.IconLocation = InstallPath + "\\" + MainAppFile + ",0";

                shortcut.Save();
            }
            catch (Exception ex)
            {
                lib.Logger.Logger.WriteException(this.GetType().Name, "CreateDesktopShortcut()", ex.ToString());
                MessageBox.Show("创建桌面快捷方式失败", "提示");
            }
        }

        /// <summary>
        /// 创建开始->程序菜单
        /// </summary>
        public void CreateStartmenu()
        {
            try
            {
                IWshRuntimeLibrary.WshShell WshUtility = new IWshRuntimeLibrary.WshShellClass();
                String startmenuName = ServerConfigXml.GetNodeValue("AutoUpdater/Application/StartmenuName");

                //处理快捷方式生成到文件夹处理
                String[] arrStrNames = startmenuName.Split('\\');
                // "Folder\Sub\Item" gives folder "Folder\Sub" and item "Item"; a name with no
                // backslash leaves the folder null, so the link goes straight into the Programs
                // folder.
                String startmenuFolder = null;
                String startmenuItemName = arrStrNames[arrStrNames.Length - 1];
                if (arrStrNames.Length > 1)
                {
                    startmenuFolder = startmenuName.Substring(0, startmenuName.LastIndexOf('\\'));
                }

                String startmenuPath = GetAllUsersStartMenuFolderPath() + "\\" + startmenuFolder;
                // CreateDirectory returns the existing folder without error, so this is safe to
                // repeat on later runs.
                DirectoryInfo di = Directory.CreateDirectory(startmenuPath);//若不存在则创建文件夹
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)WshUtility.CreateShortcut(di.FullName + "\\" + startmenuItemName + ".lnk");

                shortcut.TargetPath = InstallPath + "\\AutoUpdate.exe";
                shortcut.WorkingDirectory = InstallPath;
                shortcut.WindowStyle = 1;
                shortcut.Description = ServerConfigXml.GetNodeValue("AutoUpdater/Updater/Description");
                shortcut.IconLocation = InstallPath + "\\" + MainAppFile + ",0";

                shortcut.Save();
            }
            catch (Exception ex)
            {
                lib.Logger.Logger.WriteException(this.GetType().Name, "CreateStartmenu", ex.ToString());
                MessageBox.Show("创建[开始]菜单失败", "提示");
            }
        }

        /// <summary>
        /// 创建启动组快捷方式
        /// </summary>
        public void CreateStartup()
        {
            // Puts a link named like the desktop one into the all-users Startup folder, so the
            // updater runs when a user signs in.
            try
            {
                IWshRuntimeLibrary.WshShell WshUtility = new IWshRuntimeLibrary.WshShellClass();
                String desktopName = ServerConfigXml.GetNodeValue("AutoUpdater/Application/DesktopName");
                String startupPath = GetAllUsersStartupFolderPath();
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)WshUtility.CreateShortcut(startupPath + "\\" + desktopName + ".lnk");

                shortcut.TargetPath = InstallPath + "\\AutoUpdate.exe";
                shortcut.WorkingDirectory = InstallPath;
                shortcut.WindowStyle = 1;
                shortcut.Description = ServerConfigXml.GetNodeValue("AutoUpdater/Updater/Description");
                shortcut.IconLocation = InstallPath + "\\" + MainAppFile + ",0";
                shortcut.Save();
            }
            catch (Exception ex)
            {
                lib.Logger.Logger.WriteException(this.GetType().Name, "CreateStartup", ex.ToString());
                MessageBox.Show("创建开机启动菜单失败", "提示");
            }
        }

        /// <summary>
        /// 开始下载文件事件
        /// </summary>
        public event FileDownloadEventHandler BeginDownloadFile;

        /// <summary>
        /// 下载文件完毕事件
        /// </summary>
        public event FileDownloadEventHandler EndDownloadFile;

        /// <summary>
        /// 下载文件进度事件
        /// </summary>
        public event FileDownloadEventHandler DownloadFileProgress;

        /// <summary>
        /// 下载文件错误
        /// </summary>
        public event FileDownloadEventHandler DownloadFileError;

        /// <summary>
        /// Raised once by DownloadUpdateFiles after its file loop ends.
        /// </summary>
        public event EventHandler DownloadFinish;

        protected virtual void OnDownloadFinish()
        {
            if (DownloadFinish != null)
                DownloadFinish(this, EventArgs.Empty);
        }

        /// <summary>
        /// The size argument is the total length, or the buffered length once an unknown length is
        /// resolved.
        /// </summary>
        protected virtual void OnBeginDownload(String fileName, String serverFilePath, String localFilePath, Int64 size, String message)
        {
            if (BeginDownloadFile != null)
            {
                BeginDownloadFile(fileName, serverFilePath, localFilePath, size, message);
            }
        }

        protected virtual void OnEndDownload(String fileName, String serverFilePath, String localFilePath, Int64 size, String message)
        {
            if (EndDownloadFile != null)
            {
                EndDownloadFile(fileName, serverFilePath, localFilePath, size, message);
            }
        }

        protected virtual void OnDownloadFileProgress(String fileName, String serverFilePath, String localFilePath, Int64 size, String message)
        {
            if (DownloadFileProgress != null)
            {
                DownloadFileProgress(fileName, serverFilePath, localFilePath, size, message);
            }
        }

        protected virtual void OnDownloadError(String fileName, String serverFilePath, String localFilePath, Int64 size, String message)
        {
            if (DownloadFileError != null)
            {
                DownloadFileError(fileName, serverFilePath, localFilePath, size, message);
            }
        }

        /// <summary>
        /// Resolves shell folder paths by CSIDL number; each helper below passes a buffer of
        /// MAX_PATH characters that receives the path.
        /// </summary>
        [DllImport("shfolder.dll", CharSet = CharSet.Auto)]
        static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, int dwFlags, StringBuilder lpszPath);

        private string GetAllUsersDesktopFolderPath()
        {
            const int MAX_PATH = 260;
            const int CSIDL_COMMON_DESKTOPDIRECTORY = 25;

            StringBuilder path = new StringBuilder(MAX_PATH);
            // The return code is not checked; the method returns whatever text the call wrote into
            // the buffer.
            SHGetFolderPath(IntPtr.Zero, CSIDL_COMMON_DESKTOPDIRECTORY, IntPtr.Zero, 0, path);

            return path.ToString();
        }

        private string GetAllUsersStartMenuFolderPath()
        {
            const int MAX_PATH = 260;
            // Common Programs is the all-users Start menu folder, and CreateStartmenu builds its
            // subfolders under it.
            const int CSIDL_COMMON_PROGRAMS = 23;

            StringBuilder sb = new StringBuilder(MAX_PATH);
            SHGetFolderPath(IntPtr.Zero, CSIDL_COMMON_PROGRAMS, IntPtr.Zero, 0, sb);

            return sb.ToString();
        }

        private string GetAllUsersStartupFolderPath()
        {
            const int MAX_PATH = 260;
            const int CSIDL_COMMON_STARTUP = 24;

            StringBuilder sb = new StringBuilder(MAX_PATH);
            // The all-users Startup folder is used, so the link applies to every account on the
            // machine.
            SHGetFolderPath(IntPtr.Zero, CSIDL_COMMON_STARTUP, IntPtr.Zero, 0, sb);

            return sb.ToString();
        }

    }
}
