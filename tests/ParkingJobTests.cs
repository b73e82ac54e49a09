/*
 * Drives the park and fetch jobs end to end against the running program. Each test writes request
 * fields into the PLC datablock files, sets what the camera file reports and seeds the local and
 * remote MySQL databases. It then polls the terminal block and the tables for the program's
 * answer. Every test shares one program and one set of files, so fields a test raises are put back
 * in finally blocks. The fee and payment-scheme tests call PaymentScheme directly, and they reach
 * the private static FeeCalc through reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Terminal;
using Xunit;
using static parkMonitor.Tests.SystemFixture;

namespace parkMonitor.Tests
{
    /// <summary>
    /// The park and fetch jobs, played through the PLC stand-in and a camera file.
    /// Terminal t's record is at 10 + 26 * (t - 1) in the state block and its outputs at
    /// 2 + 8 * (t - 1) in the terminal block.
    /// </summary>
    [Collection("system")]
    public class ParkingJobTests
    {
        /// <summary>
        /// Offsets from the layout formula: T1 = 10 + 26 * 0 and T2 = 10 + 26 * 1 = 36 are terminal
        /// records, while OUT1 = 2 and OUT2 = 2 + 8 = 10 are terminal outputs. Within an output
        /// block, +2 holds the plate verdict, +4 the fee and +6 the user type.
        /// </summary>
        private const int T1 = 10, T2 = 36, OUT1 = 2, OUT2 = 10;
        /// <summary>
        /// The plate the camera file reports and the database rows carry, compared against idLicMap
        /// and the inserted rows.
        /// </summary>
        private const string Plate = "鄂A12345";

        /// <summary>
        /// Packs four ASCII characters into an int in the machine's byte order, zero-padding
        /// shorter strings; for longer strings only the first four bytes are read. Set32 then
        /// writes that int big-endian.
        /// </summary>
        private static int Code(string chars)
        {
            return BitConverter.ToInt32(Encoding.ASCII.GetBytes(chars.PadRight(4, '\0')), 0);
        }

        /// <summary>
        /// ExecuteScalar gives null when no row matches, and Convert.ToInt32 turns null into 0, so
        /// a missing row reads as 0.
        /// </summary>
        private static int Int(string connStr, string sql, params object[] values)
        {
            return Convert.ToInt32(Scalar(connStr, sql, values));
        }

        /// <summary>
        /// The PLC asks terminal 1 for a plate check, drops the request once the check has
        /// begun, and waits for licenseReceived.
        /// </summary>
        private static void LaunchPlateCheck(short btnStatus, int userID)
        {
            // Clearing licenseReceived and terminal 1's verdict first lets the closing WaitFor
            // tell a fresh answer from one left by an earlier test.
            Set16(TerminalDB, 0, 0);
            Set16(TerminalDB, OUT1 + 2, 0);
            Set16(StateDB, T1 + 2, 1);
            Set16(StateDB, T1 + 4, btnStatus);
            // The user the button-2 check looks up in the cloud tables; 0 when no user is
            // involved.
            Set32(StateDB, T1 + 10, userID);
            // The PLC's own plate reading travels as two four-character codes.
            Set32(StateDB, T1 + 14, Code("HBA1"));
            Set32(StateDB, T1 + 18, Code("2345"));
            // The flags stay raised for one second to give the program time to pick them up before
            // they are cleared.
            Set16(StateDB, 0, 1);
            Thread.Sleep(1000);
            Set16(StateDB, 0, 0);
            Set16(StateDB, T1 + 2, 0);
            // Allows 20 s for the camera and cloud lookups; the tests see 1 when the plate is
            // accepted and 2 when it is refused or missing.
            WaitFor(() => Get16(TerminalDB, 0) != 0, 20000);
        }

        [Fact]
        public void Init_LoadsPaymentSchemeOne()
        {
            // PaymentScheme.ins is the plan loaded during the fixture's startup, so this holds
            // only while no test replaces it.
            Assert.Equal(1, PaymentScheme.ins.paymentSchemeID);
            Assert.Equal(1, PaymentScheme.ins.schemeType);
            Assert.Equal(5, PaymentScheme.ins.firstCharge);
            Assert.Equal("20:00:00", PaymentScheme.ins.endChargeTime);
        }

        [Fact]
        public void PaymentScheme_NewPlan_HoldsItsValuesAndLeavesTheLoadedOne()
        {
            // Positional arguments: the 1st is the ID, the 2nd the type, the 12th endChargeTime
            // and the 13th chargeStandard, as the assertion below reads them back.
            PaymentScheme byWindow = new PaymentScheme(2, 3, 0, 0, 0, 0, 0, 0, 0, 0, "08:00:00", "18:00:00", 4, 0, 0, 0, 0, 0);

            Assert.Equal(new object[] { 2, 3, "18:00:00", 4 }, new object[] { byWindow.paymentSchemeID, byWindow.schemeType, byWindow.endChargeTime, byWindow.chargeStandard });
            // Building a plan must not overwrite the shared instance the program charges with.
            Assert.Equal(1, PaymentScheme.ins.paymentSchemeID);
        }

        [Fact]
        public void GetCurrentPaymentScheme_GivesNullForARowItCannotRead()
        {
            ResetDatabases();
            // Widening bookCharge to bigint gives the row a column type the loader cannot read,
            // which must yield null rather than throw.
            Execute(LocalDB, "alter table paymentScheme modify bookCharge bigint not null");
            try
            {
                Assert.Null(PaymentScheme.GetCurrentPaymentScheme(1));
                // The failed read must not leave a reader holding a connection open.
                WaitUntilNoReaderIsOpen();
            }
            finally
            {
                // Restores the original column type whether or not the assertions passed.
                ResetDatabases();
            }
        }

        [Fact]
        public void PlateCheck_Button1_RecordsAndAcceptsTheCameraPlate()
        {
            SetCamera("127.0.0.1", Plate);
            try
            {
                LaunchPlateCheck(1, 0);
            }
            finally
            {
                // Cleared in finally so later tests see no plate even if the check timed out.
                SetCamera("127.0.0.1", "");
            }
            Assert.Equal(1, Get16(TerminalDB, 0));
            Assert.Equal(1, Get16(TerminalDB, OUT1 + 2));
            // The accepted plate is kept per terminal ID; ParkCompletion sets this entry directly
            // instead of running a check.
            Assert.Equal(Plate, Terminal.Terminal.idLicMap[1]);
        }

        [Fact]
        public void PlateCheck_Button2_VerifiesTheUsersCarInTheCloud()
        {
            ResetDatabases();
            // Plate-prefix mapping plus user 1 and user 7, and user 7 owns Plate; user 8 owns
            // nothing.
            Execute(LocalDB, "insert into numberplatemapping values (@p0, @p1)", "HB", "鄂");
            Execute(RemoteDB, "insert into user values (@p0)", 1);
            Execute(RemoteDB, "insert into usercarrelation values (@p0, @p1)", 7, Plate);
            SetCamera("127.0.0.1", Plate);
            try
            {
                LaunchPlateCheck(2, 7);
                Assert.Equal(1, Get16(TerminalDB, 0));
                Assert.Equal(1, Get16(TerminalDB, OUT1 + 2));

                // A second run with a user who has no relation to the plate; LaunchPlateCheck
                // clears the outputs again, so 2 here is a fresh refusal.
                LaunchPlateCheck(2, 8);
                Assert.Equal(2, Get16(TerminalDB, 0));
                Assert.Equal(2, Get16(TerminalDB, OUT1 + 2));
            }
            finally
            {
                SetCamera("127.0.0.1", "");
            }
        }

        [Fact]
        public void PlateCheck_WithoutAPlate_Reports2()
        {
            SetCamera("127.0.0.1", "");
            LaunchPlateCheck(1, 0);

            Assert.Equal(2, Get16(TerminalDB, 0));
            Assert.Equal(2, Get16(TerminalDB, OUT1 + 2));
            // With no plate the fee output at OUT1 + 4 is set to -1.
            Assert.Equal(-1, Get16(TerminalDB, OUT1 + 4));
        }

        [Fact]
        public void ParkCompletion_RecordsTheCarInBothDatabases()
        {
            ResetDatabases();
            Terminal.Terminal.idLicMap[1] = Plate;
            Set32(StateDB, T1 + 6, 1001);
            // Space records are 14 bytes apart, so 14 + 10 is a field of the second space; writing
            // receipt 1001 there ties it to parkingSpaceID 2, which the queries below expect.
            Set32(SpaceDB, 14 + 10, 1001);
            // StateDB offset 6 names the active terminal, here 1, as PLCUpdate_ShowsWhatThePLCSet
            // shows through mainBlockInfo.terminalID.
            Set16(StateDB, 6, 1);
            Set16(StateDB, 4, 1);
            Set16(StateDB, 2, 1);
            try
            {
                // Four parkingspace rows, one per space record the fixture wrote, show the job has
                // reached the database.
                WaitFor(() => Int(LocalDB, "select count(*) from parkingspace") == 4, 20000);
                foreach (string db in new[] { LocalDB, RemoteDB })
                {
                    // The record must exist in both databases with state 3 for space 2; its ID
                    // links the vehicle row checked next.
                    int record = Int(db, "select parkingRecordsID from parkingrecords where receiptNum = @p0 and numberPlate = @p1 and parkingSpaceID = @p2 and parkingRecordsState = @p3", 1001, Plate, 2, 3);
                    Assert.Equal(1, Int(db, "select count(*) from vehicle where numberPlate = @p0 and vehiclepParkState = @p1 and parkingRecordsID = @p2 and parkingSpaceID = @p3", Plate, 1, record, 2));
                }

                // Dropping the offset-4 flag lets the job finish: terminal 1's button field goes
                // to -1 and its fee output to 32767.
                Set16(StateDB, 4, 0);
                WaitFor(() => Get16(StateDB, T1 + 4) == -1);
                Assert.Equal(32767, Get16(TerminalDB, OUT1 + 4));
                WaitUntilNoReaderIsOpen();
            }
            finally
            {
                // Puts back every field this test set so later jobs do not start from it.
                Set16(StateDB, 2, 0);
                Set16(StateDB, 4, 0);
                Set16(StateDB, 6, 0);
                Set16(StateDB, T1 + 4, 0);
                Set32(StateDB, T1 + 6, 0);
                Set32(SpaceDB, 14 + 10, 0);
            }
        }

        /// <summary>
        /// Both databases hold the car, parked 30 minutes ago under the receipt, and the PLC asks
        /// terminal 2 to fetch it.
        /// </summary>
        private static void LaunchFetch(int receipt, object userID)
        {
            ResetDatabases();
            foreach (string db in new[] { LocalDB, RemoteDB })
            {
                // userID is an object so a test can insert DBNull; the 30-minute-old park time and
                // state 3 match what a finished park leaves.
                Execute(db, "insert into parkingrecords (userID, numberPlate, parkingSpaceID, garageID, parkingRecordsState, realParkTime, receiptNum) values (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                    userID, Plate, 2, 1, 3, DateTime.Now.AddMinutes(-30).ToString("yyyy-MM-dd HH:mm:ss"), receipt);
                // Points at parkingRecordsID 1, which the single record inserted after the reset
                // is expected to get.
                Execute(db, "insert into vehicle (numberPlate, vehiclepParkState, parkingRecordsID, parkingSpaceID) values (@p0, @p1, @p2, @p3)", Plate, 1, 1, 2);
            }
            // Zeroing terminal 2's fee output lets the tests wait for the fee this fetch produces.
            Set16(TerminalDB, OUT2 + 4, 0);
            Set32(StateDB, T2 + 6, receipt);
            // Makes terminal 2 active and raises the fetch flag at offset 8.
            Set16(StateDB, 6, 2);
            Set16(StateDB, 8, 1);
        }

        [Fact]
        public void Fetch_SendsTheFeeAndClosesTheRecord()
        {
            LaunchFetch(2002, 1);
            try
            {
                // A 30-minute stay under the loaded scheme 1 costs its first charge of 5; user
                // type 1 is sent alongside.
                WaitFor(() => Get16(TerminalDB, OUT2 + 4) == 5);
                Assert.Equal(1, Get16(TerminalDB, OUT2 + 6));

                // Clearing the receipt lets the fetch close; the remote vehicle leaving state 1
                // shows the job reached the end.
                Set32(StateDB, T2 + 6, 0);
                WaitFor(() => Int(RemoteDB, "select vehiclepParkState from vehicle where numberPlate = @p0", Plate) == 0);
                foreach (string db in new[] { LocalDB, RemoteDB })
                {
                    // Each copy of the record ends in state 6 with price 5 and a fetch time.
                    Assert.Equal(1, Int(db, "select count(*) from parkingrecords where receiptNum = @p0 and parkingRecordsState = @p1 and parkingPrice = @p2 and realGetTime is not null", 2002, 6, 5));
                }
                Assert.Equal(0, Int(LocalDB, "select vehiclepParkState from vehicle where numberPlate = @p0", Plate));
                Assert.Equal(32767, Get16(TerminalDB, OUT2 + 4));
                WaitUntilNoReaderIsOpen();
            }
            finally
            {
                Set16(StateDB, 8, 0);
                Set16(StateDB, 6, 0);
                Set32(StateDB, T2 + 6, 0);
            }
        }

        [Fact]
        public void Fetch_AfterARecordThatCannotBeRead_TheTerminalServesAgain()
        {
            LaunchFetch(2003, DBNull.Value);
            try
            {
                // The record has no userID, so its lookup fails until it gets one.
                Thread.Sleep(1000);
                // After a second with the lookup failing, no fee has been sent.
                Assert.Equal(0, Get16(TerminalDB, OUT2 + 4));
                // Only the local copy is repaired; that is enough for the same terminal to produce
                // the fee.
                Execute(LocalDB, "update parkingrecords set userID = @p0", 1);
                WaitFor(() => Get16(TerminalDB, OUT2 + 4) == 5);

                Set32(StateDB, T2 + 6, 0);
                WaitFor(() => Int(RemoteDB, "select vehiclepParkState from vehicle where numberPlate = @p0", Plate) == 0);
            }
            finally
            {
                Set16(StateDB, 8, 0);
                Set16(StateDB, 6, 0);
                Set32(StateDB, T2 + 6, 0);
            }
        }

        [Fact]
        public void GetParkingRecords_CoversTheLastThreeDays()
        {
            ResetDatabases();
            // Records 0, 1, 2 and 3 days old, with receipts 3000 to 3003.
            for (int days = 0; days < 4; days++)
            {
                Execute(LocalDB, "insert into parkingrecords (numberPlate, realParkTime, receiptNum) values (@p0, @p1, @p2)",
                    Plate, DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd HH:mm:ss"), 3000 + days);
            }

            // Column 6 of each row is the receipt; the record exactly three days old falls out
            // because it is older still by query time.
            Assert.Equal(new[] { 3000, 3001, 3002 }, Monitor.Monitor.GetParkingRecords().Select(r => (int)r[6]).OrderBy(r => r));
        }

        private static int FeeCalc(PaymentScheme scheme, DateTime parkTime)
        {
            MethodInfo feeCalc = typeof(Terminal.Terminal).GetMethod("FeeCalc", BindingFlags.NonPublic | BindingFlags.Static);
            // The third argument is passed as zero; any exception inside comes back wrapped by
            // Invoke.
            return (int)feeCalc.Invoke(null, new object[] { scheme, parkTime, TimeSpan.Zero });
        }

        [Fact]
        public void FeeCalc_FollowsTheSchemeType()
        {
            PaymentScheme byHour = new PaymentScheme { schemeType = 1, firstChargeTime = 2, firstCharge = 10, chargeInterval = 2, intervalCharge = 5, upperBound = 30 };
            // 170 minutes stays at the first charge of 10, and 20 hours is held at upperBound 30.
            Assert.Equal(10, FeeCalc(byHour, DateTime.Now.AddMinutes(-170)));
            Assert.Equal(22, FeeCalc(byHour, DateTime.Now.AddMinutes(-310)));
            Assert.Equal(30, FeeCalc(byHour, DateTime.Now.AddHours(-20)));

            PaymentScheme byDay = new PaymentScheme { schemeType = 2, eachCharge = 10, overnightCharge = 20 };
            Assert.Equal(50, FeeCalc(byDay, DateTime.Now.AddHours(-50)));

            // Charged from 0:00 to 12:00 each day: all of yesterday's window and today's so far.
            PaymentScheme byWindow = new PaymentScheme { schemeType = 3, startChargeTime = "00:00:00", endChargeTime = "12:00:00", chargeStandard = 3 };
            // The expected hours are truncated, so at 15:30 it is (12 + 12) * 3 = 72 and at 9:30
            // it is (12 + 9) * 3 = 63.
            Assert.Equal((12 + (int)Math.Min(DateTime.Now.TimeOfDay.TotalHours, 12)) * 3, FeeCalc(byWindow, DateTime.Today.AddDays(-1)));
            // Parked after yesterday's window: only today's window so far.
            Assert.Equal((int)Math.Min(DateTime.Now.TimeOfDay.TotalHours, 12) * 3, FeeCalc(byWindow, DateTime.Today.AddDays(-1).AddHours(13)));
            // Parked and fetched today before the window opens: nothing.
            PaymentScheme lateWindow = new PaymentScheme { schemeType = 3, startChargeTime = "23:59:00", endChargeTime = "23:59:59", chargeStandard = 3 };
            // Holds while the test runs before 23:59, when today's window has not opened.
            Assert.Equal(0, FeeCalc(lateWindow, DateTime.Today));
        }

        [Fact]
        public void FeeCalc_GivesMinus1WhenTheSchemeCannotBeApplied()
        {
            // An hourly plan with a zero interval and a window plan with empty times both give -1.
            Assert.Equal(-1, FeeCalc(new PaymentScheme { schemeType = 1, chargeInterval = 0 }, DateTime.Now.AddHours(-3)));
            Assert.Equal(-1, FeeCalc(new PaymentScheme { schemeType = 3, startChargeTime = "", endChargeTime = "" }, DateTime.Now));
        }
    }
}
