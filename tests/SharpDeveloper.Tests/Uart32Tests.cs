/*
 * Tests the Uart32 port library and its sample program, using plain files or a named pipe in a
 * temporary directory as the ports. Each test instance creates its own directory and points the
 * native UART32_DEVICE pattern at files named com<n> inside it; a port counts as installed once
 * its file exists. Dispose resets library state with Init and then deletes the directory. Parallel
 * runs are turned off because the environment variable and the library state are shared by the
 * whole process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using IO;
using static IO.Uart32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharpDeveloper.Tests
{
    public class Uart32Tests : IDisposable
    {
        // Environment.SetEnvironmentVariable does not reach the native getenv on Linux.
        [DllImport("libc", EntryPoint = "setenv")]
        static extern int SetEnv(string name, string value, int overwrite);
        [DllImport("libc", EntryPoint = "mkfifo")]
        static extern int MakeFifo(string path, int mode);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh, empty directory.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("uart32").FullName;

        public Uart32Tests()
        {
            // The %d becomes the port number, so port 3 maps to dir/com3. Overwrite 1 replaces the
            // previous test's directory.
            SetEnv("UART32_DEVICE", Path.Combine(dir, "com%d"), 1);
        }

        // Installs the given ports as empty plain files and gives the first one's path.
        string Ports(params int[] numbers)
        {
            foreach (int n in numbers)
                File.WriteAllBytes(Path.Combine(dir, "com" + n), new byte[0]);
            // At least one port number is required.
            return Path.Combine(dir, "com" + numbers[0]);
        }

        public void Dispose()
        {
            // Init clears in-use marks, as the discovery test checks, so a handle a test left open
            // does not carry over.
            Init();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ProgramSendsItsLinesAndBytesToTheFirstPort()
        {
            string com1 = Ports(1);
            // Console.ReadKey, the last step, throws once input is redirected, after Close.
            Assert.Throws<InvalidOperationException>(() => Program.Main(new string[0]));
            // Two text lines, each ending in a newline, followed by a NUL and bytes 1 to 3.
            Assert.Equal(Encoding.ASCII.GetBytes("This is a test: 123\ntesting...\n\0\x01\x02\x03"), File.ReadAllBytes(com1));
            // A probe result of 1 means installed and free, so Main closed the port.
            Assert.Equal(1, PortProbe(1));
        }

        [Fact]
        public void ProgramFailsWithoutAPort()
        {
            Assert.Equal(-1, Program.Main(new string[0]));
        }

        [Fact]
        public void DiscoveryTellsInstalledAndInUsePorts()
        {
            Ports(1, 3);
            Assert.Equal(2, PortTotal());
            // PortIndex(i) gives the i-th installed port number and -1 past the end.
            Assert.Equal(new[] { 1, 3, -1 }, new[] { PortIndex(0), PortIndex(1), PortIndex(2) });
            Assert.True(PortIsInstalled(3));
            Assert.False(PortIsInstalled(2));
            // PortProbe returns -1 when a port is missing, 0 when it is in use and 1 when it is
            // free.
            Assert.Equal(-1, PortProbe(2));

            int H = 0;
            Assert.Equal(3, Open(ref H, 3));
            Assert.False(PortIsAvailable(3));
            Assert.True(PortIsAvailable(1));
            Assert.Equal(0, PortProbe(3));
            Assert.Equal(1, PortProbe(1));
            Assert.Equal(2, PortScan(out uint installed, out uint inuse));
            // Bit n stands for port n, so ports 1 and 3 give 0b1010.
            Assert.Equal(0b1010u, installed);
            Assert.Equal(0b1000u, inuse);

            Init();
            PortScan(out installed, out inuse);
            Assert.Equal(0u, inuse);
        }

        [Fact]
        public void OpenTakesTheFirstAvailablePortAndCloseFreesIt()
        {
            Ports(1, 3);
            var lines = new List<string>();
            StdOutFunc_t report = lines.Add;
            int H = 0, H2 = 0;
            // Port -1 asks for the first free port. Verbose 1 sends one line to the report
            // callback.
            Assert.Equal(1, Open(ref H, -1, 115200, report, 1));
            Assert.Equal(1, GetPort((IntPtr)H));
            Assert.Single(lines);
            // SetVerbose returns the previous setting.
            Assert.Equal(1, Uart32SetVerbose(H, 0));
            Assert.Equal(0, Uart32GetVerbose(H));
            Send1(H, 1);
            Assert.Single(lines);
            // Keeps the delegate reachable until the calls that may report through it are done.
            GC.KeepAlive(report);

            // Port 1 is already taken, -1 then skips to 3, and after that no port is left.
            Assert.True(Open(ref H2, 1) < 0);
            Assert.Equal(3, Open(ref H2, -1));
            Assert.True(Open(ref H2, -1) < 0);
            Assert.Equal(0, Close(H));
            Assert.True(Close(H) < 0);
        }

        [Fact]
        public void SendsMaskValuesAndWritesLowByteFirst()
        {
            string com1 = Ports(1);
            int H = 0;
            Open(ref H, 1);
            // Values are masked to their width: 0x1234 sends 0x34, and 0x12345 sends 0x2345 as 45
            // 23, low byte first.
            Assert.Equal(1, Send1(H, 0x1234));
            Assert.Equal(2, Send2(H, 0x12345));
            Assert.Equal(4, Send4(H, -1));
            Assert.Equal(3, SendN(H, new byte[] { 5, 6, 7 }, 3));
            Assert.Equal(2, SendStr(H, "ok"));
            Close(H);
            // A closed handle is rejected with a negative result.
            Assert.True(Send1(H, 1) < 0);
            Assert.Equal(new byte[] { 0x34, 0x45, 0x23, 0xFF, 0xFF, 0xFF, 0xFF, 5, 6, 7, (byte)'o', (byte)'k' }, File.ReadAllBytes(com1));
        }

        [Fact]
        public void ReceivesValuesTextAndBytesUntilTheDataEnds()
        {
            // Data is 0x7F, then 0x1234 low byte first, then 0x80000000 in four bytes, then "hi\n"
            // and bytes 1, 2, 3, for 13 bytes in all.
            File.WriteAllBytes(Ports(1), new byte[] { 0x7F, 0x34, 0x12, 0, 0, 0, 0x80, (byte)'h', (byte)'i', (byte)'\n', 1, 2, 3 });
            int H = 0;
            Open(ref H, 1);
            Assert.Equal(13, RecvWait(H));
            Assert.Equal(1, Recv1(H, out int b1));
            Assert.Equal(0x7F, b1);
            Assert.Equal(2, Recv2(H, out int b2));
            Assert.Equal(0x1234, b2);
            Assert.Equal(4, Recv4(H, out int b4));
            Assert.Equal(int.MinValue, b4);
            var text = new StringBuilder(16);
            // Consumes three bytes including the newline, but the text excludes it.
            Assert.Equal(3, RecvStr(H, ref text, 16));
            Assert.Equal("hi", text.ToString());
            byte[] buf = new byte[4];
            // Only 3 of the 4 requested bytes exist, so the last slot keeps its 0.
            Assert.Equal(3, RecvN(H, buf, 4));
            Assert.Equal(new byte[] { 1, 2, 3, 0 }, buf);
            Assert.Equal(0, RecvWait(H));
            Assert.Equal(0, Recv1(H, out b1));
            Close(H);
            Assert.True(RecvWait(H) < 0);
        }

        [Fact]
        public void ReceiveWaitsUpToItsTimeout()
        {
            // 0x1B6 is mode 0666. The pipe holds no data, so a read can only wait.
            MakeFifo(Path.Combine(dir, "com2"), 0x1B6);
            int H = 0;
            Open(ref H, 2);
            var clock = Stopwatch.StartNew();
            // No data arrives within the 300 timeout, so the call returns 0 after roughly that
            // long.
            Assert.Equal(0, RecvN(H, new byte[2], 2, 300));
            Assert.InRange(clock.ElapsedMilliseconds, 250, 2000);
            Send2(H, 0x0102);
            Assert.Equal(2, RecvWait(H));
            // The bytes are already waiting, so a zero timeout is enough.
            Assert.Equal(2, Recv2(H, out int b2, 0));
            Assert.Equal(0x0102, b2);
        }
    }
}
