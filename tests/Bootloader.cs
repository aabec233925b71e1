/*
 * Test fixture that launches the Python bootloader stub once per instance and takes the
 * pseudo-terminal path the stub prints as its first output line. After killing the stub, it
 * collects the records the stub reports on the rest of its output.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BradeLin
{
    //为每个测试启动一个新的单板BOOT替身 stubs/bootloader.py，它在自己的伪终端上
    class Bootloader : IDisposable
    {
        /// <summary>
        /// Walks up from the test binary directory to the first directory that contains a stubs
        /// folder.
        /// </summary>
        public static readonly String Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        //各测试共用的HEX文件
        public static readonly String UpdateHex = Path.Combine(Root, "tests", "update.hex");
        public readonly String Port;
        private readonly Process StandIn;

        public Bootloader()
        {
            StandIn = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "bootloader.py") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Blocks until the stub prints its first line, which is then used as the port name to
            // open.
            Port = StandIn.StandardOutput.ReadLine();
        }

        //结束替身，返回它收到并校验成功的记录
        public String[] Records()
        {
            // The stub must be killed first so that its stdout closes and ReadToEnd can return.
            Dispose();
            return StandIn.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose()
        {
            // The guard lets Records followed by Dispose, or a second Dispose, skip killing a
            // process that has already exited.
            if (!StandIn.HasExited)
            {
                StandIn.Kill();
                StandIn.WaitForExit();
            }
        }

        private static String FindRoot(String Dir)
        {
            return Directory.Exists(Path.Combine(Dir, "stubs")) ? Dir : FindRoot(Path.GetDirectoryName(Dir.TrimEnd(Path.DirectorySeparatorChar)));
        }
    }
}
