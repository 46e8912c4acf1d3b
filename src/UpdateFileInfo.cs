/*
 * Holds the data for one file to update; the class has no behavior of its own.
 */
using System;

namespace AutoUpdate
{
    /// <summary>
    /// 待更新的文件
    /// </summary>
    public class UpdateFileInfo
    {
        public int Index { get; set; }
        public String FileName { get; set; }
        public bool IsRequireVersionFile { get; set; }
        public String strHash { get; set; }
    }
}
