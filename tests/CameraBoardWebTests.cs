/*
 * Integration tests that run against the whole system started by SystemFixture, which also
 * supplies SetCamera, WaitFor, BoardLines and ConsoleText. They reach NumMachineLinker's private
 * plate buffer, vote counters, filter map and DeviceLink through reflection, to open votes and
 * inspect what was queued. Tests that change a camera or the buffer reset them in finally blocks,
 * because all tests share one running system. The web tests act as a client of CentralForWeb: they
 * connect, check the greeting, send a reply and read what the server queued.
 */
using BroadcastModule;
using NumMachine;
using parkMonitor.entity;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using WebServer;
using Xunit;
using static parkMonitor.Tests.SystemFixture;

namespace parkMonitor.Tests
{
    /// <summary>
    /// All tests in this collection share one fixture, so xUnit runs them one at a time rather than
    /// in parallel.
    /// </summary>
    [Collection("system")]
    public class CameraBoardWebTests
    {
        private readonly SystemFixture system;

        public CameraBoardWebTests(SystemFixture system)
        {
            this.system = system;
        }

        private static NumMachineLinker Linker
        {
            get { return (NumMachineLinker)Monitor.Monitor.numMachineLinker; }
        }

        /// <summary>
        /// Searches both static and instance non-public members and uses the current Linker as the
        /// target for an instance field. A misspelled name gives a null FieldInfo and a
        /// NullReferenceException.
        /// </summary>
        private static T Field<T>(string name)
        {
            FieldInfo field = typeof(NumMachineLinker).GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            return (T)field.GetValue(field.IsStatic ? null : Linker);
        }

        /// <summary>
        /// Opens the 8-read vote of a gate, as GetLicensePlate does, and waits for its plate.
        /// </summary>
        private static void Vote(int gate, string plate)
        {
            OpenVote(gate);
            WaitQueued(gate, plate);
        }

        private static void OpenVote(int gate)
        {
            Dictionary<int, int> counts = Field<Dictionary<int, int>>("idCountMap");
            lock (counts)
            {
                // The returned dictionary is the live field object, not a copy, so locking it here
                // locks the one the linker uses.
                counts[gate] = 0;
            }
        }

        private static void WaitQueued(int gate, string plate)
        {
            Queue<NumberMachineNode> buffer = Field<Queue<NumberMachineNode>>("LicBuffer");
            // Matches on both plate and gate id, so a leftover node from another gate cannot
            // satisfy the wait.
            WaitFor(() =>
            {
                lock (buffer)
                {
                    return buffer.Any(node => node.LicenseNum == plate && node.id == gate);
                }
            });
        }

        [Fact]
        public void FoundCamera_GetsALabelledTileAndGoesNormal()
        {
            // Sorting makes the check independent of the order in which the tiles were added.
            Assert.Equal(new[] { "编号1\nIP:127.0.0.1", "编号2\nIP:127.0.0.2" }, system.TileTexts().OrderBy(text => text));
            NumberMachineMessage message = Field<NumberMachineMessage>("nmMsg");
            // ToArray takes a snapshot of the node list before it is searched.
            WaitFor(() => message.data.ToArray().Any(node => node.ip == "127.0.0.2" && node.status == EnumNumberMachineStatus.Normal));
        }

        [Fact]
        public void GetLicensePlate_ReturnsThePlateOfThatGate_WhileAnotherGatesPlateWaits()
        {
            Queue<NumberMachineNode> buffer = Field<Queue<NumberMachineNode>>("LicBuffer");
            lock (buffer)
            {
                // A plate for gate 2 is queued first, so GetLicensePlate(1) must find gate 1's
                // plate behind it rather than take the head of the queue.
                buffer.Enqueue(new NumberMachineNode("127.0.0.2", 2, "鄂B00002", "", 1));
            }
            SetCamera("127.0.0.1", "鄂A12345");
            try
            {
                Assert.Equal("鄂A12345", Linker.GetLicensePlate(1));
            }
            finally
            {
                // Clearing the camera and the buffer keeps leftover plates out of later tests that
                // share the system.
                SetCamera("127.0.0.1", "");
                lock (buffer)
                {
                    buffer.Clear();
                }
            }
        }

        [Fact]
        public void Vote_QueuesOnlyTheMostReadPlate()
        {
            Dictionary<string, Dictionary<NumberMachineNode, int>> filters = Field<Dictionary<string, Dictionary<NumberMachineNode, int>>>("filterMap");
            Queue<NumberMachineNode> buffer = Field<Queue<NumberMachineNode>>("LicBuffer");
            SetCamera("127.0.0.2", "鄂B33333");
            try
            {
                // Opens the vote and waits until the first plate has been counted in that camera's
                // filter. Only then is the plate changed, so the vote sees both plates.
                OpenVote(2);
                WaitFor(() =>
                {
                    Dictionary<NumberMachineNode, int> filter;
                    return filters.TryGetValue("127.0.0.2", out filter) && filter.Keys.ToArray().Any(node => node.LicenseNum == "鄂B33333");
                });
                SetCamera("127.0.0.2", "鄂B44444");
                WaitQueued(2, "鄂B44444");
                lock (buffer)
                {
                    Assert.DoesNotContain(buffer, node => node.LicenseNum == "鄂B33333");
                }
            }
            finally
            {
                SetCamera("127.0.0.2", "");
                lock (buffer)
                {
                    buffer.Clear();
                }
            }
        }

        [Fact]
        public void DeviceLink_ReportedAgainAfterAFailedOpen_KeepsOneNode()
        {
            MethodInfo deviceLink = typeof(NumMachineLinker).GetMethod("DeviceLink", BindingFlags.NonPublic | BindingFlags.Instance);
            List<NumberMachineNode> nodes = Field<NumberMachineMessage>("nmMsg").data;
            try
            {
                // DeviceLink takes an "ip:port" string. No camera has this address, so the open
                // fails; calling twice checks that the repeat report does not add a second node.
                deviceLink.Invoke(Linker, new object[] { "127.0.0.9:80", "" });
                deviceLink.Invoke(Linker, new object[] { "127.0.0.9:80", "" });
                lock (nodes)
                {
                    Assert.Single(nodes, node => node.ip == "127.0.0.9");
                }
            }
            finally
            {
                lock (nodes)
                {
                    // Removes the test node so that later checks of nmMsg.data see only the real
                    // cameras.
                    nodes.RemoveAll(node => node.ip == "127.0.0.9");
                }
            }
        }

        [Fact]
        public void NumberMachineMessage_EqualsAnotherWithTheSameNodes()
        {
            NumberMachineMessage one = new NumberMachineMessage(), other = new NumberMachineMessage();
            one.data.Add(new NumberMachineNode("127.0.0.1", 1, "鄂A12345", "", 1));
            other.data.Add(new NumberMachineNode("127.0.0.1", 1, "鄂A12345", "", 1));
            // The two nodes are separate objects, so this passes only if message equality compares
            // its nodes by value.
            Assert.Equal(one, other);
            Assert.Equal(one.GetHashCode(), other.GetHashCode());

            other.data.Add(new NumberMachineNode("127.0.0.2", 2, "鄂B00002", "", 1));
            Assert.NotEqual(one, other);
        }

        [Fact]
        public void GetMessage_KeepsThePlateUntilItIsUsed()
        {
            SetCamera("127.0.0.2", "鄂B11111");
            // Two plates are voted in for gate 2 in order; the camera is then cleared so that no
            // third plate follows.
            Vote(2, "鄂B11111");
            SetCamera("127.0.0.2", "鄂B22222");
            Vote(2, "鄂B22222");
            SetCamera("127.0.0.2", "");

            NumberMachineNode first = ((NumberMachineMessage)Linker.GetMessage()).aNode;
            Assert.Equal("鄂B11111", first.LicenseNum);
            // A second GetMessage before any SetMessage must return the very same node object.
            Assert.Same(first, ((NumberMachineMessage)Linker.GetMessage()).aNode);

            // The used node is passed with an empty ip, so the test expects it to be matched by
            // gate and plate alone.
            Linker.SetMessage(new NumberMachineMessage { aNode = new NumberMachineNode("", 2, "鄂B11111", "", 1) });
            NumberMachineNode next = ((NumberMachineMessage)Linker.GetMessage()).aNode;
            Assert.Equal("鄂B22222", next.LicenseNum);
            Linker.SetMessage(new NumberMachineMessage { aNode = new NumberMachineNode("", 2, "鄂B22222", "", 1) });
            // With both plates used, the message comes back with a null aNode.
            Assert.Null(((NumberMachineMessage)Linker.GetMessage()).aNode);
        }

        [Fact]
        public void Command_MakesTheGatesCameraSaveItsNextPicture()
        {
            Linker.SetMessage(new Command { id = 2 });

            // The picture may be in any folder under pictures, but its file name must contain the
            // gate 2 camera's ip followed by '-'.
            WaitFor(() => Directory.Exists("pictures") && Directory.GetFiles("pictures", "*.jpg", SearchOption.AllDirectories).Any(file => file.Contains("127.0.0.2-")));
        }

        [Fact]
        public void GateOnePlate_IsSpokenShownAndCleared()
        {
            lock (BoardLines)
            {
                // Clears earlier lines so that the count of 3 below refers only to this plate.
                BoardLines.Clear();
            }
            SetCamera("127.0.0.1", "鄂A12345");
            try
            {
                Vote(1, "鄂A12345");
            }
            finally
            {
                SetCamera("127.0.0.1", "");
                Queue<NumberMachineNode> buffer = Field<Queue<NumberMachineNode>>("LicBuffer");
                lock (buffer)
                {
                    buffer.Clear();
                }
            }
            WaitFor(() =>
            {
                lock (BoardLines)
                {
                    return BoardLines.Count == 3;
                }
            });
            // Gate 1's expected sequence: speak the plate with arg1 6, show it with "，入场"
            // appended, then clear with empty text.
            Assert.Equal(new[] { "1,SpeakedMedia,鄂A12345,6,0,0,0", "1,AddText,鄂A12345，入场,0,0,0,0", "1,DeletePlay,,0,0,0,0" }, BoardLines);
        }

        [Fact]
        public void Board_NotListening_IsReportedWithoutThrowing()
        {
            // Nothing is expected to listen on local port 1, so the connect fails within the 1 s
            // timeout and Play must report rather than throw.
            new BroadcastBoard("127.0.0.1", 1, 1).Play(1, BroadcastBoard.PlayMode.AddText, "鄂A12345", 0, 0, 0, 0);

            lock (ConsoleText)
            {
                Assert.Contains("一体机127.0.0.1:1无法连接", ConsoleText.ToString());
            }
        }

        private static int WebPort
        {
            get { return int.Parse(ConfigurationManager.AppSettings["webPort"]); }
        }

        /// <summary>
        /// Plays the web server for one exchange: reads the greeting, sends the reply, sees the
        /// connection closed, and gives what was queued for it, or null.
        /// </summary>
        private static MessageUTF8 Exchange(string reply)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", WebPort))
            {
                // Bounds each read to 5 s, so a server that never sends or never closes fails the
                // test instead of hanging.
                client.ReceiveTimeout = 5000;
                NetworkStream stream = client.GetStream();
                byte[] greeting = new byte[256];
                // The server speaks first: the greeting must arrive in one read and be exactly
                // {"cmd":"0"}.
                Assert.Equal("{\"cmd\":\"0\"}", Encoding.UTF8.GetString(greeting, 0, stream.Read(greeting, 0, greeting.Length)));

                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                stream.Write(bytes, 0, bytes.Length);
                // A read of 0 bytes means the server closed the connection after taking the reply.
                Assert.Equal(0, stream.Read(greeting, 0, greeting.Length));
            }
            object queued;
            // Waits up to 1000 ms for a queued item; null means nothing was queued for this
            // exchange.
            return CentralForWeb.blockingQueue.Dequeue(out queued, 1000) ? (MessageUTF8)queued : null;
        }

        [Fact]
        public void WebClient_IsGreetedAndItsReplyQueued()
        {
            Assert.Equal('5', Exchange("{\"cmd\":\"5\"}").cmd);
        }

        [Fact]
        public void WebClient_ReplyIsReadUpToA0_AndAnUnreadableOneIsNotQueued()
        {
            // Everything after the first \0 is dropped, so the partial second object does not
            // spoil the first; text that is not JSON queues nothing.
            Assert.Equal('6', Exchange("{\"cmd\":\"6\"}\0{\"cmd\"").cmd);
            Assert.Null(Exchange("not json"));
        }

        [Fact]
        public void WebServer_Stop_ClosesThePort_AndANewServerOpensIt()
        {
            Monitor.Monitor.webServer.Stop();
            // After Stop nothing listens on the port, so the connect is refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", WebPort));

            // Replaces the shared server so that later tests find a running one again.
            Monitor.Monitor.webServer = new CentralForWeb();
            Assert.True(Monitor.Monitor.webServer.Start(WebPort));
            // Retries because the new listener may not accept at once, and a refused connect
            // counts as not ready yet.
            WaitFor(() =>
            {
                try
                {
                    return Exchange("{\"cmd\":\"7\"}").cmd == '7';
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }
    }
}
