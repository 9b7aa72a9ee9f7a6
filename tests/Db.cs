using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Kingshop.Tests
{
    /// <summary>
    /// The test database: sql/Kingshop.sql is loaded through the library, a batch at a time, before
    /// the first test; tests write their own rows with parameters.
    /// </summary>
    internal static class Db
    {
        private static bool loaded;

        public static void LoadSchema()
        {
            if (loaded) return;
            Database db = DatabaseService.NewDatabase();
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Kingshop.sql"));
            foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline))
            {
                if (batch.Trim().Length > 0) db.ExecuteNonQuery(db.GetSqlStringCommand(batch));
            }
            loaded = true;
        }

        /// <summary>Runs sql with values as @p0, @p1, ...; returns its first result table, if any.</summary>
        public static DataTable Query(string sql, params object[] values)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    DbParameter parameter = cmd.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    parameter.Value = values[i] ?? DBNull.Value;
                    cmd.Parameters.Add(parameter);
                }
                DataSet result = db.ExecuteDataSet(cmd);
                return result.Tables.Count > 0 ? result.Tables[0] : null;
            }
        }

        /// <summary>A table of one string column, as callers list orders or shops.</summary>
        public static DataTable List(string column, params string[] values)
        {
            DataTable table = new DataTable();
            table.Columns.Add(column, typeof(string));
            foreach (string value in values) table.Rows.Add(value);
            return table;
        }

        /// <summary>The values of a column, in row order, joined by spaces.</summary>
        public static string Values(DataTable rows, string column)
        {
            string values = "";
            foreach (DataRow row in rows.Rows) values += row[column] + " ";
            return values.Trim();
        }

        /// <summary>Waits, at most ten seconds, for sql to return a row.</summary>
        public static DataTable WaitFor(string sql, params object[] values)
        {
            DataTable rows = Query(sql, values);
            for (int i = 0; i < 100 && rows.Rows.Count == 0; i++)
            {
                Thread.Sleep(100);
                rows = Query(sql, values);
            }
            return rows;
        }

        /// <summary>Today's log file, as Torvoza.Core.Log writes it.</summary>
        public static string LogText()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", DateTime.Now.ToString("yyyyMMdd") + ".log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }
}
