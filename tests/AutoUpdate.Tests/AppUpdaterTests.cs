using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace AutoUpdate.Tests
{
    // 同一个类里的测试依次运行：一个测试假装客户端正在运行时，不会影响别的测试
    public class AppUpdaterTests
    {
        static readonly String BinDir = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void UpdateCopiesChangedFilesAndStartsClient()
        {
            String root = NewInstall();
            String install = Path.Combine(root, "install");
            String url = Serve(Path.Combine(root, "server"));
            File.Copy(Path.Combine(BinDir, "Client.exe"), Path.Combine(root, "server", "Client.exe"));
            Directory.CreateDirectory(Path.Combine(root, "server", "sub"));
            File.WriteAllText(Path.Combine(root, "server", "sub", "b.txt"), "新文件");
            File.WriteAllText(Path.Combine(root, "server", "same.txt"), "服务器");
            File.WriteAllText(Path.Combine(install, "same.txt"), "本地");
            String serverList = UpdateList(new[] { url }, "", "Client.exe=2", @"sub\b.txt=1", "same.txt=1");
            File.WriteAllText(Path.Combine(root, "server", "UpdateList.xml"), serverList);
            File.WriteAllText(Path.Combine(install, "UpdateList.xml"), UpdateList(new[] { ClosedUrl(), url }, "", "Client.exe=1", "same.txt=1"));
            File.Copy("/bin/sleep", Path.Combine(install, "lis.client.messageclient.exe"));
            Process messageClient = Process.Start(new ProcessStartInfo(Path.Combine(install, "lis.client.messageclient.exe"), "60") { UseShellExecute = false });

            RunUpdater(root, "参数1");

            Assert.True(messageClient.WaitForExit(5000));
            Assert.Equal("新文件", File.ReadAllText(Path.Combine(install, "sub", "b.txt")));
            Assert.Equal("本地", File.ReadAllText(Path.Combine(install, "same.txt")));
            Assert.Equal(serverList, File.ReadAllText(Path.Combine(install, "UpdateList.xml")));
            Assert.Equal("已启动 参数:参数1 工作目录:" + install, WaitForFile(Path.Combine(install, "Client.log")).Trim());
        }

        [Fact]
        public void NoServerLogsAndStartsClientAsItIs()
        {
            String root = NewInstall();
            String install = Path.Combine(root, "install");
            File.Copy(Path.Combine(BinDir, "Client.exe"), Path.Combine(install, "Client.exe"));
            File.WriteAllText(Path.Combine(install, "UpdateList.xml"), UpdateList(new[] { ClosedUrl(), ClosedUrl() }, "", "Client.exe=1"));

            RunUpdater(root, "");

            Assert.Contains("下载更新配置文件", ReadLog(install));
            Assert.Contains("已启动", WaitForFile(Path.Combine(install, "Client.log")));
            Assert.False(Directory.Exists(Path.Combine(install, "Temp")) && Directory.GetFiles(Path.Combine(install, "Temp")).Length > 0);
        }

        [Fact]
        public void RunningClientIsNotStartedAgain()
        {
            String root = NewInstall();
            String install = Path.Combine(root, "install");
            String url = Serve(Path.Combine(root, "server"));
            File.Copy(Path.Combine(BinDir, "Client.exe"), Path.Combine(install, "Client.exe"));
            File.WriteAllText(Path.Combine(root, "server", "UpdateList.xml"), UpdateList(new[] { url }, ""));
            File.WriteAllText(Path.Combine(install, "UpdateList.xml"), UpdateList(new[] { url }, ""));
            File.Copy("/bin/sleep", Path.Combine(root, "Client.exe"));
            using (Process runningClient = Process.Start(new ProcessStartInfo(Path.Combine(root, "Client.exe"), "60") { UseShellExecute = false }))
            {
                RunUpdater(root, "");
                Thread.Sleep(3000);
                runningClient.Kill();
            }

            Assert.False(File.Exists(Path.Combine(install, "Client.log")));
        }

        [Fact]
        public void ShortcutsPointAtInstalledUpdater()
        {
            String root = NewInstall();
            String install = Path.Combine(root, "install");
            String url = Serve(Path.Combine(root, "server"));
            File.WriteAllText(Path.Combine(root, "server", "a.txt"), "a");
            File.WriteAllText(Path.Combine(root, "server", "UpdateList.xml"),
                UpdateList(new[] { url }, @"<DesktopName>桌面</DesktopName><StartmenuName>菜单\程序</StartmenuName>", "a.txt=1"));
            File.WriteAllText(Path.Combine(install, "UpdateList.xml"), UpdateList(new[] { url }, ""));

            RunUpdater(root, "");

            foreach (String shortcut in new[] { @"Desktop/桌面.lnk", @"Programs/菜单/程序.lnk", @"Startup/桌面.lnk" })
            {
                String[] lines = File.ReadAllLines(Path.Combine(root, "home", shortcut));
                Assert.Equal(install + "\\AutoUpdate.exe", lines[0]);
                Assert.Equal("说明", lines[3]);
            }
        }

        [Fact]
        public void DownloadKeepsToTempAndSkipsBadFiles()
        {
            String root = NewInstall();
            String install = Path.Combine(root, "install");
            String url = Serve(Path.Combine(root, "server"));
            File.WriteAllText(Path.Combine(root, "server", "ok.txt"), "ok");
            File.WriteAllText(Path.Combine(root, "server", "UpdateList.xml"), UpdateList(new[] { url }, "", @"..\x.txt=1", "missing.txt=1", "ok.txt=1", "ok.txt=2"));
            File.WriteAllText(Path.Combine(install, "UpdateList.xml"), UpdateList(new[] { url }, ""));

            Assert.Equal(@"3 错误:..\x.txt 完成:ok.txt 结束", Run(root, "AutoUpdate.Tests.exe download"));

            Assert.False(File.Exists(Path.Combine(install, "x.txt")));
            Assert.Equal("ok", File.ReadAllText(Path.Combine(install, "Temp", "ok.txt")));
            Assert.Contains("(404) Not Found", ReadLog(install));
        }

        [Fact]
        public void IniConfigReadsSettingOrDefault()
        {
            String root = NewInstall();
            String iniFile = Path.Combine(root, "install", "Config.ini");
            File.WriteAllText(iniFile, "[Other]\r\nKey=false\r\n[Setting]\r\nNoticFourceUpdate = False\r\n");
            Assert.Equal("False", Run(root, "AutoUpdate.Tests.exe ini Setting NoticFourceUpdate"));
            Assert.Equal("True", Run(root, "AutoUpdate.Tests.exe ini Setting Key"));
            File.Delete(iniFile);
            Assert.Equal("True", Run(root, "AutoUpdate.Tests.exe ini Setting NoticFourceUpdate"));
        }

        // 在安装目录中运行的测试程序：在本进程中订阅 AppUpdater 的事件并下载，或读取 Config.ini
        static void Main(String[] args)
        {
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

        static String UpdateList(String[] urls, String application, params String[] files)
        {
            return "<AutoUpdater><Updater>" + String.Concat(urls.Select(url => "<Url>" + url + "</Url>")) + "<Description>说明</Description></Updater>"
                + "<Application><EntryPoint>Client.exe</EntryPoint>" + application + "</Application><Files>"
                + String.Concat(files.Select(file => "<File Name=\"" + file.Split('=')[0] + "\" Hash=\"" + file.Split('=')[1] + "\" />")) + "</Files></AutoUpdater>";
        }

        // 临时目录：install 放程序，server 是更新服务器的目录，home 是快捷方式所在的 HOME
        static String NewInstall()
        {
            String root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            foreach (String folder in new[] { "install", "server", "home" })
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
            }
            foreach (String file in new[] { "AutoUpdate.exe", "Interop.IWshRuntimeLibrary.dll", "libshfolder.so", "AutoUpdate.Tests.exe" })
            {
                File.Copy(Path.Combine(BinDir, file), Path.Combine(root, "install", file));
            }
            return root;
        }

        static void RunUpdater(String root, String arg)
        {
            Run(root, "AutoUpdate.exe " + arg);
        }

        // 在安装目录中用 mono 运行，HOME 指向临时目录；返回标准输出
        static String Run(String root, String arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.Combine(root, "install") };
            startInfo.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(startInfo))
            {
                String output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        static String Serve(String folder)
        {
            int port = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    String file = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                    if (File.Exists(file))
                    {
                        byte[] content = File.ReadAllBytes(file);
                        context.Response.ContentLength64 = content.Length;
                        context.Response.OutputStream.Write(content, 0, content.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return "http://127.0.0.1:" + port;
        }

        static String ClosedUrl()
        {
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
            for (int i = 0; i < 200 && !File.Exists(path); ++i)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(200);
            return File.ReadAllText(path);
        }

        static String ReadLog(String folder)
        {
            return String.Concat(Directory.GetFiles(Path.Combine(folder, "Log")).Select(File.ReadAllText));
        }
    }
}
