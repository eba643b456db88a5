/*
 * Appends error entries to a Unicode log file in the application folder, rotating it into a single
 * backup once it reaches MaxLogSize bytes. WriteExceptionLog checks the size before each write,
 * and CheckLogFileLength reports its own failures through WriteExceptionLog with _rotationFailed
 * set, which stops the two calling each other again.
 */
using System;
using System.IO;
using System.Text;

namespace DRAMEVAN.Utils.CE.Misc
{
    public static class Log
    {
        private static string _log_file = "log.txt";
        private static string _log_file_bkp = "log1.txt";
        /// <summary>
        /// Left at 0, every write finds an existing log at or over the limit and rotates it.
        /// </summary>
        public static long MaxLogSize;
        /// <summary>
        /// Set while a failed rotation is logged, so that the entry is written without rotating
        /// again.
        /// </summary>
        private static bool _rotationFailed;

        public static void WriteExceptionLog(string msg, string stack)
        {
            if (!_rotationFailed) CheckLogFileLength();
            // Any write failure is swallowed, so logging does not throw to the caller.
            try
            {
                using (StreamWriter s = new StreamWriter(cApp.GetAppPath() + _log_file, true, Encoding.Unicode))
                {
                    s.WriteLine("[ERROR]: Time (UTC): " + DateTime.UtcNow.ToUniversalTime() + "; Time (Local): " + DateTime.Now.ToString());
                    s.WriteLine(string.Format("Msg: {0}", msg));
                    s.WriteLine(string.Format("Stack: {0}", stack));
                    s.WriteLine(" ");
                    s.Close();
                }
            }
            catch
            {
            }
        }

        public static void CheckLogFileLength()
        {
            try
            {
                if (File.Exists(cApp.GetAppPath() + _log_file))
                {
                    FileInfo fi = new FileInfo(cApp.GetAppPath() + _log_file);
                    if (fi.Length >= MaxLogSize)
                    {
                        // Copying with overwrite and then deleting keeps one previous log,
                        // replacing the old backup.
                        fi.CopyTo(cApp.GetAppPath() + _log_file_bkp,true);
                        fi.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                _rotationFailed = true;
                WriteExceptionLog(e.Message, e.StackTrace);
                _rotationFailed = false;
            }
        }

    }
}
