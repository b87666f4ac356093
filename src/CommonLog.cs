/*
 * Appends timestamped lines to a log file beside the executable, through one shared writer that is
 * thread-safe and flushes after each write.
 */
using System;
using System.IO;

namespace WebVideoServer
{
    static class CommonLog
    {
        private static TextWriter m_Logger = TextWriter.Synchronized(new StreamWriter(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebVideoServer.log"), true) { AutoFlush = true });

        public static TextWriter GetLogger()
        {
            return m_Logger;
        }

        public static void Info(string msg)
        {
            m_Logger.WriteLine(DateTime.Now + " " + msg);
        }
    }
}
