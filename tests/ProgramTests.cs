/*
 * End-to-end test that runs a copy of BradeLin.exe under mono in a fresh temporary directory
 * against a bootloader stub. It reads console output until a success, failure or timeout line
 * appears and presses Enter. It then checks that the process exited, checks the percentage lines,
 * the records the stub verified, and the log written beside the copied executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace BradeLin
{
    public class ProgramTests
    {
        [Fact]
        public void Start_flashes_every_record_in_order_and_ends_after_Enter()
        {
            //程序复制到自己的目录运行，日志文件不与其它测试共用
            String WorkDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BradeLin.exe"), Path.Combine(WorkDir, "BradeLin.exe"));
            using (Bootloader Board = new Bootloader())
            {
                ProcessStartInfo Info = new ProcessStartInfo("mono", "\"" + Path.Combine(WorkDir, "BradeLin.exe") + "\" " + Board.Port + " 115200 \"" + Bootloader.UpdateHex + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                // The UTF-8 locale, together with StandardOutputEncoding, keeps the Chinese
                // messages intact for the Contains checks.
                Info.EnvironmentVariables["LANG"] = "C.UTF-8";
                Process Start = Process.Start(Info);
                List<int> Percents = new List<int>();
                String Line;
                // The loop stops at the first result line or at end of output, and Line keeps that
                // last value for the assertion below.
                while ((Line = Start.StandardOutput.ReadLine()) != null && !Line.Contains("烧录成功") && !Line.Contains("烧录失败") && !Line.Contains("烧录超时"))
                {
                    if (Line.StartsWith("%"))
                    {
                        // A line such as %42 is recorded as 42.
                        Percents.Add(int.Parse(Line.Substring(1)));
                    }
                }
                // This sends the Enter that Main waits for before calling COM_close.
                Start.StandardInput.WriteLine();
                bool Exited = Start.WaitForExit(5000);
                if (!Exited)
                {
                    // Killing the process keeps a hung run from outliving the test before the
                    // assertion fails.
                    Start.Kill();
                }
                Assert.True(Exited);
                Assert.Contains("烧录成功", Line);
                Assert.NotEmpty(Percents);
                // Sorting and removing duplicates leaves the list unchanged only if the values
                // strictly increase, so 10, 20, 20 fails.
                Assert.Equal(Percents.OrderBy(p => p).Distinct(), Percents);
                Assert.True(Percents.Last() <= 100);
                String[] HexLines = File.ReadAllLines(Bootloader.UpdateHex);
                // Every line of the file, sequence lines included, must have been verified by the
                // stub, in file order.
                Assert.Equal(HexLines.Select(l => l.Substring(1)), Board.Records());
                String Log = File.ReadAllText(Path.Combine(WorkDir, "ComDownload.log"));
                // The log must contain an entry ending in ]B and one holding the first data line,
                // each followed by CRLF.
                Assert.Contains("]B\r\n", Log);
                Assert.Contains("]" + HexLines[2].Substring(1) + "\r\n", Log);
            }
            Directory.Delete(WorkDir, true);
        }
    }
}
