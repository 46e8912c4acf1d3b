/*
 * Runs the built AutoUpdate.exe, or this assembly's own Main, as mono child processes inside a
 * temporary install folder, with lists and files served from a loopback HttpListener. Each test
 * writes both UpdateList.xml copies with WriteLists and runs a program with Run. It then checks
 * installed files, the Log folder, shortcut files under home and the Client.log that a started
 * client appends. Copies of /bin/sleep give running processes with chosen names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace AutoUpdate.Tests
{
    // 每个测试一个临时目录：install 放程序，server 由本机的更新服务器提供，home 是快捷方式所在的 HOME。
    // 同一个类里的测试依次运行，假装正在运行的客户端不会影响别的测试。
    public class AppUpdaterTests
    {
        static readonly String BinDir = AppDomain.CurrentDomain.BaseDirectory;
        readonly String root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly String install, server, url;

        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a fresh GUID-named root and its
        /// own server; File.Copy throws if one of the four files is missing from the test output
        /// folder.
        /// </summary>
        public AppUpdaterTests()
        {
            install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
            server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
            Directory.CreateDirectory(Path.Combine(root, "home"));
            foreach (String file in new[] { "AutoUpdate.exe", "Interop.IWshRuntimeLibrary.dll", "libshfolder.so", "AutoUpdate.Tests.exe" })
            {
                File.Copy(Path.Combine(BinDir, file), Path.Combine(install, file));
            }
            url = Serve(server);
        }

        [Fact]
        public void UpdateCopiesChangedFilesAndStartsClient()
        {
            File.Copy(Path.Combine(BinDir, "Client.exe"), Path.Combine(server, "Client.exe"));
            Directory.CreateDirectory(Path.Combine(server, "sub"));
            File.WriteAllText(Path.Combine(server, "sub", "b.txt"), "新文件");
            File.WriteAllText(Path.Combine(server, "same.txt"), "服务器");
            File.WriteAllText(Path.Combine(install, "same.txt"), "本地");
            // Local hashes are Client.exe=1 and same.txt=1, and the server has Client.exe=2,
            // sub\b.txt=1 and same.txt=1, so same.txt is expected to keep its local text. The
            // first URL is a closed port, so files arrive only if the second URL is tried.
            String serverList = WriteLists("", new[] { ClosedUrl(), url }, "Client.exe=1", "same.txt=1", "|", "Client.exe=2", @"sub\b.txt=1", "same.txt=1");
            File.Copy("/bin/sleep", Path.Combine(install, "lis.client.messageclient.exe"));
            // The assertion after the run expects the updater to end this 60-second process within
            // 5 seconds.
            Process messageClient = Start(Path.Combine(install, "lis.client.messageclient.exe"));

            Run("AutoUpdate.exe 参数1");

            Assert.True(messageClient.WaitForExit(5000));
            Assert.Equal("新文件", File.ReadAllText(Path.Combine(install, "sub", "b.txt")));
            Assert.Equal("本地", File.ReadAllText(Path.Combine(install, "same.txt")));
            Assert.Equal(serverList, File.ReadAllText(Path.Combine(install, "UpdateList.xml")));
            // The Client stub logs its arguments and working directory, so this checks that 参数1 is
            // passed on and that the client starts in install.
            Assert.Equal("已启动 参数:参数1 工作目录:" + install, WaitForFile(Path.Combine(install, "Client.log")).Trim());
        }

        [Fact]
        public void NoServerLogsAndStartsClientAsItIs()
        {
            File.Copy(Path.Combine(BinDir, "Client.exe"), Path.Combine(install, "Client.exe"));
            WriteLists("", new[] { ClosedUrl(), ClosedUrl() }, "Client.exe=1");

            Run("AutoUpdate.exe");

            Assert.Contains("下载更新配置文件", ReadLog());
            Assert.Contains("已启动", WaitForFile(Path.Combine(install, "Client.log")));
            // Directory.GetFiles throws when Temp is absent, so this also requires that the folder
            // exists.
            Assert.Empty(Directory.GetFiles(Path.Combine(install, "Temp")));
        }

        [Fact]
        public void RunningClientIsNotStartedAgain()
        {
            File.Copy(Path.Combine(BinDir, "Client.exe"), Path.Combine(install, "Client.exe"));
            WriteLists("", new[] { url });
            File.Copy("/bin/sleep", Path.Combine(root, "Client.exe"));
            // This Client.exe sits in root, not install, so only its process name matches the
            // entry point.
            using (Process runningClient = Start(Path.Combine(root, "Client.exe")))
            {
                Run("AutoUpdate.exe");
                // This gives a client started by the updater time to write Client.log before the
                // check that it never ran.
                Thread.Sleep(3000);
                runningClient.Kill();
            }

            Assert.False(File.Exists(Path.Combine(install, "Client.log")));
        }

        [Fact]
        public void ShortcutsPointAtInstalledUpdater()
        {
            File.WriteAllText(Path.Combine(server, "a.txt"), "a");
            // a.txt is absent locally and has hash 1 on the server, so there is one update and
            // both shortcut branches run.
            WriteLists(@"<DesktopName>桌面</DesktopName><StartmenuName>菜单\程序</StartmenuName>", new[] { url }, "|", "a.txt=1");

            Run("AutoUpdate.exe");

            foreach (String shortcut in new[] { "Desktop/桌面.lnk", "Programs/菜单/程序.lnk", "Startup/桌面.lnk" })
            {
                // The stub's Save writes TargetPath first and Description fourth, hence indexes 0
                // and 3.
                String[] lines = File.ReadAllLines(Path.Combine(root, "home", shortcut));
                Assert.Equal(install + "\\AutoUpdate.exe", lines[0]);
                Assert.Equal("说明", lines[3]);
            }
        }

        [Fact]
        public void DownloadKeepsToTempAndSkipsBadFiles()
        {
            foreach (String file in new[] { "ok.txt", "nolength.txt", "short.txt" })
            {
                File.WriteAllText(Path.Combine(server, file), file);
            }
            // split is 0, so the local list is empty; there are six entries but five distinct
            // names, and the 5 printed first counts ok.txt once.
            String serverList = WriteLists("", new[] { url }, "|", @"..\x.txt=1", "missing.txt=1", "nolength.txt=1", "short.txt=1", "ok.txt=1", "ok.txt=2");

            // nolength.txt completes without a Content-Length, while short.txt fails because the
            // server cuts its body short.
            Assert.Equal(@"5 错误:..\x.txt 错误:missing.txt 完成:nolength.txt 错误:short.txt 完成:ok.txt 结束", Run("AutoUpdate.Tests.exe download"));

            // Resolved against Temp, ..\x.txt names install\x.txt, and no file may appear there.
            Assert.False(File.Exists(Path.Combine(install, "x.txt")));
            Assert.Equal("ok.txt", File.ReadAllText(Path.Combine(install, "Temp", "ok.txt")));
            Assert.Equal("nolength.txt", File.ReadAllText(Path.Combine(install, "Temp", "nolength.txt")));
            Assert.False(File.Exists(Path.Combine(install, "Temp", "short.txt")));
            Assert.Contains("(404) Not Found", ReadLog());

            // 有文件没下载成功时，程序不把 Temp\ 复制到安装目录，列表也不换
            Run("AutoUpdate.exe");
            Assert.False(File.Exists(Path.Combine(install, "ok.txt")));
            Assert.NotEqual(serverList, File.ReadAllText(Path.Combine(install, "UpdateList.xml")));
        }

        [Fact]
        public void IniConfigReadsSettingOrDefault()
        {
            String iniFile = Path.Combine(install, "Config.ini");
            // NoticFourceUpdate has spaces around '=' and a capitalised value, and Key is set only
            // under [Other].
            File.WriteAllText(iniFile, "[Other]\r\nKey=false\r\n[Setting]\r\nNoticFourceUpdate = False\r\n");
            Assert.Equal("False", Run("AutoUpdate.Tests.exe ini Setting NoticFourceUpdate"));
            Assert.Equal("True", Run("AutoUpdate.Tests.exe ini Setting Key"));
            File.Delete(iniFile);
            Assert.Equal("True", Run("AutoUpdate.Tests.exe ini Setting NoticFourceUpdate"));
        }

        // 复制到安装目录后运行的测试程序：在本进程中订阅 AppUpdater 的事件并下载，或读取 Config.ini
        static void Main(String[] args)
        {
            // Any first argument other than ini takes the download path; Main needs at least one
            // argument.
            if (args[0] == "ini")
            {
                Console.Write(IniConfigMgr.GetConfig(args[1], args[2], true));
                return;
            }
            AppUpdater appUpdater = new AppUpdater(new String[0]);
            appUpdater.DownloadFileError += (fileName, serverFilePath, localFilePath, size, message) => Console.Write("错误:" + fileName + " ");
            appUpdater.EndDownloadFile += (fileName, serverFilePath, localFilePath, size, message) => Console.Write("完成:" + fileName + " ");
            appUpdater.DownloadFinish += (sender, e) => Console.Write("结束");
            Console.Write(appUpdater.CheckForUpdate() + " ");
            appUpdater.DownloadUpdateFiles();
        }

        // 文件写成 "名称=Hash"："|" 之前的进本地列表，之后的进服务器列表（没有 "|" 时两边相同）；返回服务器列表
        String WriteLists(String application, String[] urls, params String[] files)
        {
            // Example: for "a=1", "|", "a=2", split is 1, so the server gets a=2 and the local
            // list gets a=1; with no "|", split is -1 and both lists get every entry.
            int split = Array.IndexOf(files, "|");
            String serverList = UpdateList(application, urls, files.Skip(split + 1));
            File.WriteAllText(Path.Combine(server, "UpdateList.xml"), serverList);
            File.WriteAllText(Path.Combine(install, "UpdateList.xml"), UpdateList(application, urls, split < 0 ? files : files.Take(split)));
            return serverList;
        }

        /// <summary>
        /// Values are pasted in unescaped, so they must be valid XML text; "sub\b.txt=1" becomes
        /// &lt;File Name="sub\b.txt" Hash="1" /&gt;.
        /// </summary>
        static String UpdateList(String application, String[] urls, System.Collections.Generic.IEnumerable<String> files)
        {
            return "<AutoUpdater><Updater>" + String.Concat(urls.Select(url => "<Url>" + url + "</Url>")) + "<Description>说明</Description></Updater>"
                + "<Application><EntryPoint>Client.exe</EntryPoint>" + application + "</Application><Files>"
                + String.Concat(files.Select(file => "<File Name=\"" + file.Split('=')[0] + "\" Hash=\"" + file.Split('=')[1] + "\" />")) + "</Files></AutoUpdater>";
        }

        // 在安装目录中用 mono 运行，HOME 指向临时目录；返回标准输出
        String Run(String arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = install };
            startInfo.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            // MONO_IOMAP=all lets Mono accept Windows-style paths, such as backslash separators
            // and mismatched case.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(startInfo))
            {
                // Output is read before waiting so that a full pipe cannot block the child; a
                // nonzero exit code, as from an unhandled exception, fails the test.
                String output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        // 以假名运行 sleep：进程名取自文件名
        static Process Start(String fakeExe)
        {
            return Process.Start(new ProcessStartInfo(fakeExe, "60") { UseShellExecute = false });
        }

        // 本机的更新服务器：nolength.txt 不给长度，short.txt 给的长度比内容多一个字节，发完内容就断开
        static String Serve(String folder)
        {
            String prefix = "http://127.0.0.1:" + FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // For example, /sub/b.txt maps to folder/sub/b.txt.
                    String file = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                    if (File.Exists(file))
                    {
                        byte[] content = File.ReadAllBytes(file);
                        if (!file.EndsWith("nolength.txt"))
                        {
                            // short.txt holds 9 bytes and is announced as 10; after the 9 bytes,
                            // Abort drops the connection, so the reader gets an incomplete body.
                            context.Response.ContentLength64 = content.Length + (file.EndsWith("short.txt") ? 1 : 0);
                        }
                        context.Response.OutputStream.Write(content, 0, content.Length);
                        if (file.EndsWith("short.txt"))
                        {
                            context.Response.Abort();
                            // continue skips Close because the response is already aborted.
                            continue;
                        }
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return prefix;
        }

        static String ClosedUrl()
        {
            // FreePort releases the port right away, so connections there are refused.
            return "http://127.0.0.1:" + FreePort();
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static String WaitForFile(String path)
        {
            // Polls up to 200 times at 100 ms, about 20 seconds, and then waits 200 ms so the
            // writer can finish; a file that never appears makes ReadAllText throw.
            for (int i = 0; i < 200 && !File.Exists(path); ++i)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(200);
            return File.ReadAllText(path);
        }

        String ReadLog()
        {
            // Logger writes to install\Log when run from install; GetFiles throws if that folder
            // was never created.
            return String.Concat(Directory.GetFiles(Path.Combine(install, "Log")).Select(File.ReadAllText));
        }
    }
}
