/*
 * Appends each message to ComDownload.log in the application base directory, reopening the file on
 * every call under a static lock so that concurrent writers take turns.
 */
using System;
using System.IO;

namespace BradeLin
{
    class LogHelper
    {
        //所有串口共用一个日志文件，放在程序目录下，多个串口同时写日志时依次写入
        private static readonly Object LogLock = new Object();

        public void WriteLog(String Msg)
        {
            lock (LogLock)
            {
                //共享打开：COM_closeFromOutside中止的线程留下未关闭的文件时，之后仍能写入
                using (StreamWriter Writer = new StreamWriter(new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ComDownload.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                {
                    // No newline is added here, so callers supply their own line endings.
                    Writer.Write(Msg);
                }
            }
        }
    }
}
