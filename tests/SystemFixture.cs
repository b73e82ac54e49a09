using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace parkMonitor.Tests
{
    /// <summary>
    /// Classes marked [Collection("system")] share the single SystemFixture instance this
    /// definition creates.
    /// </summary>
    [CollectionDefinition("system")]
    public class SystemCollection : ICollectionFixture<SystemFixture>
    {
    }

    /// <summary>
    /// Starts the program as its Main does, in a fresh working folder holding the PLC and camera
    /// stand-ins, with a listener playing the voice/LED board and the console captured.
    /// </summary>
    public class SystemFixture : IDisposable
    {
        public const string PlcFolder = "plc/127.0.0.1";
        /// <summary>
        /// Each datablock number maps to a file DB&lt;n&gt;.bin in PlcFolder.
        /// </summary>
        public const int StateDB = 1, TerminalDB = 2, SpaceDB = 3;
        /// <summary>
        /// Both lists are written from other threads under their own lock; readers must take the
        /// same lock.
        /// </summary>
        public static readonly StringBuilder ConsoleText = new StringBuilder();
        public static readonly List<string> BoardLines = new List<string>();
        /// <summary>
        /// Assigned on the UI thread; TileTexts and Dispose reach it through Invoke.
        /// </summary>
        public Form Window;
        private readonly TcpListener board;

        public SystemFixture()
        {
            // A new GUID-named folder means no datablock or camera files are left over, and every
            // relative path in the helpers resolves here.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "parkMonitorTests-" + Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory(PlcFolder);
            Directory.CreateDirectory("cameras");
            SetCamera("127.0.0.1", "");
            SetCamera("127.0.0.2", "");
            // Terminal IDs 1 and 2 at offsets 10 and 36 give the program two terminal records.
            for (int i = 0; i < 2; i++)
            {
                Set16(StateDB, 10 + 26 * i, (short)(i + 1));
            }
            // Four 14-byte space records with IDs 1 to 4 at each record's start.
            for (int i = 0; i < 4; i++)
            {
                Set16(SpaceDB, 14 * i, (short)(i + 1));
            }
            ResetDatabases();
            Console.SetOut(new TeeWriter(System.Console.Out));

            // Listening starts before the program runs so the program's board connection finds a
            // listener on loopback.
            board = new TcpListener(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["allInOneMachinePort"]));
            board.Start();
            new Thread(ListenAsBoard) { IsBackground = true }.Start();

            // Windows Forms needs an STA thread; making it a background thread keeps it from
            // holding the test process open.
            Thread ui = new Thread(() =>
            {
                Window = Program.CreateMainWindow();
                Application.Run(Window);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            // Startup gets up to 60 s to reach state 5 and register terminal 2, then the tiles
            // must show two labels.
            WaitFor(() => Monitor.Monitor.initializeState == 5 && Terminal.Terminal.termUsedMap.ContainsKey(2), 60000);
            WaitFor(() => TileTexts().Count == 2);
        }

        /// <summary>
        /// The labels of the camera tiles in the main window.
        /// </summary>
        public List<string> TileTexts()
        {
            List<string> texts = new List<string>();
            // Invoke runs the walk on the UI thread and blocks until it finishes, so the list is
            // filled before it is returned.
            Window.Invoke(new Action(() =>
            {
                foreach (Control tile in Control.FromHandle(NumMachine.NumMachineLinker.flowLayoutPanel1).Controls)
                {
                    texts.AddRange(tile.Controls.OfType<Label>().Select(label => label.Text));
                }
            }));
            return texts;
        }

        public void Dispose()
        {
            // Closing on the UI thread ends Application.Run; stopping the listener makes
            // AcceptTcpClient throw, which ends ListenAsBoard through its catch.
            Window.Invoke(new Action(Window.Close));
            board.Stop();
        }

        /// <summary>
        /// Serves one connection at a time, storing each UTF-8 line until the client closes, then
        /// accepts the next.
        /// </summary>
        private void ListenAsBoard()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = board.AcceptTcpClient())
                    using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            lock (BoardLines)
                            {
                                BoardLines.Add(line);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Polls every 50 ms and fails the test once the deadline passes; a condition already true
        /// returns at once.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int timeoutMs = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        public static void SetCamera(string ip, string plate)
        {
            // The file is named by camera IP; an empty file means no plate, as
            // PlateCheck_WithoutAPlate relies on.
            File.WriteAllText(Path.Combine("cameras", ip), plate);
        }

        /// <summary>
        /// Plays the PLC: writes big-endian values into its datablock files.
        /// </summary>
        public static void Set16(int db, int offset, short value)
        {
            // For example, 300 is written as 0x01 0x2C and -1 as 0xFF 0xFF.
            Write(db, offset, new[] { (byte)(value >> 8), (byte)value });
        }

        public static void Set32(int db, int offset, int value)
        {
            // For example, receipt 1001 is written as 0x00 0x00 0x03 0xE9.
            Write(db, offset, new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        private static void Write(int db, int offset, byte[] bytes)
        {
            // FileShare.ReadWrite lets the program keep the same file open; seeking past the end
            // and writing extends the file.
            using (FileStream fs = new FileStream(Path.Combine(PlcFolder, "DB" + db + ".bin"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                fs.Write(bytes, 0, bytes.Length);
            }
        }

        public static short Get16(int db, int offset)
        {
            using (FileStream fs = new FileStream(Path.Combine(PlcFolder, "DB" + db + ".bin"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                // ReadByte returns -1 past the end, so an offset beyond the file reads as (-1 << 8
                // | -1) = -1, not 0.
                return (short)(fs.ReadByte() << 8 | fs.ReadByte());
            }
        }

        public static string LocalDB
        {
            get { return ConfigurationManager.AppSettings["localDBConnStr"]; }
        }

        public static string RemoteDB
        {
            get { return ConfigurationManager.AppSettings["remoteDBConnStr"]; }
        }

        /// <summary>
        /// Makes both databases anew from the schema.
        /// </summary>
        public static void ResetDatabases()
        {
            // Read from the test output folder because the working folder has been moved to the
            // temporary one.
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            foreach (string connStr in new[] { LocalDB, RemoteDB })
            {
                MySqlConnectionStringBuilder server = new MySqlConnectionStringBuilder(connStr);
                string database = server.Database;
                // Connecting without a database lets the script create the database if it is
                // missing before it drops the seven tables and reruns the schema.
                server.Database = "";
                Execute(server.ConnectionString, "CREATE DATABASE IF NOT EXISTS " + database + " CHARACTER SET utf8mb4; USE " + database + "; DROP TABLE IF EXISTS parkingrecords, paymentScheme, numberplatemapping, parkingspace, vehicle, user, usercarrelation; " + schema);
            }
        }

        /// <summary>
        /// Once the pools are cleared, a connection to the test databases that stays open is held
        /// by a reader the program never closed.
        /// </summary>
        public static void WaitUntilNoReaderIsOpen()
        {
            // Clearing the pools closes idle pooled connections, so any other connection still on
            // a parking_test_ database counts as held open.
            MySqlConnection.ClearAllPools();
            WaitFor(() => Convert.ToInt32(Scalar(LocalDB, "select count(*) from information_schema.processlist where db like @p0 and id <> connection_id()", "parking_test_%")) == 0, 5000);
        }

        public static void Execute(string connStr, string sql, params object[] values)
        {
            // Each call opens and disposes its own connection.
            using (MySqlConnection conn = new MySqlConnection(connStr))
            {
                conn.Open();
                Command(conn, sql, values).ExecuteNonQuery();
            }
        }

        public static object Scalar(string connStr, string sql, params object[] values)
        {
            using (MySqlConnection conn = new MySqlConnection(connStr))
            {
                conn.Open();
                return Command(conn, sql, values).ExecuteScalar();
            }
        }

        private static MySqlCommand Command(MySqlConnection conn, string sql, object[] values)
        {
            MySqlCommand cmd = new MySqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
            {
                // Values bind in order to @p0, @p1 and so on.
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return cmd;
        }

        /// <summary>
        /// Copies console output into ConsoleText while passing it to the original writer;
        /// TextWriter's other Write and WriteLine overloads route through these two overrides.
        /// </summary>
        private class TeeWriter : TextWriter
        {
            private readonly TextWriter original;

            public TeeWriter(TextWriter original)
            {
                this.original = original;
            }

            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }

            public override void Write(char value)
            {
                Write(value.ToString());
            }

            public override void Write(string value)
            {
                lock (ConsoleText)
                {
                    ConsoleText.Append(value);
                }
                original.Write(value);
            }
        }
    }
}
