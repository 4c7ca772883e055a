// Stand-in for SQL Server: runs the T-SQL that the project sends on one SQLite database, keeps
// CREATE PROCEDURE bodies and runs them on EXEC.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>The wire type a result column is sent as.</summary>
    enum ColumnType { SmallInt, Int, BigInt, Real, Float, NVarChar }

    /// <summary>
    /// What one statement gave: a result set (Names, Types, Rows) or none, and a row count
    /// (null where the statement counts no rows, as DDL).
    /// </summary>
    sealed class StatementResult
    {
        public string[] Names;
        public ColumnType[] Types;
        public List<object[]> Rows;
        public long? Count;
    }

    sealed class SqlEngine : IDisposable
    {
        static readonly Regex CreateProcedure = new Regex(
            @"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*?)\bAS\b(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Exec = new Regex(
            @"^\s*EXEC(?:UTE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Dml = new Regex(@"^\s*(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase);

        readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        readonly Dictionary<string, (string[] Parameters, List<string> Body)> procedures =
            new Dictionary<string, (string[], List<string>)>(StringComparer.OrdinalIgnoreCase);
        readonly object gate = new object();

        public SqlEngine()
        {
            db.Open();
        }

        /// <summary>Runs a script file whose batches are separated by lines that hold only GO.</summary>
        public void RunScript(string path)
        {
            string[] batches = Regex.Split(File.ReadAllText(path), @"^\s*GO\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Multiline);
            foreach (string batch in batches)
                Execute(batch, new Dictionary<string, object>(), new List<StatementResult>());
        }

        /// <summary>
        /// Runs one batch with its parameters (names with their @), adding what each statement gave
        /// to results; throws at the first statement that fails.
        /// </summary>
        public void Execute(string batch, IDictionary<string, object> parameters, List<StatementResult> results)
        {
            lock (gate)
            {
                string sql = StripComments(batch);
                Match create = CreateProcedure.Match(sql);
                if (create.Success)
                {
                    string[] names = Regex.Matches(create.Groups[2].Value, @"@\w+").Select(m => m.Value).ToArray();
                    // Unlike SQL Server, which refuses CREATE PROCEDURE for a name that already
                    // exists, this stub silently replaces the stored procedure of that name.
                    procedures[create.Groups[1].Value] = (names, SplitStatements(create.Groups[3].Value));
                    results.Add(new StatementResult());
                    return;
                }
                // Statements must be separated by semicolons here, whereas T-SQL also accepts
                // statements separated only by whitespace or line breaks.
                foreach (string statement in SplitStatements(sql))
                    Run(statement, parameters, results);
            }
        }

        void Run(string statement, IDictionary<string, object> parameters, List<StatementResult> results)
        {
            Match exec = Exec.Match(statement);
            if (exec.Success)
            {
                if (!procedures.TryGetValue(exec.Groups[1].Value, out var procedure))
                    throw new InvalidOperationException("Could not find stored procedure '" + exec.Groups[1].Value + "'.");
                string[] arguments = exec.Groups[2].Value.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
                // Only positional arguments are taken, and their count must equal the declared
                // parameters, unlike SQL Server, which also accepts named arguments and lets
                // parameters with defaults be left out.
                if (arguments.Length != procedure.Parameters.Length)
                    throw new InvalidOperationException("Procedure '" + exec.Groups[1].Value + "' expects "
                        + procedure.Parameters.Length + " arguments.");
                Dictionary<string, object> bound = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < arguments.Length; i++)
                    bound[procedure.Parameters[i]] = Argument(arguments[i], parameters);
                foreach (string bodyStatement in procedure.Body)
                    Run(bodyStatement, bound, results);
                return;
            }

            using (SqliteCommand command = db.CreateCommand())
            {
                command.CommandText = statement;
                foreach (KeyValuePair<string, object> parameter in parameters)
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);

                long changesBefore = SQLitePCL.raw.sqlite3_total_changes(db.Handle);
                StatementResult result = new StatementResult();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount > 0)
                    {
                        var schema = reader.GetSchemaTable();
                        result.Names = new string[reader.FieldCount];
                        result.Types = new ColumnType[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            result.Names[i] = reader.GetName(i);
                            result.Types[i] = TypeOf(reader.GetDataTypeName(i), (bool)schema.Rows[i]["IsExpression"]);
                        }
                        result.Rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            result.Rows.Add(row);
                        }
                        result.Count = result.Rows.Count;
                    }
                }
                if (result.Rows == null && Dml.IsMatch(statement))
                    result.Count = SQLitePCL.raw.sqlite3_total_changes(db.Handle) - changesBefore;
                results.Add(result);
            }
        }

        /// <summary>
        /// A declared column keeps its declared type; an expression column takes its storage class.
        /// </summary>
        static ColumnType TypeOf(string typeName, bool isExpression)
        {
            switch ((isExpression ? "expression " : "") + typeName.ToUpperInvariant())
            {
                case "SMALLINT": return ColumnType.SmallInt;
                case "INT": return ColumnType.Int;
                case "BIGINT":
                case "expression INTEGER": return ColumnType.BigInt;
                case "REAL": return ColumnType.Real;
                case "FLOAT":
                case "expression REAL": return ColumnType.Float;
                default: return ColumnType.NVarChar;
            }
        }

        /// <summary>An EXEC argument: a parameter of the caller, a quoted string or a number.</summary>
        static object Argument(string text, IDictionary<string, object> parameters)
        {
            if (text.StartsWith("@"))
            {
                object value;
                if (!parameters.TryGetValue(text, out value))
                    throw new InvalidOperationException("Must declare the scalar variable \"" + text + "\".");
                return value;
            }
            if (text.StartsWith("'"))
                return text.Substring(1, text.Length - 2).Replace("''", "'");
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole))
                return whole;
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>Drops -- comments that stand outside quoted strings.</summary>
        static string StripComments(string sql)
        {
            return Regex.Replace(sql, @"('(?:[^']|'')*')|--[^\n]*", m => m.Groups[1].Value);
        }

        /// <summary>Splits on the semicolons that stand outside quoted strings.</summary>
        static List<string> SplitStatements(string sql)
        {
            return Regex.Matches(sql, @"(?:'(?:[^']|'')*'|[^;'])+")
                .Select(m => m.Value.Trim()).Where(s => s.Length > 0).ToList();
        }

        public void Dispose()
        {
            db.Dispose();
        }
    }
}
