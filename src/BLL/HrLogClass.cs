/*
 * Appends timestamped lines to a file under Log in the program directory, with one file per log
 * name per day.
 */
using System;
using System.IO;

namespace MyHRBLL.HrLog
{
    /// <summary>
    /// 日志文件：程序目录 Log 下，每个名称每天一个文件
    /// </summary>
    public class HrLogClass
    {
        private static readonly object _lock = new object();

        public static void WriteLog(string strLog, string logName)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Log");
            DateTime now = DateTime.Now;
            // Directory creation and the append sit under one process-wide lock, so two threads
            // never write to a file at the same time.
            lock (_lock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, logName + now.ToString("yyyyMMdd") + ".log"),
                    now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + strLog + Environment.NewLine);
            }
        }
    }
}
