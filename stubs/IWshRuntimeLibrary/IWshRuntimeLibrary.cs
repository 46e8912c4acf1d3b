// 替身：Windows 脚本宿主对象模型（IWshRuntimeLibrary）中 AutoUpdate 调用的成员。
// Save() 把快捷方式写成一个文本文件，每行一个字段。
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShell3
    {
        object CreateShortcut(String PathLink);
    }

    public interface WshShell : IWshShell3
    {
    }

    public class WshShellClass : WshShell
    {
        /// <summary>
        /// Unlike the Windows Script Host, which rejects shortcut paths not ending in .lnk or .url,
        /// this accepts any path.
        /// </summary>
        public object CreateShortcut(String PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    public interface IWshShortcut
    {
        String TargetPath { get; set; }
        String WorkingDirectory { get; set; }
        int WindowStyle { get; set; }
        String Description { get; set; }
        String IconLocation { get; set; }
        void Save();
    }

    class WshShortcut : IWshShortcut
    {
        private readonly String fullName;

        public WshShortcut(String fullName)
        {
            this.fullName = fullName;
        }

        public String TargetPath { get; set; }
        public String WorkingDirectory { get; set; }
        public int WindowStyle { get; set; }
        public String Description { get; set; }
        public String IconLocation { get; set; }

        public void Save()
        {
            File.WriteAllLines(fullName, new String[] { TargetPath, WorkingDirectory, WindowStyle.ToString(), Description, IconLocation });
        }
    }
}
