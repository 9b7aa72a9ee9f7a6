/*
 * Writes and updates rows in the KS2_SafeLogByPlatformID log table and reads per-customer keys and
 * session keys from KS2_Customer, optionally combined with ThirdPlatformManagement. Log rows are
 * inserted either synchronously, returning the affected-row count and the new id through an out
 * parameter, or in the background through a delegate that runs SaveSafeLog. Later calls use the
 * LogID to set upload status or a stored JSON text. The lookups copy a caller's DataTable of
 * KSCustomer_ID values into a temporary table with DatabaseService.DataTableToSqlTmpTable, add a
 * clustered index with CreateClusteredIndex, and run the SELECT on that same opened connection.
 * Each method creates its own Database through DatabaseService.NewDatabase, so no state is shared
 * between calls.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Kingshop.Dal.Safe
{
    /// <summary>
    /// Holds no fields, so instances carry no state and every method works only from its arguments
    /// and a newly created Database.
    /// </summary>
    public class KS2_SafeLog
    {
        /// <summary>
        /// 保存安全问题日志
        /// </summary>
        /// <param name="className"></param>
        /// <param name="platformID"></param>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="user_id"></param>
        /// <param name="operationTime"></param>
        /// <param name="order_ids"></param>
        /// <param name="ksServerUrl"></param>
        /// <param name="operationSql"></param>
        /// <returns></returns>
        public int InsertSafeLog(string className
                                , int platformID
                                , string ksCustomer_ID
                                , string user_id
                                , string user_ip
                                , string operationContent
                                , DateTime operationTime
                                , string order_ids
                                , string ksServerUrl
                                , string operationSql
                                , string MacAddress
                                , out int logID)
        {
            // A new Database is made per call, and the command below runs through it without an
            // explicit connection, leaving connection handling to the library.
            Database dbWrite = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                // Column names and the VALUES placeholders are matched by position, so a new
                // column must be added to both lists and given an AddInParameter call below.
                sb.AppendLine("INSERT INTO KS2_SafeLogByPlatformID(ClassName");
                sb.AppendLine("                        , PlatformID");
                sb.AppendLine("                        , KSCustomer_ID");
                sb.AppendLine("                        , User_ID");
                sb.AppendLine("                        , User_IP");
                sb.AppendLine("                        , OperationContent");
                sb.AppendLine("                        , OperationTime");
                sb.AppendLine("                        , Order_IDs");
                sb.AppendLine("                        , KSServerUrl");
                sb.AppendLine("                        , OperationSql");
                sb.AppendLine("                        , MacAddress");
                sb.AppendLine("                       )");
                sb.AppendLine("VALUES(@ClassName");
                sb.AppendLine("     , @PlatformID");
                sb.AppendLine("     , @KSCustomer_ID");
                sb.AppendLine("     , @user_id");
                sb.AppendLine("     , @user_ip");
                sb.AppendLine("     , @OperationContent");
                sb.AppendLine("     , @OperationTime");
                sb.AppendLine("     , @order_ids");
                sb.AppendLine("     , @ksServerUrl");
                sb.AppendLine("     , @operationSql");
                sb.AppendLine("     , @MacAddress");
                sb.AppendLine("      )");
                // The same batch copies @@IDENTITY into the output parameter, so the id produced
                // by this insert comes back without a second query.
                sb.AppendLine("SET @LogID = @@IDENTITY");

                using (DbCommand cmdInsert = dbWrite.GetSqlStringCommand(sb.ToString()))
                {
                    // The output parameter is declared before execution with size 4, matching a
                    // 32-bit integer, and is read back only after ExecuteNonQuery.
                    dbWrite.AddOutParameter(cmdInsert, "LogID", DbType.Int32, 4);
                    dbWrite.AddInParameter(cmdInsert, "ClassName", DbType.AnsiString, className);
                    // The int argument is declared as DbType.Int16, so only platform ids within
                    // the Int16 range fit this parameter.
                    dbWrite.AddInParameter(cmdInsert, "PlatformID", DbType.Int16, platformID);
                    dbWrite.AddInParameter(cmdInsert, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    dbWrite.AddInParameter(cmdInsert, "user_id", DbType.AnsiString, user_id);
                    dbWrite.AddInParameter(cmdInsert, "user_ip", DbType.AnsiString, user_ip);
                    dbWrite.AddInParameter(cmdInsert, "OperationContent", DbType.AnsiString, operationContent);
                    dbWrite.AddInParameter(cmdInsert, "OperationTime", DbType.DateTime, operationTime);
                    dbWrite.AddInParameter(cmdInsert, "order_ids", DbType.AnsiString, order_ids);
                    dbWrite.AddInParameter(cmdInsert, "ksServerUrl", DbType.AnsiString, ksServerUrl);
                    dbWrite.AddInParameter(cmdInsert, "operationSql", DbType.AnsiString, operationSql);
                    dbWrite.AddInParameter(cmdInsert, "MacAddress", DbType.AnsiString, MacAddress);

                    // The row count from ExecuteNonQuery is the method's return value, while the
                    // generated id goes out separately through logID.
                    int iResult = dbWrite.ExecuteNonQuery(cmdInsert);
                    // The output value is available only once the command has run, and
                    // ConvertService.ConvertToInt turns the returned object into an int.
                    logID = ConvertService.ConvertToInt(dbWrite.GetParameterValue(cmdInsert, "LogID"));
                    return iResult;
                }
            }
            catch (Exception exp)
            {
                // The failing SQL text is logged together with the exception and then rethrown;
                // the method leaves by exception, so logID is never assigned on this path.
                Log.Instance.SaveLog("KS2_SafeLog.InsertSafeLog", exp, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 更新上传状态
        /// </summary>
        /// <param name="logID"></param>
        /// <param name="isUpload"></param>
        /// <param name="uploadTime"></param>
        /// <returns></returns>
        public int UpdateSafeLog(int logID, bool isUpload, DateTime uploadTime)
        {
            // Sets the upload flag and time for one log row identified by the LogID that
            // InsertSafeLog or SaveSafeLog returned.
            Database dbWrite = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("UPDATE KS2_SafeLogByPlatformID");
                sb.AppendLine("   SET IsUpload = @IsUpload");
                sb.AppendLine("     , UploadTime = @UploadTime");
                // UploadTime is the caller's value, while UpdatedTime is taken from the database
                // server clock at execution.
                sb.AppendLine("     , UpdatedTime = GETDATE()");
                sb.AppendLine(" WHERE LogID = @LogID");

                using (DbCommand cmdUpdate = dbWrite.GetSqlStringCommand(sb.ToString()))
                {
                    dbWrite.AddInParameter(cmdUpdate, "IsUpload", DbType.Boolean, isUpload);
                    dbWrite.AddInParameter(cmdUpdate, "UploadTime", DbType.DateTime, uploadTime);
                    dbWrite.AddInParameter(cmdUpdate, "LogID", DbType.Int32, logID);

                    // Returns the number of rows changed, which is 0 when no row has that LogID.
                    return dbWrite.ExecuteNonQuery(cmdUpdate);
                }
            }
            catch (Exception exp)
            {
                Log.Instance.SaveLog("KS2_SafeLog.UpdateSafeLog", exp, sb.ToString());
                throw;
            }
        }

        /// <summary>
        /// 更新上messagequeue的json
        /// </summary>
        /// <param name="logID"></param>
        /// <param name="json"></param>
        /// <returns></returns>
        public int UpdateSafeLogSendJson(int logID, string json)
        {
            // Stores a JSON text on an existing log row, located by LogID the same way
            // UpdateSafeLog does.
            Database dbWrite = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("UPDATE KS2_SafeLogByPlatformID");
                sb.AppendLine("   SET SendJson = @SendJson");
                sb.AppendLine(" WHERE LogID = @LogID");

                using (DbCommand cmdUpdate = dbWrite.GetSqlStringCommand(sb.ToString()))
                {
                    // The JSON is sent as DbType.AnsiString, a non-Unicode string parameter type.
                    dbWrite.AddInParameter(cmdUpdate, "SendJson", DbType.AnsiString, json);
                    dbWrite.AddInParameter(cmdUpdate, "LogID", DbType.Int32, logID);

                    // Returns the number of rows changed, 0 when the LogID matches nothing.
                    return dbWrite.ExecuteNonQuery(cmdUpdate);
                }
            }
            catch (Exception exp)
            {
                Log.Instance.SaveLog("KS2_SafeLog.UpdateSafeLog", exp, sb.ToString());
                throw;
            }
        }
        #region 获取金蝶店铺的sessionKey


        /// <summary>
        /// 获取Ks2Customer表的SessionKey
        /// </summary>
        /// <param name="dtOrderID"></param>
        /// <returns></returns>
        public DataTable GetKsCustomerSessionKey(DataTable dtOrderID)
        {
            // Returns keys and session keys for platform 2 customers whose KSCustomer_ID appears
            // in dtOrderID.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    // The connection is opened explicitly because the temporary table, its index
                    // and the SELECT are all run on this one connection.
                    conn.Open();
                    // dtOrderID is passed on without a null check, and it must have a
                    // KSCustomer_ID column, because both the index and the EXISTS filter use that
                    // column.
                    string custTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOrderID);
                    KS2_SafeLog.CreateClusteredIndex(db, conn, sb, custTable, "KSCustomer_ID");
                    // CreateClusteredIndex leaves its CREATE INDEX text in the shared builder, so
                    // it is cleared before the query is built.
                    sb.Clear();
                    sb.AppendLine(" SELECT A.PlatformID,A.KSCustomer_ID,A.AppKey,A.AppSecret,A.SessionKey");
                    sb.AppendLine(" FROM KS2_Customer A");
                    // The always-true 1=1 lets every later condition begin with AND, whether or
                    // not earlier ones were appended.
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + custTable + "] CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID)");
                    // In this overload the platform is fixed at 2 in the SQL text rather than
                    // passed by the caller.
                    sb.AppendLine(" AND A.PlatformID=2");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        // The command is attached to the opened connection so the query runs in
                        // the same session that holds the temporary table.
                        cmd.Connection = conn;
                        // Returns the first table of the result set, which is empty when no
                        // customer matches.
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs with this method's tag and then rethrows the same exception object to the
                // caller.
                Log.Instance.SaveLog("KS2_SafeLog(GetKsCustomerSessionKey)", ex);
                throw ex;
            }
        }

        /// <summary>
        /// 根据ks2表的key获取SessionKey
        /// </summary>
        /// <param name="platformID"></param>
        /// <param name="dtKSCust"></param>
        /// <returns></returns>
        public DataTable GetKsCustomerSessionKeyByKS2Customer(int platformID, DataTable dtKSCust)
        {
            // Returns customer keys, session keys, SessionKeyOverdue and SellerNo from
            // KS2_Customer alone for one platform.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string custTable = string.Empty;
                    // When dtKSCust is null no temporary table is made and custTable stays empty,
                    // so the EXISTS filter below is skipped and every customer of platformID is
                    // returned.
                    if (dtKSCust != null)
                    {
                        custTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtKSCust);
                        KS2_SafeLog.CreateClusteredIndex(db, conn, sb, custTable, "KSCustomer_ID");
                    }

                    sb.Clear();
                    sb.AppendLine(" SELECT A.PlatformID,A.KSCustomer_ID,A.AppKey,A.AppSecret,A.SessionKey,A.SessionKeyOverdue, A.SellerNo");
                    sb.AppendLine(" FROM KS2_Customer A");
                    sb.AppendLine(" WHERE 1=1");
                    if (!string.IsNullOrWhiteSpace(custTable))
                    {
                        sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + custTable + "] CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID)");
                    }
                    // platformID is formatted into the SQL text as an integer, so a value of 5
                    // adds " AND A.PlatformID=5".
                    sb.AppendLine(string.Format(" AND A.PlatformID={0}", platformID));
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        // Bound to the opened connection so the EXISTS subquery can reach the
                        // temporary table created on it.
                        cmd.Connection = conn;
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_SafeLog(GetKsCustomerSessionKeyByKS2Customer)", ex);
                throw ex;
            }
        }

        /// <summary>
        /// 获取Ks2,ThirdPlatformManagement表的SessionKey
        /// </summary>
        /// <param name="platformID"></param>
        /// <param name="dtKSCust"></param>
        /// <returns></returns>
        public DataTable GetKsCustomerSessionKey(int platformID, DataTable dtKSCust)
        {
            // Like the overload above, but each credential column comes from
            // ThirdPlatformManagement when that value is present and from KS2_Customer otherwise.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string custTable = string.Empty;
                    // A null dtKSCust skips the temporary table and therefore the customer filter,
                    // returning all matching customers of platformID.
                    if (dtKSCust != null)
                    {
                        custTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtKSCust);
                        KS2_SafeLog.CreateClusteredIndex(db, conn, sb, custTable, "KSCustomer_ID");
                    }

                    sb.Clear();
                    // ISNULL takes B's value whenever it is not null and otherwise A's, including
                    // when the LEFT JOIN found no B row; for B.SessionKey NULL and A.SessionKey
                    // 'abc' the result is 'abc'.
                    sb.AppendLine(" SELECT A.PlatformID,A.KSCustomer_ID,ISNULL(B.AppKey,A.AppKey) AppKey,ISNULL(B.AppSecret,A.AppSecret) AppSecret,ISNULL(B.SessionKey,A.SessionKey) SessionKey, ISNULL(B.SessionKeyExpireTime,A.SessionKeyOverdue) SessionKeyOverdue, A.SellerNo");
                    // IsOMSEncryption is the Data value of a KS2_Options row with key
                    // KS2_IsOMSEncryption for the customer, or 0 when no such row exists or its
                    // Data is null.
                    sb.AppendLine(",ISNULL((SELECT TOP 1 ISNULL(DATA,0) FROM KS2_Options WHERE [Key]='KS2_IsOMSEncryption' AND KSCustomer_ID=A.KSCustomer_ID),0) IsOMSEncryption");
                    sb.AppendLine(" FROM KS2_Customer A");
                    // LEFT JOIN keeps customers that have no ThirdPlatformManagement row, and they
                    // fall back to their own columns.
                    sb.AppendLine(" LEFT JOIN ThirdPlatformManagement B ON A.ThirdPlatformManagementAutoID = B.AutoID");
                    sb.AppendLine(" WHERE 1=1");
                    if (!string.IsNullOrWhiteSpace(custTable))
                    {
                        sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + custTable + "] CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID)");
                    }
                    sb.AppendLine(string.Format(" AND A.PlatformID={0}", platformID));
                    // Drops rows whose effective session key, after trimming trailing spaces, is
                    // empty or equals '1'; ISNULL replaces only NULL, so B.SessionKey '' with
                    // A.SessionKey 'abc' gives '' and the row is dropped.
                    sb.AppendLine(" AND RTRIM(ISNULL(B.SessionKey,ISNULL(A.SessionKey,''))) <> '' AND  RTRIM(ISNULL(B.SessionKey,ISNULL(A.SessionKey,''))) <> '1'");
                    // Sorts by the effective expiry using the same B-over-A fallback, latest
                    // first.
                    sb.AppendLine(" ORDER BY ISNULL(B.SessionKeyExpireTime,A.SessionKeyOverdue) DESC");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs with this method's tag and rethrows the exception.
                Log.Instance.SaveLog("KS2_SafeLog(GetKsCustomerSessionKey)", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Builds the index name as IX_ plus the column and binds the command to both the
        /// connection and the transaction, for callers whose connection has an open transaction.
        /// </summary>
        public static void CreateClusteredIndex(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tableName, string columnName)
        {
            sb.Length = 0;
            // Placeholder {1} is used twice, once for the index name and once for the indexed
            // column.
            sb.AppendLine(string.Format("CREATE CLUSTERED INDEX IX_{1} ON [{0}]({1})", tableName, columnName));
            using (DbCommand cmd2 = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd2.Connection = conn;
                cmd2.Transaction = trans;
                // Runs immediately on the given connection; the statement text is left in sb for
                // the caller to clear.
                cmd2.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Forwards with the index name "IX_" + columnName; because sb is the third argument,
        /// overload resolution picks the indexName overload and not the transaction one, so
        /// "KSCustomer_ID" yields CREATE CLUSTERED INDEX IX_KSCustomer_ID ON
        /// [table](KSCustomer_ID).
        /// </summary>
        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string columnName)
        {
            CreateClusteredIndex(db, conn, sb, tableName, "IX_" + columnName, columnName);
        }

        /// <summary>
        /// 创建表索引,用于大量数据关联查询
        /// </summary>
        /// <param name="db">DB</param>
        /// <param name="conn">Connection</param>
        /// <param name="sb">StringBuilder</param>
        /// <param name="tableName">索引表表名</param>
        /// <param name="indexName">索引名称</param>
        /// <param name="columnName">索引列名(多个column字段已,分割)</param>
        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string indexName, string columnName)
        {
            // The builder is shared with the caller, so it is emptied first; afterwards it still
            // holds the CREATE text, which is why the callers Clear it before building their
            // query.
            sb.Length = 0;
            // columnName is inserted as given, so a comma-separated list such as "A,B" produces a
            // composite index on (A,B).
            sb.AppendLine(string.Format("CREATE CLUSTERED INDEX {1} ON [{0}]({2})", tableName, indexName, columnName));
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                // No transaction is set, so this overload is used only on connections without one,
                // as in the lookups here.
                cmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region 安全日志异步方法

        /// <summary>
        /// Its parameter list mirrors SaveSafeLog, so SaveSafeLog can be wrapped in it and started
        /// with BeginInvoke.
        /// </summary>
        delegate int InsertSafeLogAysn(string className
                              , int platformID
                              , string ksCustomer_ID
                              , string user_id
                              , string user_ip
                              , string operationContent
                              , DateTime operationTime
                              , string order_ids
                              , string ksServerUrl
                              , string operationSql
                              , string MacAddress);

        /// <summary>
        /// 异步记录安全日志方法
        /// 避免sql递归说用
        /// </summary>
        /// <param name="className"></param>
        /// <param name="platformID"></param>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="user_id"></param>
        /// <param name="user_ip"></param>
        /// <param name="operationContent"></param>
        /// <param name="operationTime"></param>
        /// <param name="order_ids"></param>
        /// <param name="ksServerUrl"></param>
        /// <param name="operationSql"></param>
        /// <param name="MacAddress"></param>
        /// <returns></returns>
        public int InsertSafeLog(string className
                              , int platformID
                              , string ksCustomer_ID
                              , string user_id
                              , string user_ip
                              , string operationContent
                              , DateTime operationTime
                              , string order_ids
                              , string ksServerUrl
                              , string operationSql
                              , string MacAddress)
        {

            // Wraps SaveSafeLog on this instance, so the background insert uses the same SQL and
            // parameters as the synchronous path.
            InsertSafeLogAysn asy = new InsertSafeLogAysn(SaveSafeLog);

            // BeginInvoke queues SaveSafeLog on a thread-pool thread; the callback and state are
            // null and EndInvoke is never called, so the caller gets neither the new LogID nor any
            // failure.
            asy.BeginInvoke(className
                              , platformID
                              , ksCustomer_ID
                              , user_id
                              , user_ip
                              , operationContent
                              , operationTime
                              , order_ids
                              , ksServerUrl
                              , operationSql
                              , MacAddress
                              , null, null);

            // Always returns 1 as soon as the work is queued, before the insert may have run and
            // whether or not it succeeds.
            return 1;
        }

        /// <summary>
        /// Insert日志方法
        /// </summary>
        /// <param name="className"></param>
        /// <param name="platformID"></param>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="user_id"></param>
        /// <param name="user_ip"></param>
        /// <param name="operationContent"></param>
        /// <param name="operationTime"></param>
        /// <param name="order_ids"></param>
        /// <param name="ksServerUrl"></param>
        /// <param name="operationSql"></param>
        /// <param name="MacAddress"></param>
        /// <returns></returns>
        public int SaveSafeLog(string className
                              , int platformID
                              , string ksCustomer_ID
                              , string user_id
                              , string user_ip
                              , string operationContent
                              , DateTime operationTime
                              , string order_ids
                              , string ksServerUrl
                              , string operationSql
                              , string MacAddress)
        {
            // Runs the same INSERT as InsertSafeLog but returns the generated LogID instead of a
            // row count, and logs rather than throws on failure.
            Database dbWrite = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                sb.AppendLine("INSERT INTO KS2_SafeLogByPlatformID(ClassName");
                sb.AppendLine("                        , PlatformID");
                sb.AppendLine("                        , KSCustomer_ID");
                sb.AppendLine("                        , User_ID");
                sb.AppendLine("                        , User_IP");
                sb.AppendLine("                        , OperationContent");
                sb.AppendLine("                        , OperationTime");
                sb.AppendLine("                        , Order_IDs");
                sb.AppendLine("                        , KSServerUrl");
                sb.AppendLine("                        , OperationSql");
                sb.AppendLine("                        , MacAddress");
                sb.AppendLine("                       )");
                sb.AppendLine("VALUES(@ClassName");
                sb.AppendLine("     , @PlatformID");
                sb.AppendLine("     , @KSCustomer_ID");
                sb.AppendLine("     , @user_id");
                sb.AppendLine("     , @user_ip");
                sb.AppendLine("     , @OperationContent");
                sb.AppendLine("     , @OperationTime");
                sb.AppendLine("     , @order_ids");
                sb.AppendLine("     , @ksServerUrl");
                sb.AppendLine("     , @operationSql");
                sb.AppendLine("     , @MacAddress");
                sb.AppendLine("      )");
                // The identity is passed back through the output parameter, as in InsertSafeLog.
                sb.AppendLine("SET @LogID = @@IDENTITY");

                using (DbCommand cmdInsert = dbWrite.GetSqlStringCommand(sb.ToString()))
                {
                    dbWrite.AddOutParameter(cmdInsert, "LogID", DbType.Int32, 4);
                    dbWrite.AddInParameter(cmdInsert, "ClassName", DbType.AnsiString, className);
                    dbWrite.AddInParameter(cmdInsert, "PlatformID", DbType.Int16, platformID);
                    dbWrite.AddInParameter(cmdInsert, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    dbWrite.AddInParameter(cmdInsert, "user_id", DbType.AnsiString, user_id);
                    dbWrite.AddInParameter(cmdInsert, "user_ip", DbType.AnsiString, user_ip);
                    dbWrite.AddInParameter(cmdInsert, "OperationContent", DbType.AnsiString, operationContent);
                    dbWrite.AddInParameter(cmdInsert, "OperationTime", DbType.DateTime, operationTime);
                    dbWrite.AddInParameter(cmdInsert, "order_ids", DbType.AnsiString, order_ids);
                    dbWrite.AddInParameter(cmdInsert, "ksServerUrl", DbType.AnsiString, ksServerUrl);
                    dbWrite.AddInParameter(cmdInsert, "operationSql", DbType.AnsiString, operationSql);
                    dbWrite.AddInParameter(cmdInsert, "MacAddress", DbType.AnsiString, MacAddress);

                    // The row count is discarded; only the id read back from the output parameter
                    // is returned.
                    dbWrite.ExecuteNonQuery(cmdInsert);
                    int logID = ConvertService.ConvertToInt(dbWrite.GetParameterValue(cmdInsert, "LogID"));
                    return logID;
                }
            }
            catch (Exception exp)
            {
                // The exception and SQL text are logged without rethrowing, so control continues
                // to the -1 return.
                Log.Instance.SaveLog("KS2_SafeLog.InsertSafeLog", exp, sb.ToString());
            }
            // Reached only after the catch block, because the success path returns from inside the
            // try; -1 is therefore the failure result.
            return -1;

        }

        #endregion

        #region 金蝶第三方店铺获取seGet替换

        /// <summary>
        ///  获取Ks2,ThirdPlatformManagement表的SessionKey
        /// </summary>
        /// <param name="platformID"></param>
        /// <param name="dtKSCust"></param>
        /// <returns></returns>
        public DataTable GetKsCustomerSessionKeyByThird(int platformID, DataTable dtKSCust)
        {
            // Returns credentials only for customers that have a ThirdPlatformManagement row, with
            // no fallback to KS2_Customer's own keys.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string custTable = string.Empty;
                    // A null dtKSCust skips the temporary table and the EXISTS filter, returning
                    // all qualifying customers of platformID.
                    if (dtKSCust != null)
                    {
                        custTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtKSCust);
                        KS2_SafeLog.CreateClusteredIndex(db, conn, sb, custTable, "KSCustomer_ID");
                    }

                    sb.Clear();
                    sb.AppendLine(" SELECT A.PlatformID, A.KSCustomer_ID, A.SellerNo, B.AppKey, B.AppSecret, B.SessionKey, B.SessionKeyExpireTime");
                    sb.AppendLine(",ISNULL((SELECT TOP 1 ISNULL(DATA,0) FROM KS2_Options WHERE [Key]='KS2_IsOMSEncryption' AND KSCustomer_ID=A.KSCustomer_ID),0) IsOMSEncryption");
                    sb.AppendLine(" FROM KS2_Customer A");
                    // INNER JOIN removes customers whose ThirdPlatformManagementAutoID matches no
                    // AutoID, unlike the LEFT JOIN in GetKsCustomerSessionKey.
                    sb.AppendLine(" INNER JOIN ThirdPlatformManagement B ON A.ThirdPlatformManagementAutoID = B.AutoID");
                    sb.AppendLine(" WHERE 1=1");
                    if (!string.IsNullOrWhiteSpace(custTable))
                    {
                        sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + custTable + "] CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID)");
                    }
                    sb.AppendLine(string.Format("    AND A.PlatformID={0}", platformID));
                    // Excludes rows whose B.SessionKey is null or blank after trimming trailing
                    // spaces, or whose key trimmed on both sides equals the literal of asterisks.
                    sb.AppendLine(" AND RTRIM(ISNULL(B.SessionKey,'')) <> '' AND LTRIM(RTRIM(ISNULL(B.SessionKey,''))) <> '********'");
                    // Orders by KS2_Customer's SessionKeyOverdue, latest first, while the expiry
                    // column returned is B.SessionKeyExpireTime.
                    sb.AppendLine(" ORDER BY A.SessionKeyOverdue DESC");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_SafeLog.GetKsCustomerSessionKeyByThird", ex);
                // Logs under this method's name and rethrows to the caller.
                throw ex;
            }
        }
        #endregion
    }
}
