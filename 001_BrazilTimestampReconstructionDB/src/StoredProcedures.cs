/*
 * SQL CLR stored procedure that reads anchor information, builds time fits and inserts them into
 * the database, all through the calling session's connection.
 */
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using BrazilTimestampReconstruction;

namespace BrazilTimestampReconstructionDB
{
    public partial class StoredProcedures
    {
        [Microsoft.SqlServer.Server.SqlProcedure]
        public static void spBuildBrazilClockFit()
        {
            // The context connection reuses the caller's session and transaction instead of
            // opening a new connection.
            string connectionString = "Context Connection=True";
            TimestampReconstruction reconstruction = new TimestampReconstruction(connectionString);
            reconstruction.ReadAnchorInformation();
            reconstruction.BuildTimeFits();
            reconstruction.InsertIntoDatabase();
        }
    }
}
