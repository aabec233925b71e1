/*
 * xUnit tests that drive ComDownload against a fresh bootloader stub for each test instance,
 * collecting every DownloadResult message in a blocking queue. The helpers repeat the program's
 * start sequence and wait for a message containing given text, allowing 15 seconds per message.
 * xUnit disposes each instance, which closes the port through COM_closeFromOutside and kills the
 * stub.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace BradeLin
{
    public class ComDownloadTests : IDisposable
    {
        private readonly ComDownload Download = new ComDownload();
        private readonly BlockingCollection<String> Messages = new BlockingCollection<String>();
        private readonly Bootloader Board = new Bootloader();

        public ComDownloadTests()
        {
            // The BlockingCollection lets the test thread wait on messages raised from whatever
            // thread fires the event.
            Download.DownloadResult += Messages.Add;
        }

        public void Dispose()
        {
            Download.COM_closeFromOutside();
            Board.Dispose();
        }

        private static List<String> UpdateHex()
        {
            return File.ReadAllLines(Bootloader.UpdateHex).ToList();
        }

        //如同程序启动：打开串口、清缓冲、开始升级
        private void StartUpdate(List<String> Lines, StringBuilder[] SequenceLine)
        {
            Assert.True(Download.COM_open(Board.Port, "115200"));
            Download.COM_ClearBuffer();
            // GetRange drops the two sequence lines, just as Main does; a 10-line file sends its
            // last 8 lines.
            Download.COM_StartUpdate(Lines.GetRange(2, Lines.Count - 2), SequenceLine);
        }

        private void StartUpdate(List<String> Lines)
        {
            // The default sequence lines are the file's first two lines.
            StartUpdate(Lines, new[] { new StringBuilder(Lines[0]), new StringBuilder(Lines[1]) });
        }

        //等到含有Text的消息，返回到它为止的所有消息
        private List<String> WaitFor(String Text)
        {
            List<String> Received = new List<String>();
            String Msg;
            do
            {
                // The 15000 ms limit applies to each message, and the failure text lists
                // everything received so far.
                Assert.True(Messages.TryTake(out Msg, 15000), "没有等到: " + Text + " 已收到: " + String.Concat(Received));
                Received.Add(Msg);
            } while (!Msg.Contains(Text));
            return Received;
        }

        [Fact]
        public void COM_open_returns_false_on_a_port_that_does_not_exist()
        {
            Assert.False(new ComDownload().COM_open("/dev/ttyBradeLinNone", "115200"));
        }

        [Fact]
        public void COM_close_during_an_update_ends_it_and_the_reading_thread_closes_the_port()
        {
            StartUpdate(UpdateHex());
            Download.COM_close();
            // Closing mid-update is expected to produce a timeout message and never a success.
            Assert.DoesNotContain(WaitFor("烧录超时"), Msg => Msg.Contains("烧录成功"));
            // The pause gives the reading thread time to close the port before it is reopened, as
            // the test name states.
            Thread.Sleep(500);
            Assert.True(Download.COM_open(Board.Port, "115200"));
        }

        [Fact]
        public void COM_closeFromOutside_closes_the_port_at_once()
        {
            Assert.True(Download.COM_open(Board.Port, "115200"));
            Download.COM_closeFromOutside();
            Assert.True(Download.COM_open(Board.Port, "115200"));
        }

        [Fact]
        public void Checksum_failure_restarts_from_U_three_times_then_fails()
        {
            List<String> Lines = UpdateHex();
            // Altering a byte pair in the second data line is expected to fail the stub's check.
            // That should give four 开始升级 messages (the first start plus three restarts) and Code1
            // messages numbered 第1次 to 第3次.
            Lines[3] = Lines[3].Replace("82", "83");
            StartUpdate(Lines);
            List<String> Received = WaitFor("烧录失败");
            Assert.Equal(4, Received.Count(Msg => Msg.Contains("开始升级")));
            // Substring takes three characters starting at 第, for example 第2次.
            Assert.Equal(new[] { "第1次", "第2次", "第3次" }, Received.Where(Msg => Msg.Contains("Code1")).Select(Msg => Msg.Substring(Msg.IndexOf("第"), 3)));
        }

        [Fact]
        public void Line_with_an_odd_count_of_hex_characters_is_not_sent_and_the_update_times_out()
        {
            //去掉奇数检查时，前10个字符正是一条完整的记录，会被发送并确认
            List<String> Lines = UpdateHex();
            // Appending one character makes the hex count odd; only the four lines before this one
            // should reach the stub.
            Lines[4] += "0";
            StartUpdate(Lines);
            Assert.DoesNotContain(WaitFor("烧录超时"), Msg => Msg.Contains("烧录成功"));
            // Substring(1) drops each line's first character, because the stub reports records
            // without it.
            Assert.Equal(Lines.Take(4).Select(Line => Line.Substring(1)), Board.Records());
        }

        [Fact]
        public void StartUpdate_without_sequence_lines_reports_the_error_and_does_not_start()
        {
            StartUpdate(UpdateHex(), null);
            // Assert.Single requires the error to be the very first message.
            Assert.Single(WaitFor("未知BUG1"));
            String Msg;
            // 1.5 seconds with no further message is taken to mean the update never started.
            Assert.False(Messages.TryTake(out Msg, 1500), "升级不应开始: " + Msg);
        }
    }
}
