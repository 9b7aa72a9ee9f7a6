// Stand-in for Enterprise Library's Data block (Microsoft.Practices.EnterpriseLibrary.Data), which
// NuGet does not serve. It holds only the members that this project calls, on MySqlConnector against
// MariaDB, the stand-in for SQL Server; GetSqlStringCommand rewrites the T-SQL it is given (TSql.cs).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public abstract class Database
    {
        private readonly string connectionString;

        protected Database(string connectionString)
        {
            // User variables carry output parameters (SET @LogID = @@IDENTITY) through MariaDB.
            this.connectionString = new MySqlConnectionStringBuilder(connectionString) { AllowUserVariables = true }.ConnectionString;
        }

        public DbConnection CreateConnection()
        {
            return new MySqlConnection(connectionString);
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            return new MySqlCommand(TSql.ToMariaDb(query));
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            AddParameter(command, name, dbType, ParameterDirection.Input).Value = value;
        }

        public void AddOutParameter(DbCommand command, string name, DbType dbType, int size)
        {
            AddParameter(command, name, dbType, ParameterDirection.Output).Size = size;
        }

        public object GetParameterValue(DbCommand command, string name)
        {
            return command.Parameters["@" + name].Value;
        }

        /// <summary>
        /// The batch runs without its output parameters: MariaDB sets each as a user variable of the
        /// same name, read back afterwards on the same connection.
        /// </summary>
        public int ExecuteNonQuery(DbCommand command)
        {
            return Run(command, () =>
            {
                List<DbParameter> outputs = new List<DbParameter>();
                foreach (DbParameter parameter in command.Parameters)
                {
                    if (parameter.Direction == ParameterDirection.Output) outputs.Add(parameter);
                }
                outputs.ForEach(command.Parameters.Remove);
                int rows = command.ExecuteNonQuery();
                foreach (DbParameter parameter in outputs)
                {
                    using (DbCommand read = command.Connection.CreateCommand())
                    {
                        read.Transaction = command.Transaction;
                        read.CommandText = "SELECT " + parameter.ParameterName;
                        parameter.Value = read.ExecuteScalar();
                    }
                    command.Parameters.Add(parameter);
                }
                return rows;
            });
        }

        public object ExecuteScalar(DbCommand command)
        {
            return Run(command, command.ExecuteScalar);
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return Run(command, () =>
            {
                DataSet result = new DataSet();
                using (MySqlDataAdapter adapter = new MySqlDataAdapter((MySqlCommand)command))
                {
                    adapter.Fill(result);
                }
                return result;
            });
        }

        public DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction)
        {
            command.Connection = transaction.Connection;
            command.Transaction = transaction;
            return ExecuteDataSet(command);
        }

        private static DbParameter AddParameter(DbCommand command, string name, DbType dbType, ParameterDirection direction)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = "@" + name;
            parameter.DbType = dbType;
            parameter.Direction = direction;
            command.Parameters.Add(parameter);
            return parameter;
        }

        /// <summary>
        /// Runs on the connection that the caller set; without one, on a new connection, closed afterwards.
        /// </summary>
        private T Run<T>(DbCommand command, Func<T> action)
        {
            if (command.Connection != null) return action();
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                command.Connection = connection;
                return action();
            }
        }
    }
}
