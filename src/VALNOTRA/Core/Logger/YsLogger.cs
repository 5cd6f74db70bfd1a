/*
 * Appends timestamped ERROR lines to a log file named after the logger and rotates the files by
 * size. Each Error call takes one static lock shared by every instance and creates the folder if
 * needed. It rotates when the existing file plus the line's UTF-8 size would pass the limit, then
 * appends the line.
 */
using System;
using System.IO;
using System.Text;

namespace VALNOTRA.Core.Logger
{
    /// <summary>
    /// 文件日志：写入 path 下以 name 命名的文件，超过 maxFileSize 时换新文件，最多保留 maxFileCount 个
    /// </summary>
    public class YsLogger
    {
        private static readonly object s_lock = new object();
        private readonly string m_file;
        private readonly long m_maxFileSize;
        private readonly int m_maxFileCount;

        public YsLogger(string name, string path, long maxFileSize, int maxFileCount)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            }
            // Invalid file-name characters become underscores, so the name a/b writes a_b.log.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            m_file = Path.Combine(path, name + ".log");
            m_maxFileSize = maxFileSize;
            m_maxFileCount = maxFileCount;
        }

        public void Error(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [ERROR] " + message + Environment.NewLine;
            lock (s_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(m_file));
                FileInfo info = new FileInfo(m_file);
                // With maxFileCount 3, a rotation deletes name.2.log and renames name.1.log to
                // name.2.log and name.log to name.1.log, so the line starts a new name.log; with
                // maxFileCount 1 the full file itself is deleted. A line longer than the limit is
                // still written.
                if (info.Exists && info.Length + Encoding.UTF8.GetByteCount(line) > m_maxFileSize)
                {
                    //name.log -> name.1.log -> name.2.log ...，最旧的删除
                    File.Delete(__RolledFile(m_maxFileCount - 1));
                    for (int i = m_maxFileCount - 1; i > 0; i--)
                    {
                        if (File.Exists(__RolledFile(i - 1))) File.Move(__RolledFile(i - 1), __RolledFile(i));
                    }
                }
                File.AppendAllText(m_file, line);
            }
        }

        private string __RolledFile(int index)
        {
            return index == 0 ? m_file : Path.ChangeExtension(m_file, index + ".log");
        }
    }
}
