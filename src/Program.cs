/*
 * Runs one update pass and then starts the client. When the update check finds files, it downloads
 * them and copies the temporary folder into the install folder only if no DownloadFileError fired.
 * It then creates the shortcuts named in the server list.
 */
using System;

namespace AutoUpdate
{
    static class Program
    {
        /// <summary>
        /// 检测更新，下载并（全部下载成功时）覆盖到安装目录，创建快捷方式，最后启动客户端
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            AppUpdater appUpdater = new AppUpdater(args);
            if (appUpdater.LocalConfigXml == null)
            {
                // With no local list, nothing runs, not even the client.
                return;
            }

            if (appUpdater.CheckForUpdate() > 0)
            {
                bool downloadFailed = false;
                appUpdater.DownloadFileError += (fileName, serverFilePath, localFilePath, size, message) => downloadFailed = true;
                appUpdater.DownloadUpdateFiles();
                if (!downloadFailed)
                {//有文件没下载成功时不覆盖安装目录，下次启动重新更新
                    AppUpdater.CopyDirectoryFiles(appUpdater.TempUpdatePath, appUpdater.InstallPath);
                }

                // GetNodeValue gives empty for a missing node, so without a DesktopName there is
                // neither a desktop nor a startup shortcut.
                if (appUpdater.ServerConfigXml.GetNodeValue("AutoUpdater/Application/DesktopName") != String.Empty)
                {
                    appUpdater.CreateDesktopShortcut();
                    appUpdater.CreateStartup();
                }
                if (appUpdater.ServerConfigXml.GetNodeValue("AutoUpdater/Application/StartmenuName") != String.Empty)
                {
                    appUpdater.CreateStartmenu();
                }
            }

            // Without a server list, the client starts without a check on whether it already runs.
            if (appUpdater.ServerConfigXml == null || !appUpdater.IsMainAppRunning())
            {
                appUpdater.RunMainApp();
            }
        }
    }
}
