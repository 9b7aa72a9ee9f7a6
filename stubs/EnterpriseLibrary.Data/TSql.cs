// Part of the stand-in for SQL Server: rewrites the T-SQL that the project sends (and its schema,
// sql/Kingshop.sql) into MariaDB's dialect. It covers only the constructs that the project uses.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    internal static class TSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public static string ToMariaDb(string sql)
        {
            // String literals are set aside while the rules below run, and put back at the end.
            List<string> literals = new List<string>();
            sql = Regex.Replace(sql, "'(?:[^']|'')*'", m => { literals.Add(m.Value); return "'" + (literals.Count - 1) + "'"; });

            if (Regex.IsMatch(sql, @"^\s*CREATE\s+TABLE\b", Options))
            {
                sql = Regex.Replace(sql, @"\bCREATE\s+TABLE\s+(?=\[#)", "CREATE TEMPORARY TABLE ", Options);
                sql = Regex.Replace(sql, @"\bIDENTITY\s*\(\s*1\s*,\s*1\s*\)", "AUTO_INCREMENT", Options);
                sql = Regex.Replace(sql, @"\bBIT\b", "TINYINT(1)", Options);
                sql = Regex.Replace(sql, @"\bN?VARCHAR\s*\(\s*MAX\s*\)", "LONGTEXT", Options);
            }
            // MariaDB commits an open transaction on CREATE INDEX, even on a temporary table, so an
            // index on a temporary (#) table is left out.
            sql = Regex.Replace(sql, @"\bCREATE\s+CLUSTERED\s+INDEX\s+\w+\s+ON\s+\[#[^\]]*\]\s*\([^)]*\)", "DO 0", Options);
            // MySqlConnector reads # outside quotes as a comment: brackets become backticks.
            sql = Regex.Replace(sql, @"\[([^\]]*)\]", "`$1`");
            sql = Regex.Replace(sql, @"\bWITH\s*\(\s*NOLOCK\s*\)", "", Options);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", Options);
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "NOW()", Options);
            sql = Regex.Replace(sql, @"\bdbo\.(?=\w+\s*\()", "", Options);
            // A statement that sets a variable starts its own line; MariaDB needs the separator.
            sql = Regex.Replace(sql, @"\n\s*SET\s+@", ";\nSET @", Options);
            sql = Regex.Replace(sql, @"^\s*UPDATE\s+\w+\s+(SET\s.*?)\sFROM\s(.*?)(\sWHERE\s.*)?$", "UPDATE $2 $1$3", Options);
            if (Regex.IsMatch(sql, @"^\s*CREATE\s+FUNCTION\b", Options))
            {
                sql = Regex.Replace(sql, @"@(\w+)", "p_$1");
                sql = Regex.Replace(sql, @"\bAS\s+BEGIN\s+(.*?)\s*END\s*$", "$1", Options);
            }
            sql = TopToLimit(sql);
            return Regex.Replace(sql, @"'(\d+)'", m => literals[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>
        /// SELECT TOP n ... becomes SELECT ... LIMIT n, the LIMIT placed where that SELECT ends: at the
        /// parenthesis that closes its subquery, or at the end of the text.
        /// </summary>
        private static string TopToLimit(string sql)
        {
            Match top;
            while ((top = Regex.Match(sql, @"\bSELECT\s+TOP\s+(\d+)\s", Options)).Success)
            {
                int end = top.Index + top.Length, depth = 0;
                for (; end < sql.Length; end++)
                {
                    if (sql[end] == '(') depth++;
                    else if (sql[end] == ')' && depth-- == 0) break;
                }
                sql = sql.Insert(end, " LIMIT " + top.Groups[1].Value + " ").Remove(top.Index, top.Length).Insert(top.Index, "SELECT ");
            }
            return sql;
        }
    }
}
