/*
 * Runs a timestamp reconstruction against a SQL Server database and prints accuracy rows from a
 * stored procedure as comma-separated console output. Each sweep method alters the stored data,
 * reruns the reconstruction and then restores it, so every sweep step follows the order perturb,
 * reconstruct, restore. Database errors are printed and swallowed, except in the restore step.
 */
using System;
using BrazilTimestampReconstruction;
using System.Data.SqlClient;

namespace BrazilTimestampReconstructionTest
{
    class Program
    {
        /// <summary>
        /// The three calls share one TimestampReconstruction instance and run in this order.
        /// Printing happens only after InsertIntoDatabase has returned.
        /// </summary>
        public void ReconstructSimulationTimestamps(string connStr) {
            TimestampReconstruction tr = new TimestampReconstruction(connStr);
            tr.ReadAnchorInformation();
            tr.BuildTimeFits();
            tr.InsertIntoDatabase();
            PrintResults(connStr);
        }

        public void PrintResults(string connStr) {
            try
            {
                string cmdStr = "EXEC dbo.spTimestampAccuracy";

                using SqlConnection conn = new SqlConnection(connStr);
                conn.Open();

                SqlCommand cmd = new SqlCommand(cmdStr, conn);
                // CommandTimeout is in seconds, so the procedure may run for up to four minutes.
                cmd.CommandTimeout = 240;
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    String myLine = "";
                    // Columns are read by position: an int, five SqlSingle values and a SqlInt32.
                    // Each field ends with a comma and no line break is written, so the caller
                    // ends the line. The SqlTypes getters print "Null" for a database null, but
                    // GetInt32 on column 0 throws, and the catch below only prints the error.
                    myLine += dr.GetInt32(0).ToString() + ",";
                    myLine += dr.GetSqlSingle(1).ToString() + ",";
                    myLine += dr.GetSqlSingle(2).ToString() + ",";
                    myLine += dr.GetSqlSingle(3).ToString() + ",";
                    myLine += dr.GetSqlSingle(4).ToString() + ",";
                    myLine += dr.GetSqlSingle(5).ToString() + ",";
                    myLine += dr.GetSqlInt32(6).ToString() + ",";
                    System.Console.Out.Write(myLine);
                }
                conn.Close();
            }
            catch (Exception e)
            {
                // Swallowing the error lets a sweep go on to its next step.
                System.Console.Out.WriteLine(e.ToString());
            }
        }

        public void BringDownBasestation(string connStr, int dtime) {
            try
            {
                string cmdStr = "EXEC dbo.spBasestationDown @down";

                using SqlConnection conn = new SqlConnection(connStr);
                conn.Open();

                SqlCommand cmd = new SqlCommand(cmdStr, conn);
                // AddWithValue infers the parameter type from the int argument.
                cmd.Parameters.AddWithValue("@down", dtime);
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    String myLine = "";
                    // Only the first column of each returned row is printed, read as a 64-bit
                    // integer.
                    myLine += dr.GetSqlInt64(0).ToString() + ",";
                    System.Console.Out.Write(myLine);
                }
                conn.Close();
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine(e.ToString());
            }
        }

        public void InjectErrors(string connStr, int dtime)
        {
            try
            {
                string cmdStr = "EXEC dbo.spInjectErrors @down";

                using SqlConnection conn = new SqlConnection(connStr);
                conn.Open();

                SqlCommand cmd = new SqlCommand(cmdStr, conn);
                cmd.Parameters.AddWithValue("@down", dtime);
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    String myLine = "";
                    myLine += dr.GetSqlInt64(0).ToString() + ",";
                    System.Console.Out.Write(myLine);
                }
                conn.Close();
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine(e.ToString());
            }
        }

        public void RestoreBasestaion(string connStr) {
            try
            {
                string cmdStr = "EXEC dbo.spBasestationRestore";

                using SqlConnection conn = new SqlConnection(connStr);
                conn.Open();

                SqlCommand cmd = new SqlCommand(cmdStr, conn);
                // The reader is never read, so the procedure runs only for its side effects.
                cmd.ExecuteReader();
                conn.Close();
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine(e.ToString());
                // The next outage or error run would overwrite the backup that still holds the
                // untouched anchors, so the sweep stops here.
                throw;
            }
        }

        public void BaseStationDownTest(string connStr)
        {
            // start and incr are both 168 and finish is 9120. The inner loop therefore takes d =
            // 168, 336, … up to 9072, which is 54 values, and the outer loop repeats that whole
            // set 21 times.
            int start = 7 * 3600 / 150;
            int finish = 152 * 3600 / 60;
            int incr = 7 * 3600 / 150;

            for (int i = 0; i <= 20; i++)
            {
                for (int d = start; d <= finish; d += incr)
                {
                    // One CSV line per run: d, then the accuracy rows, then the newline below.
                    System.Console.Out.Write(d.ToString() + ",");

                    BringDownBasestation(connStr, d);

                    ReconstructSimulationTimestamps(connStr);

                    RestoreBasestaion(connStr);

                    System.Console.Out.WriteLine();
                }
            }

        }

        public void InjectErrorsTest(string connStr)
        {
            // start equals finish, so d doubles past the limit after one pass. The inner loop runs
            // once for d = 3072, six times in all.
            int start = 3072;
            int finish = 3072;
            for (int i = 0; i <= 5; i++)
            {
                for (int d = start; d <= finish; d *= 2)
                {
                    System.Console.Out.Write(d.ToString() + ",");

                    InjectErrors(connStr, d);

                    ReconstructSimulationTimestamps(connStr);

                    RestoreBasestaion(connStr);

                    System.Console.Out.WriteLine();
                }
            }

        }

        static void Main(string[] args)
        {
            // This default uses Windows integrated security and a 240-second connect timeout.
            string connStr = "Data Source=dbserver.example;Initial Catalog=EcuadorStage;Integrated Security=True;Connect Timeout=240";
            // The first argument, when given, is the connection string.
            if (args.Length > 0)
                connStr = args[0];
            Program p = new Program();
            // Only one plain reconstruction runs here; neither sweep is called.
            p.ReconstructSimulationTimestamps(connStr);
        }



    }
}
