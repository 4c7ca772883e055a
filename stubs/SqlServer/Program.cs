// Stand-in for SQL Server: starts the TDS server over SQLite that SqlServer.cs holds.
using System;
using System.Collections.Generic;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Takes --port and script paths, keeps a SqlServer running indefinitely, and prints any
    /// exception's message, returning 1.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// dotnet run --project stubs/SqlServer -- [--port N] script.sql ...
        /// </summary>
        static int Main(string[] args)
        {
            int port = 1433;
            List<string> scripts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length)
                    port = int.Parse(args[++i]);
                else
                    scripts.Add(args[i]);
            }

            try
            {
                using (SqlServer server = new SqlServer(port, scripts.ToArray()))
                {
                    Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
