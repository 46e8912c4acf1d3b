/*
 * Appends entries to a daily log file in a Log folder beside the executable. Both public methods
 * call Write and differ only in the kind label.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace lib.Logger
{
    /// <summary>
    /// 写日志到程序目录下的 Log\yyyyMMdd.log
    /// </summary>
    public static class Logger
    {
        private static readonly object locker = new object();

        /// <summary>
        /// 业务错误
        /// </summary>
        public static void WriteBussError(String source, String action, String message)
        {
            Write("业务错误", source, action, message);
        }

        /// <summary>
        /// 异常
        /// </summary>
        public static void WriteException(String source, String action, String message)
        {
            Write("异常", source, action, message);
        }

        private static void Write(String kind, String source, String action, String message)
        {
            // The lock keeps entries from threads of this process from interleaving; it does not
            // cover other processes.
            lock (locker)
            {
                String logPath = Path.Combine(Application.StartupPath, "Log");
                Directory.CreateDirectory(logPath);
                // Each entry is a header line of time, [kind], source and action, then the message
                // on its own line.
                File.AppendAllText(Path.Combine(logPath, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    String.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2} {3}\r\n{4}\r\n", DateTime.Now, kind, source, action, message));
            }
        }
    }
}
