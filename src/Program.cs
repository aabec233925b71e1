/*
 * Command-line entry point that opens the given serial port at the given baud rate and splits the
 * HEX file into two sequence lines and the remaining data lines. It then starts the update, prints
 * each result message, and closes the port once Enter is pressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BradeLin
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("用法: mono BradeLin.exe 串口 波特率 HEX文件");
                return;
            }
            ComDownload myComDownload = new ComDownload();
            // TrimEnd strips trailing whitespace, so messages that already end in a line break
            // don't leave blank lines after WriteLine.
            myComDownload.DownloadResult += Msg => Console.WriteLine(Msg.TrimEnd());
            if (!myComDownload.COM_open(args[0], args[1]))
            {
                Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]错误:串口" + args[0] + "打开失败！");
                return;
            }
            //HEX文件前两行是序列行，其余是下载数据
            String[] HexLines = File.ReadAllLines(args[2]);
            // A file with fewer than two lines makes this indexing throw IndexOutOfRangeException.
            StringBuilder[] SequenceLine = { new StringBuilder(HexLines[0]), new StringBuilder(HexLines[1]) };
            List<String> DownloadStream = new List<String>(HexLines);
            DownloadStream.RemoveRange(0, 2);
            myComDownload.COM_ClearBuffer();
            myComDownload.COM_StartUpdate(DownloadStream, SequenceLine);
            //等待回车，如同等待主窗体关闭
            Console.ReadLine();
            myComDownload.COM_close();
        }
    }
}
