using System;

namespace AutoUpdate
{
    static class Program
    {
        /// <summary>
        /// 检测更新，下载并覆盖到安装目录，创建快捷方式，最后启动客户端
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            AppUpdater appUpdater = new AppUpdater(args);
            if (appUpdater.LocalConfigXml == null)
            {
                return;
            }

            if (appUpdater.CheckForUpdate() > 0)
            {
                appUpdater.DownloadUpdateFiles();
                AppUpdater.CopyDirectoryFiles(appUpdater.TempUpdatePath, appUpdater.InstallPath);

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

            if (appUpdater.ServerConfigXml == null || !appUpdater.IsMainAppRunning())
            {
                appUpdater.RunMainApp();
            }
        }
    }
}
