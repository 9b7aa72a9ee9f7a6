using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// Creates the Database of the data-access classes, and the temporary tables that their queries
    /// join against.
    /// </summary>
    public static class DatabaseService
    {
        /// <summary>
        /// A new Database for the connection string named Kingshop in the calling program's config.
        /// </summary>
        public static Database NewDatabase()
        {
            return new SqlDatabase(ConfigurationManager.ConnectionStrings["Kingshop"].ConnectionString);
        }

        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            return DataTableToSqlTmpTable(db, conn, null, dt);
        }

        /// <summary>
        /// Copies dt into a new temporary table on conn, inside trans when it is not null: one column
        /// per DataColumn, with the same name. Returns the table's name (#...), which callers put in
        /// brackets.
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DbTransaction trans, DataTable dt)
        {
            string tableName = "#" + Guid.NewGuid().ToString("N");
            StringBuilder columns = new StringBuilder();
            StringBuilder values = new StringBuilder();
            DbType[] types = new DbType[dt.Columns.Count];
            foreach (DataColumn column in dt.Columns)
            {
                string separator = column.Ordinal == 0 ? "" : ",";
                columns.AppendFormat("{0}[{1}] {2}", separator, column.ColumnName, SqlType(column.DataType, out types[column.Ordinal]));
                values.AppendFormat("{0}@p{1}", separator, column.Ordinal);
            }
            // The table is created by a batch without parameters: SQL Server drops a temporary table
            // that a parameterised batch creates when that batch ends.
            Execute(db, conn, trans, string.Format("CREATE TABLE [{0}]({1})", tableName, columns), null, types);
            foreach (DataRow row in dt.Rows)
            {
                Execute(db, conn, trans, string.Format("INSERT INTO [{0}] VALUES({1})", tableName, values), row, types);
            }
            return tableName;
        }

        private static void Execute(Database db, DbConnection conn, DbTransaction trans, string sql, DataRow row, DbType[] types)
        {
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                for (int i = 0; row != null && i < types.Length; i++)
                {
                    db.AddInParameter(cmd, "p" + i, types[i], row[i]);
                }
                cmd.ExecuteNonQuery();
            }
        }

        private static string SqlType(Type type, out DbType dbType)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: dbType = DbType.Boolean; return "BIT";
                case TypeCode.Int16: dbType = DbType.Int16; return "SMALLINT";
                case TypeCode.Int32: dbType = DbType.Int32; return "INT";
                case TypeCode.DateTime: dbType = DbType.DateTime; return "DATETIME";
                default: dbType = DbType.String; return "NVARCHAR(450)";
            }
        }
    }
}
