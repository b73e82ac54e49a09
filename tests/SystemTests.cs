/*
 * Checks startup and the PLC link of the fixture's running program. It covers the initialization
 * state and console message, the GetSysInfo text, and PLCInit failing and recovering while the PLC
 * folder is moved away. It also checks PLCUpdate mirroring datablock values into Monitor and
 * Terminal objects, and WriteToPLC writing only chosen fields. Tests put back what they change
 * because every class shares one program.
 */
using PLCS7;
using System;
using System.IO;
using System.Threading;
using Xunit;
using static parkMonitor.Tests.SystemFixture;

namespace parkMonitor.Tests
{
    [Collection("system")]
    public class SystemTests
    {
        [Fact]
        public void Init_ReachesState5_WithTheStandIns()
        {
            Assert.Equal(5, Monitor.Monitor.initializeState);
            // TeeWriter appends from other threads, so reading takes the same lock.
            lock (ConsoleText)
            {
                Assert.Contains("初始化成功", ConsoleText.ToString());
            }
        }

        [Fact]
        public void GetSysInfo_ReportsProductVersionAndHost()
        {
            // The sections are separated by blank lines, that is, two CRLF pairs.
            string[] lines = Monitor.Monitor.GetSysInfo().Split(new[] { "\r\n\r\n" }, StringSplitOptions.None);

            Assert.Equal("智能泊车系统 中控端", lines[0]);
            Assert.Equal("版本：1.0.0", lines[1]);
            Assert.Equal("主机名：" + System.Net.Dns.GetHostName(), lines[2]);
        }

        [Fact]
        public void PLCInit_FailsWhileThePLCIsAway_AndTheLinkComesBack()
        {
            Monitor.SystemInitializer initializer = new Monitor.SystemInitializer();
            // Moving the folder removes the datablock files the link reads.
            Directory.Move(PlcFolder, "plc/away");
            try
            {
                Assert.False(initializer.PLCInit(3));
                // Init with no PLC leaves the shared state at 1; the finally block restores 5 for
                // the other tests.
                initializer.Init(IntPtr.Zero);
                Assert.Equal(1, Monitor.Monitor.initializeState);
            }
            finally
            {
                Directory.Move("plc/away", PlcFolder);
                Monitor.Monitor.initializeState = 5;
            }
            // A single try that reconnects counts.
            Assert.True(initializer.PLCInit(1));

            // PLCUpdate reconnects by itself once the PLC answers again.
            Directory.Move(PlcFolder, "plc/away");
            Thread.Sleep(500);
            Directory.Move("plc/away", PlcFolder);
            // The shared link reconnects once the folder is back.
            WaitFor(() => Monitor.Monitor.PLC.isConnected);
        }

        [Fact]
        public void PLCUpdate_ShowsWhatThePLCSet()
        {
            Set16(StateDB, 6, 2);
            // Offset 36 + 6 is terminal 2's receipt, and 14 * 2 + 2 is a field of the third space,
            // read back as coordX at index 2.
            Set32(StateDB, 10 + 26 + 6, 777);
            Set16(SpaceDB, 14 * 2 + 2, 42);
            try
            {
                WaitFor(() => Monitor.Monitor.mainBlockInfo.terminalID == 2
                    && Terminal.Terminal.terminalInfo[1].receiptNum == 777
                    && Monitor.Monitor.parkingSpaceInfo[2].coordX == 42);
                // The counts match the two terminal and four space records the fixture wrote.
                Assert.Equal(2, Terminal.Terminal.terminalInfo.Count);
                Assert.Equal(4, Monitor.Monitor.parkingSpaceInfo.Count);
            }
            finally
            {
                Set16(StateDB, 6, 0);
                Set32(StateDB, 10 + 26 + 6, 0);
            }
        }

        [Fact]
        public void WriteToPLC_WritesOnlyWhatTheProgramSets()
        {
            AbstractPLCLinker plc = Monitor.Monitor.PLC;
            // Preset values that must survive, showing the writes leave unset fields alone.
            Set16(StateDB, 10 + 2, 1);
            Set16(TerminalDB, 2, 11);

            Assert.True(plc.WriteToPLC(new TerminalStru { terminalID = 1, terminalStatus = 9, btnStatus = 3 }, PLCDataType.stateInfo));
            Assert.True(plc.WriteToPLC(new TerminalStru { terminalID = 2, btnStatus = 5, paymentStatus = 1, licVerification = 2, parkingFee = 300, userType = 4 }, PLCDataType.terminal));
            // With the terminal type, a MainBlockStru lands only licenseReceived at offset 0 of
            // the terminal block; StateDB offset 0 stays 0.
            Assert.True(plc.WriteToPLC(new MainBlockStru { numMachineLaunch = 2, licenseReceived = 7 }, PLCDataType.terminal));

            Assert.Equal(1, Get16(StateDB, 10));
            Assert.Equal(1, Get16(StateDB, 10 + 2));
            Assert.Equal(3, Get16(StateDB, 10 + 4));
            Assert.Equal(0, Get16(StateDB, 0));
            // Writing terminal 1's state record leaves terminal 2's button field untouched.
            Assert.Equal(0, Get16(StateDB, 10 + 26 + 4));
            Assert.Equal(7, Get16(TerminalDB, 0));
            Assert.Equal(11, Get16(TerminalDB, 2));
            Assert.Equal(new short[] { 1, 2, 300, 4 }, new[] { Get16(TerminalDB, 10), Get16(TerminalDB, 12), Get16(TerminalDB, 14), Get16(TerminalDB, 16) });
            Set16(StateDB, 10 + 2, 0);
            Set16(StateDB, 10 + 4, 0);
        }
    }
}
