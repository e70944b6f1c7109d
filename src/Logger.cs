using System;
using System.IO;

namespace Connect.Utils
{
    /// <summary>
    /// Writes timestamped lines to a log file, appending to it when it already exists.
    /// </summary>
    public class Logger : IDisposable
    {
        private StreamWriter writer;

        public void Open(string path)
        {
            writer = new StreamWriter(path, true);
            writer.AutoFlush = true;
        }

        public void Log(string message)
        {
            writer.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, message));
        }

        public void Dispose()
        {
            if (writer != null)
            {
                writer.Dispose();
                writer = null;
            }
        }
    }
}
