// Stand-in for Enterprise Library's SqlDatabase: a Database for one connection string, which here
// names the MariaDB database that stands in for SQL Server.
namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    public class SqlDatabase : Database
    {
        public SqlDatabase(string connectionString) : base(connectionString)
        {
        }
    }
}
