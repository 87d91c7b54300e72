/*
 * Appends timestamped lines to one text file on the desktop, named once at class initialization
 * with the current Unix time in milliseconds. A lock serializes appends within the process, and
 * any failure is rethrown wrapped with the message "Minilog failed".
 */
using System;
using System.IO;
using Util.Shared.Async;

namespace Util.Shared.Core.Debugging
{
    public static class MiniLog
    {
        static readonly object Lock = new object();
        static readonly string FileName = string.Format("{0}/minilog_{1}.txt",
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            DateTime.Now.GetUnixTimestampMillis());

        public static void WriteLine(string text)
        {
            try
            {
                text = string.Format("[ {0} ] {1}{2}", DateTime.Now.ToString(), text, Environment.NewLine);

                lock (Lock)
                {
                    File.AppendAllText(FileName, text, Misc.UTF8NoBOM);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Minilog failed", e);
            }
        }
    }
}
