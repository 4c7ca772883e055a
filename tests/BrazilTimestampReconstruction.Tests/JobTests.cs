using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using BrazilTimestampReconstruction;
using BrazilTimestampReconstructionTest;
using SqlServerStandIn;
using Xunit;

// The program writes to the console, which the tests capture one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrazilTimestampReconstruction.Tests
{
    /// <summary>A fresh stand-in on a free loopback port with the schema and the sample anchors.</summary>
    public sealed class SampleDatabase : IDisposable
    {
        readonly SqlServer server;

        public SampleDatabase() : this("Schema.sql", "SampleAnchors.sql") { }

        internal SampleDatabase(params string[] scripts)
        {
            // Script names are resolved against the test output directory, so the .sql files must
            // be copied there; port 0 lets the listener pick a free port, which Port then reports.
            server = new SqlServer(0, scripts.Select(s => Path.Combine(AppContext.BaseDirectory, s)).ToArray());
            ConnectionString = "Data Source=127.0.0.1," + server.Port + ";Initial Catalog=EcuadorStage;User ID=sa;Password=any";
        }

        public string ConnectionString { get; }

        /// <summary>
        /// Runs any statement on its own connection and returns all rows as raw values; for DDL
        /// such as DROP TABLE the reader yields no rows and an empty list comes back.
        /// </summary>
        public List<object[]> Query(string sql)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                List<object[]> rows = new List<object[]>();
                using (SqlDataReader reader = new SqlCommand(sql, conn).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
                return rows;
            }
        }

        /// <summary>
        /// Console.Out is put back in finally even when run throws. Swapping this process-wide
        /// writer is only sound because the assembly attribute above runs the tests one at a time.
        /// </summary>
        public static string Output(Action run)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                run();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one SampleDatabase for this class and disposes it after the class's tests, so
    /// tests here see each other's writes to the shared database.
    /// </summary>
    public class ReconstructionJobTests(SampleDatabase db) : IClassFixture<SampleDatabase>
    {
        [Fact]
        public void ReconstructionFitsEachSegmentAndStoresTheLinks()
        {
            TimestampReconstruction reconstruction = new TimestampReconstruction(db.ConnectionString);
            reconstruction.ReadAnchorInformation();
            reconstruction.BuildTimeFits();
            reconstruction.InsertIntoDatabase();

            Dictionary<string, object[]> fits = db.Query("SELECT boxid, segment, alpha, beta, chi2, points, path FROM ClockFit")
                .ToDictionary(r => r[0] + "_" + r[1]);
            Assert.Equal(new[] { "1_0", "2_0", "3_0", "4_0", "4_1", "5_0" }, fits.Keys.OrderBy(k => k));
            Assert.Equal("1_0", fits["1_0"][6]);
            Assert.Equal("1_0 2_0", fits["2_0"][6]);
            Assert.Equal("1_0 2_0 3_0", fits["3_0"][6]);
            Assert.Equal("1_0 2_0 4_1", fits["4_1"][6]);
            // Too few anchors: a row of NULLs.
            Assert.All(fits["5_0"].Skip(2), v => Assert.Equal(DBNull.Value, v));

            // Every reading of a fitted segment maps to its true global time.
            foreach (object[] a in db.Query("SELECT box1, lc1, seg1, box2, lc2, seg2, gtime FROM Anchors"))
            {
                foreach (int side in new[] { 0, 3 })
                {
                    object[] fit = fits[a[side] + "_" + a[side + 2]];
                    // A row whose two sides name the same box and segment is checked only on its
                    // first side.
                    bool gps = side == 3 && a[0].Equals(a[3]) && a[2].Equals(a[5]);
                    if (fit[2] == DBNull.Value || gps)
                        continue;
                    // A reading maps to alpha * local clock + beta; e.g. with alpha 2, beta 3 and
                    // a local clock of 4 the result is 11, which must lie within 0.05 of the row's
                    // gtime.
                    double time = (double)fit[2] * (long)a[side + 1] + (double)fit[3];
                    Assert.InRange(time - (double)a[6], -0.05, 0.05);
                }
            }

            // The links with a fit, each once; the 3-point link of 4_1 is under MIN_ANCHORS, so only
            // the small-segment pass could fit that segment.
            Dictionary<string, object[]> links = db.Query("SELECT box1, seg1, box2, seg2, points FROM LocalFit")
                .ToDictionary(r => r[0] + "_" + r[1] + " " + r[2] + "_" + r[3]);
            Assert.Equal(new[] { "1_0 1_0", "1_0 2_0", "2_0 3_0", "2_0 4_0", "2_0 4_1" }, links.Keys.OrderBy(k => k));
            Assert.True((short)links["2_0 4_1"][4] < Constants.MIN_ANCHORS);
        }

        [Fact]
        public void EachAnchorQueryReportsItsDatabaseError()
        {
            using (SampleDatabase empty = new SampleDatabase(new string[0]))
            {
                AnchorReader reader = new AnchorReader(new SqlConnection(empty.ConnectionString),
                    new Dictionary<String, ClockFit>(), new Queue<String>());
                Assert.Throws<SqlException>(() => reader.ReadAllSegments());
                Assert.Throws<SqlException>(() => reader.ReadRelativeAnchors());
                Assert.Throws<SqlException>(() => reader.InitializeGPSNodes());
            }
        }

        [Fact]
        public void StoringWithoutTheFitTablesReportsTheDatabaseErrors()
        {
            using (SampleDatabase noFits = new SampleDatabase())
            {
                // A separate database is used here so that dropping the fit tables does not break
                // the shared fixture.
                noFits.Query("DROP TABLE LocalFit");
                noFits.Query("DROP TABLE ClockFit");
                TimestampReconstruction reconstruction = new TimestampReconstruction(noFits.ConnectionString);
                reconstruction.ReadAnchorInformation();

                Assert.Throws<SqlException>(() => reconstruction.BuildTimeFits());
                // The failed delete closed its connection, so the insert reaches the database too.
                Assert.Throws<SqlException>(() => reconstruction.InsertIntoDatabase());
            }
        }
    }

    public class ProgramJobTests(SampleDatabase db) : IClassFixture<SampleDatabase>
    {
        [Fact]
        public void MainPrintsTheAccuracyRow()
        {
            string output = SampleDatabase.Output(() =>
                typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { db.ConnectionString } }));

            // The printed row ends with a comma, which TrimEnd removes before counting the seven
            // fields.
            string[] fields = output.TrimEnd(',').Split(',');
            Assert.Equal(7, fields.Length);
            Assert.True(int.Parse(fields[0]) > 0, output);
            Assert.InRange(float.Parse(fields[2]), 0, 0.05f);
            Assert.Equal("1", fields[6]);
        }
    }

    public class OutageJobTests(SampleDatabase db) : IClassFixture<SampleDatabase>
    {
        List<string> Anchors()
        {
            return db.Query("SELECT * FROM Anchors").Select(r => string.Join(",", r)).OrderBy(r => r).ToList();
        }

        [Fact]
        public void BasestationOutageRunsOnTheReducedAnchorsAndIsRestored()
        {
            // The outage deletes anchors from the shared fixture; the final comparison checks that
            // RestoreBasestaion puts back exactly the same rows.
            List<string> before = Anchors();
            Program program = new Program();

            // The GPS self anchors come every 600 s up to 14400 s: the last hour holds six.
            Assert.Equal("6,", SampleDatabase.Output(() => program.BringDownBasestation(db.ConnectionString, 3600)));
            Assert.Equal(before.Count - 6, Anchors().Count);

            string row = SampleDatabase.Output(() => program.ReconstructSimulationTimestamps(db.ConnectionString));
            Assert.Equal(7, row.TrimEnd(',').Split(',').Length);
            Assert.Equal((short)18, db.Query("SELECT points FROM ClockFit WHERE boxid = 1")[0][0]);

            program.RestoreBasestaion(db.ConnectionString);
            Assert.Equal(before, Anchors());
        }

        [Fact]
        public void ErrorRunsLeaveTheAnchorsAsTheyWere()
        {
            List<string> before = Anchors();

            string output = SampleDatabase.Output(() => new Program().InjectErrorsTest(db.ConnectionString));

            // Each run prints one line, so six lines mean six runs.
            string[] runs = output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(6, runs.Length);
            // The outage value, how many anchors were changed, then the seven accuracy fields.
            Assert.All(runs, run => Assert.Equal(9, run.TrimEnd(',').Split(',').Length));
            Assert.All(runs, run => Assert.StartsWith("3072,11,", run));
            Assert.Equal(before, Anchors());
        }
    }
}
