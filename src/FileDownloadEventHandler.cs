using System;

namespace AutoUpdate
{
    /// <summary>
    /// 文件下载事件
    /// </summary>
    public delegate void FileDownloadEventHandler(String fileName, String serverFilePath, String localFilePath, Int64 size, String message);
}
