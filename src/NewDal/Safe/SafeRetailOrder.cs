/*
 * Reads and writes order data in SQL Server through Enterprise Library `Database` objects: orders
 * and goods lines for warehouse sending, receiver rows, receiver encryption data, option values,
 * and order secret info records. Most readers take a DataTable of RetailOrderID values and copy it
 * into a SQL table with `DatabaseService.DataTableToSqlTmpTable`. They add a clustered index on
 * RetailOrderID and then join the queried tables to it by name. Each reader has a short overload
 * that opens its own connection and a long overload that takes a caller's `Database`, open
 * connection and optional transaction. The short overloads pass a null transaction. Every command
 * is bound to the caller's transaction when one is given.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Dal.Safe;

namespace Torvoza.Kingshop.NewDal.Safe
{
    /// <summary>
    /// Holds no fields, so instances share no state and each call works only with its own
    /// connection or the connection passed in.
    /// </summary>
    public class SafeRetailOrder
    {
        /// <summary>
        /// Signature matching SaveOrderSecretInfo, so SaveOrderSecretInfoAysn can start that method
        /// through the delegate's BeginInvoke.
        /// </summary>
        private delegate void SaveOrderSecretInfoDelegate(DataTable dtInfo);

        /// <summary>
        /// Writes the four receiver index values onto the KS2_PLuginTempCustomer row for one order.
        /// The dictionary must hold all five keys read below. A missing key throws inside the try
        /// block and is only logged. No exception reaches the caller, so the caller cannot tell
        /// whether a row was updated. If no row has the given RetailOrderID, the update changes
        /// nothing.
        /// </summary>
        public void SaveSendOrderIndex(Dictionary<string, string> dicParam)
        {
            StringBuilder SQL = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    SQL.Clear();

                    // The "WHERE 1=1" base lets every real condition be appended uniformly as an
                    // AND line.
                    SQL.AppendLine("UPDATE KS2_PLuginTempCustomer");
                    SQL.AppendLine("SET [ReceiverNameStringIndex]=@ReceiverName");
                    SQL.AppendLine(", [ReceiverPhoneStringIndex]=@ReceiverPhone");
                    SQL.AppendLine(", [ReceiverMobileStringIndex]=@ReceiverMobile");
                    SQL.AppendLine(", [ReceiverAddressStringIndex]=@ReceiverAddressStringIndex");
                    SQL.AppendLine(" WHERE 1=1");
                    SQL.AppendLine("   AND RetailOrderID=@RetailOrderID");

                    using (DbCommand cmd = db.GetSqlStringCommand(SQL.ToString()))
                    {
                        cmd.Connection = conn;
                        // All values go in as AnsiString parameters rather than being concatenated
                        // into the SQL text.
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, dicParam["RetailOrderID"]);
                        db.AddInParameter(cmd, "ReceiverName", DbType.AnsiString, dicParam["ReceiverName"]);
                        db.AddInParameter(cmd, "ReceiverPhone", DbType.AnsiString, dicParam["ReceiverPhone"]);
                        db.AddInParameter(cmd, "ReceiverMobile", DbType.AnsiString, dicParam["ReceiverMobile"]);
                        db.AddInParameter(cmd, "ReceiverAddressStringIndex", DbType.AnsiString, dicParam["ReceiverAddressStringIndex"]);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged together with the statement text and not rethrown.
                Log.Instance.SaveLog("RetailOrder.SaveSendOrderLog", ex, SQL.ToString());
            }
        }

        /// <summary>
        /// Returns the Data column of the Options row with the given name, read as a string. It
        /// returns an empty string when no row matches or when Data is NULL. For example, a missing
        /// name gives "". A NULL Data value also gives "", because ExecuteScalar returns null for
        /// no row and DBNull.Value for a NULL cell. Database errors are logged and thrown again.
        /// </summary>
        public string GetOptionsData(string Name)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder SQL = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    SQL.Length = 0;
                    SQL.AppendLine("SELECT [Data] FROM Options");
                    SQL.AppendLine("WHERE Name=@Name");
                    using (DbCommand cmd = db.GetSqlStringCommand(SQL.ToString()))
                    {
                        db.AddInParameter(cmd, "Name", DbType.AnsiString, Name);
                        cmd.Connection = conn;
                        object obj = db.ExecuteScalar(cmd);
                        if (obj == null || obj == DBNull.Value)
                        {
                            return "";
                        }
                        else
                            return obj.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("SafeRetailOrder(GetOptionsData)", ex, SQL.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获得需要发送WMS的订单
        /// </summary>
        /// <param name="dtRetailOrder">需要发送WMS的订单</param>
        /// <returns></returns>
        public DataSet GetSendWmsOrder(DataTable dtRetailOrder)
        {
            // An empty platform ID makes the full overload skip the PlatformID filter, so orders
            // of all platforms are returned.
            return GetSendWmsOrder(dtRetailOrder, string.Empty);
        }

        /// <summary>
        /// Opens a connection only for the duration of the call and runs the transactional overload
        /// with a null transaction, so the statements run without an explicit transaction.
        /// </summary>
        public DataSet GetSendWmsOrder(DataTable dtRetailOrder, string platformID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder SQL = new StringBuilder();
            DataSet dsResult = new DataSet();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    dsResult = GetSendWmsOrder(dtRetailOrder, db, conn, null, platformID);
                }
                return dsResult;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Safe.RetailOrder.GetSendWmsOrder", ex, SQL.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获得需要发送WMS的订单
        /// </summary>
        /// <param name="dtRetailOrder">需要发送WMS的订单</param>
        /// <returns></returns>
        public DataSet GetSendWmsOrder(DataTable dtRetailOrder, Database db, DbConnection conn, DbTransaction trans)
        {
            return GetSendWmsOrder(dtRetailOrder, db, conn, trans, string.Empty);
        }

        /// <summary>
        /// Builds a DataSet with two tables: KS2_RetailOrder holds the matching orders plus the
        /// customer's SellerNo and SessionKey, and KS2_RetailOrderGoods holds their goods lines.
        /// Callers can find both tables by these names. When platformID is not blank, only the
        /// order query is filtered by it. The goods query still returns lines for every order in
        /// the input table.
        /// </summary>
        public DataSet GetSendWmsOrder(DataTable dtRetailOrder, Database db, DbConnection conn, DbTransaction trans, string platformID)
        {
            StringBuilder SQL = new StringBuilder();
            DataSet dsResult = new DataSet();

            try
            {
                // The returned name is the table that both queries below join against by
                // RetailOrderID.
                string table = DatabaseService.DataTableToSqlTmpTable(db, conn, trans, dtRetailOrder);

                KS2_SafeLog.CreateClusteredIndex(db, conn, trans, SQL, table, "RetailOrderID");

                // CreateClusteredIndex receives this same StringBuilder, so it is cleared here to
                // start the select from an empty buffer.
                SQL.Clear();

                // LEFT JOIN keeps orders that have no KS2_Customer row; their SellerNo and
                // SessionKey come back as NULL.
                SQL.AppendLine(" SELECT A.*,C.SellerNo,C.SessionKey FROM KS2_RetailOrder A");
                SQL.AppendLine(" LEFT JOIN KS2_Customer C ON A.KSCustomer_ID=C.KSCustomer_ID");
                SQL.AppendLine(" WHERE 1=1");
                // The condition is appended and the parameter is added under the same check. The
                // SQL text and the parameter list therefore always agree.
                if (!string.IsNullOrWhiteSpace(platformID))
                {
                    SQL.AppendLine(" AND A.PlatformID=@PlatformID");
                }
                // The table name is placed into the SQL in brackets because a table name cannot be
                // passed as a parameter.
                SQL.AppendLine("   AND EXISTS (SELECT 1 FROM [" + table + "] CA WHERE CA.RetailOrderID=A.RetailOrderID)");

                using (DbCommand cmd = db.GetSqlStringCommand(SQL.ToString()))
                {
                    cmd.Connection = conn;
                    if (trans != null)
                    {
                        cmd.Transaction = trans;
                    }
                    
                    DataTable dtTemp = null;
                    if (!string.IsNullOrWhiteSpace(platformID))
                    {
                        db.AddInParameter(cmd, "PlatformID", DbType.AnsiString, platformID);
                    }


                    if (trans != null)
                    {
                        // Copy detaches the result from the DataSet that ExecuteDataSet created. A
                        // DataTable can belong to only one DataSet, so adding the original table
                        // to dsResult would throw.
                        dtTemp = db.ExecuteDataSet(cmd, trans).Tables[0].Copy();
                    }
                    else
                    {
                        dtTemp = db.ExecuteDataSet(cmd).Tables[0].Copy();
                    }

                    dtTemp.TableName = "KS2_RetailOrder";
                    dsResult.Tables.Add(dtTemp);
                }

                SQL.Clear();
                // Only four goods columns are read: order ID, bar code, quantity and discount
                // price.
                SQL.AppendLine(" SELECT A.RetailOrderID,A.BarCode,A.Quantity,A.DiscountPrice FROM KS2_RetailOrderGoods A");
                SQL.AppendLine(" WHERE 1=1");
                SQL.AppendLine("   AND EXISTS (SELECT 1 FROM [" + table + "] CA WHERE CA.RetailOrderID=A.RetailOrderID)");

                using (DbCommand cmd = db.GetSqlStringCommand(SQL.ToString()))
                {
                    cmd.Connection = conn;
                    if (trans != null)
                    {
                        cmd.Transaction = trans;
                    }

                    DataTable dtTemp = null;
                    //连接外部事务
                    if (trans != null)
                    {
                        dtTemp = db.ExecuteDataSet(cmd, trans).Tables[0].Copy();
                    }
                    else
                    {
                        dtTemp = db.ExecuteDataSet(cmd).Tables[0].Copy();
                    }

                    dtTemp.TableName = "KS2_RetailOrderGoods";
                    dsResult.Tables.Add(dtTemp);
                }

                // Both tables are present even when no order matches; they are simply empty.
                return dsResult;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Safe.RetailOrder.GetSendWmsOrder", ex, SQL.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 发送WMS前获得订单
        /// </summary>
        /// <param name="dtRetailOrder"></param>
        /// <returns></returns>
        public DataSet GetOrderInfo(DataTable dtRetailOrder)
        {
            // This overload has no catch of its own. Errors from the inner overload are logged
            // there and reach the caller, and the connection is closed by the using block.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                return GetOrderInfo(dtRetailOrder, db, conn, null);
            }
        }

        /// <summary>
        /// 发送WMS前获得订单
        /// </summary>
        /// <param name="dtRetailOrder"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <returns></returns>
        public DataSet GetOrderInfo(DataTable dtRetailOrder, Database db, DbConnection conn, DbTransaction trans)
        {
            StringBuilder SQL = new StringBuilder();
            DataSet dsResult = new DataSet();
            try
            {
                 // The input is not reduced to distinct IDs here, so a repeated RetailOrderID in
                 // dtRetailOrder appears more than once in the joined table.
                 string table = DatabaseService.DataTableToSqlTmpTable(db, conn, trans, dtRetailOrder);
                KS2_SafeLog.CreateClusteredIndex(db, conn, trans, SQL, table, "RetailOrderID");

                SQL.Clear();

                // DISTINCT removes the duplicate rows that the join produces for repeated IDs. For
                // example, input IDs X, X, Y give three join rows but only two result rows.
                SQL.AppendLine(" SELECT DISTINCT A.* ");
                SQL.AppendLine(" FROM KS2_PLuginTempCustomer A");
                SQL.AppendLine(" INNER JOIN [" + table + "] B ON A.RetailOrderID=B.RetailOrderID");
                using (DbCommand cmd = db.GetSqlStringCommand(SQL.ToString()))
                {
                    cmd.Connection = conn;
                    if (trans != null)
                    {
                        cmd.Transaction = trans;
                    }

                    DataTable dtTemp = null;
                    if (trans != null)
                    {
                        dtTemp = db.ExecuteDataSet(cmd, trans).Tables[0].Copy();
                    }
                    else
                    {
                        dtTemp = db.ExecuteDataSet(cmd).Tables[0].Copy();
                    }
                    // The table keeps the name that ExecuteDataSet gave it, unlike
                    // GetSendWmsOrder, which renames its tables.
                    dsResult.Tables.Add(dtTemp);
                }

                return dsResult;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("SafeRetailOrder.GetOrderInfo", ex, SQL.ToString());
                throw ex;
            }
        }


        /// <summary>
        /// 获取订单加密信息(基于PlatForm获取店铺相关信息)
        /// </summary>
        /// <param name="platformID">1:淘宝3:拍拍</param>
        /// <param name="dtOrderID">需要查询的订单号</param>
        public DataTable GetOrderEncryptInfo(int platformID, DataTable dtOrderID)
        {
            // Opens a private connection and passes a null transaction to the full overload; the
            // connection closes when the returned table has been read into memory.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                return GetOrderEncryptInfo(platformID, dtOrderID, db, conn, null);
            }
        }

        /// <summary>
        /// 获取订单加密信息(基于PlatForm获取店铺相关信息)
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <param name="platformID">1:淘宝3:拍拍</param>
        /// <param name="dtOrderID">需要查询的订单号</param>
        public DataTable GetOrderEncryptInfo(int platformID, DataTable dtOrderID, Database db, DbConnection conn, DbTransaction tran)
        {
            try
            {
                #region 生成用于查询的数据表
                StringBuilder sbSql = new StringBuilder();
                // ToTable(true, ...) keeps only the RetailOrderID column and drops repeated
                // values. For example, input rows A1, A1, B2 give a two-row table. Each order
                // therefore matches at most once in the EXISTS check.
                DataTable dtIN = dtOrderID.DefaultView.ToTable(true, new string[] { "RetailOrderID" });
                string table = DatabaseService.DataTableToSqlTmpTable(db, conn, tran, dtIN);
                KS2_SafeLog.CreateClusteredIndex(db, conn, tran, sbSql, table, "RetailOrderID");
                #endregion

                sbSql.Clear();
                //这里NOLOCK用于解决PairService中SaveTradeInfo检索订单引发的死锁。
                sbSql.AppendLine(" SELECT A.RetailOrderID,B.PlatformID,B.KSCustomer_ID,B.AppKey,B.AppSecret,B.SessionKey,B.SellerNo,A.RetailOrderID,DBO.GetEOrderIDByRetailOrderID(A.RetailOrderID) EOrderID,A.ReceiverMobile,A.ReceiverPhone,A.ReceiverAddress,A.ReceiverName,A.ReceiverNameEncrypt,A.ReceiverMobileEncrypt,A.ReceiverPhoneEncrypt,A.ReceiverAddressEncrypt");
                sbSql.AppendLine(" ,A.ReceiverNameStringIndex,A.ReceiverMobileStringIndex,A.ReceiverPhoneStringIndex,A.ReceiverAddressStringIndex");
                // Reads the first KS2_JDAlwaysDecryptMobile option value of the order's customer.
                // The column is NULL when the customer has no such option.
                sbSql.AppendLine(" ,(SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=B.KSCustomer_ID AND CA.[Key]='KS2_JDAlwaysDecryptMobile') KS2_JDAlwaysDecryptMobile");
                sbSql.AppendLine(",ISNULL(A.OAID,'') OAID");
                // The result is 1 when at least one matching log row exists, and 0 otherwise. A
                // matching log row belongs to the order, has a non-empty SplitRetailOrderID and
                // changes a receiver field. Its operator must also be neither TOOLSYSTEM nor one
                // starting with "-auto-".
                sbSql.AppendLine(",ISNULL((SELECT Top 1 1 FROM KS2_RetailOrderLog C  WITH(NOLOCK) WHERE C.RetailOrderID=A.RetailOrderID AND ISNULL(SplitRetailOrderID,'')<>'' AND Operator<>'TOOLSYSTEM' AND Operator not like '-auto-%'  AND ItemName in ('ReceiverDistrict','ReceiverName','ReceiverMobile','ReceiverPhone','ReceiverCity','ReceiverState','ReceiverAddress','ReceiverAddressEncrypt')),0) AS IsManualUpdateReceiverInfo");
                sbSql.AppendLine(",A.OrderType,A.OldEOrderID, ISNULL(A.IsManual, 0) IsManual");
                sbSql.AppendLine(" FROM KS2_RetailOrder A WITH (NOLOCK)");
                sbSql.AppendLine(" INNER JOIN KS2_Customer B ON A.KSCustomer_ID=B.KSCustomer_ID");
                sbSql.AppendLine(" WHERE 1=1");
                sbSql.AppendLine(" AND EXISTS(SELECT 1 FROM [" + table + "] CA WHERE CA.RetailOrderID=A.RetailOrderID)");
                // platformID is an int, so its text is only digits. Because of this filter and the
                // inner join to KS2_Customer, orders whose customer belongs to another platform
                // are dropped even if their IDs were passed in.
                sbSql.AppendLine(" AND B.PlatformID=" + platformID.ToString());

                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    if (tran != null)
                    {
                        cmd.Transaction = tran;
                    }

                    if (tran != null)
                    {
                        // The table is returned as it comes from ExecuteDataSet, without copying
                        // it out of that DataSet.
                        return db.ExecuteDataSet(cmd, tran).Tables[0];
                    }
                    else
                    {
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // This log call records only the exception; the SQL text is not passed.
                Log.Instance.SaveLog("NewDal.Safe.SafeRetailOrder.GetOrderEncryptInfo", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Runs the given SQL text exactly as passed and returns every result set. Enterprise
        /// Library's ExecuteDataSet(cmd) opens and closes its own connection for the call. Errors
        /// are logged with the SQL text and thrown again.
        /// </summary>
        public DataSet GetTableBySql(string sql)
        {
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    return db.ExecuteDataSet(cmd);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Commons(GetTableBySql)", ex, sql);
                throw ex;
            }
        }

        /// <summary>
        /// 获取订单隐私信息数据结构
        /// </summary>
        /// <returns></returns>
        public DataTable GetOrderSecretInfoTable()
        {
            // Column names and types match the fields SaveOrderSecretInfo reads from each row. The
            // multi-row path also joins on them in the copied table, so a table built here can be
            // passed to it directly.
            DataTable dtResult = new DataTable();
            dtResult.Columns.Add("RetailOrderID", typeof(string));
            dtResult.Columns.Add("EOrderID", typeof(string));
            dtResult.Columns.Add("PlatformID", typeof(short));
            dtResult.Columns.Add("Scene", typeof(string));
            dtResult.Columns.Add("Secret_no", typeof(string));
            dtResult.Columns.Add("Secret_no_days", typeof(int));
            dtResult.Columns.Add("Secret_no_expire_time", typeof(DateTime));
            dtResult.Columns.Add("Privacy_protection", typeof(bool));
            return dtResult;
        }
        
        public void SaveOrderSecretInfoAysn(DataTable dtInfo)
        {
            // BeginInvoke queues SaveOrderSecretInfo on another thread and returns at once with no
            // callback. The caller never learns the outcome; SaveOrderSecretInfo logs its own
            // failures.
            SaveOrderSecretInfoDelegate del = new SaveOrderSecretInfoDelegate(SaveOrderSecretInfo);
            del.BeginInvoke(dtInfo, null, null);
        }
        /// <summary>
        /// 保存订单隐私信息
        /// </summary>
        /// <returns></returns>
        public void SaveOrderSecretInfo(DataTable dtInfo)
        {
            // Saves each row as an upsert keyed by RetailOrderID, EOrderID, PlatformID and
            // Secret_no. First an UPDATE refreshes the expiry time, the protection flag and
            // UpdatedTime of an existing row. Then an INSERT adds the row only if the key is still
            // absent. Scene and Secret_no_days are written only on insert and never changed
            // afterwards. Both statements run in one transaction that is committed only after both
            // succeed. Errors are logged and not rethrown.
            DbTransaction tran = null;
            StringBuilder sbSql = new StringBuilder(200);
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // A table with zero rows or with two or more rows takes the set-based branch
                    // below.
                    if (dtInfo.Rows.Count == 1)
                    {//如果只有一行数据直接操作，不要用临时表，速度会更快
                        DataRow drInfo = dtInfo.Rows[0];
                        tran = conn.BeginTransaction();

                        sbSql.Clear();
                        // Single-row path: the values come from parameters instead of from a
                        // copied table.
                        sbSql.AppendLine(" UPDATE A");
                        sbSql.AppendLine(" SET A.Secret_no_expire_time=@Secret_no_expire_time");
                        sbSql.AppendLine(" ,A.Privacy_protection=@Privacy_protection");
                        sbSql.AppendLine(" ,A.UpdatedTime=GETDATE()");
                        sbSql.AppendLine(" FROM KS2_OrderSecretInfo A");
                        sbSql.AppendLine(" WHERE A.RetailOrderID=@RetailOrderID");
                        sbSql.AppendLine("                                 AND A.EOrderID=@EOrderID");
                        sbSql.AppendLine("                                 AND A.PlatformID=@PlatformID");
                        sbSql.AppendLine("                                 AND A.Secret_no=@Secret_no");

                        using (DbCommand cmdUpdate = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmdUpdate.Connection = conn;
                            cmdUpdate.Transaction = tran;

                            db.AddInParameter(cmdUpdate, "RetailOrderID", DbType.AnsiString, drInfo["RetailOrderID"]);
                            db.AddInParameter(cmdUpdate, "EOrderID", DbType.AnsiString, drInfo["EOrderID"]);
                            db.AddInParameter(cmdUpdate, "PlatformID", DbType.Int16, ConvertService.ConvertToInt(drInfo["PlatformID"]));
                            db.AddInParameter(cmdUpdate, "Secret_no", DbType.AnsiString, drInfo["Secret_no"]);
                            db.AddInParameter(cmdUpdate, "Secret_no_expire_time", DbType.DateTime, ConvertService.ConvertToDateTime(drInfo["Secret_no_expire_time"]));
                            db.AddInParameter(cmdUpdate, "Privacy_protection", DbType.Boolean, ConvertService.ConvertToBool(drInfo["Privacy_protection"]));
                            cmdUpdate.ExecuteNonQuery();
                        }


                        sbSql.Clear();
                        sbSql.AppendLine(" ");
                        sbSql.AppendLine(" INSERT KS2_OrderSecretInfo([RetailOrderID], [EOrderID], [PlatformID], [Scene], [Secret_no], [Secret_no_days], [Secret_no_expire_time], [Privacy_protection], [CreatedTime], [UpdatedTime])");
                        sbSql.AppendLine(" SELECT @RetailOrderID,@EOrderID,@PlatformID,@Scene,@Secret_no,@Secret_no_days,@Secret_no_expire_time,@Privacy_protection,GETDATE(),GETDATE()");
                        // The NOT EXISTS check repeats the four-column key. This prevents a
                        // duplicate when the UPDATE above already found the row. In that case the
                        // INSERT adds nothing.
                        sbSql.AppendLine(" WHERE NOT EXISTS(SELECT 1 FROM KS2_OrderSecretInfo CA WHERE @RetailOrderID=CA.RetailOrderID AND @EOrderID=CA.EOrderID AND @PlatformID=CA.PlatformID AND @Secret_no=CA.Secret_no)");

                        using (DbCommand cmdInsert = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmdInsert.Connection = conn;
                            cmdInsert.Transaction = tran;

                            db.AddInParameter(cmdInsert, "RetailOrderID", DbType.AnsiString, drInfo["RetailOrderID"]);
                            db.AddInParameter(cmdInsert, "EOrderID", DbType.AnsiString, drInfo["EOrderID"]);
                            db.AddInParameter(cmdInsert, "PlatformID", DbType.Int16, ConvertService.ConvertToInt(drInfo["PlatformID"]));
                            db.AddInParameter(cmdInsert, "Scene", DbType.AnsiString, drInfo["Scene"]);
                            db.AddInParameter(cmdInsert, "Secret_no", DbType.AnsiString, drInfo["Secret_no"]);
                            db.AddInParameter(cmdInsert, "Secret_no_days", DbType.Int32, ConvertService.ConvertToInt(drInfo["Secret_no_days"]));
                            db.AddInParameter(cmdInsert, "Secret_no_expire_time", DbType.DateTime, ConvertService.ConvertToDateTime(drInfo["Secret_no_expire_time"]));
                            db.AddInParameter(cmdInsert, "Privacy_protection", DbType.Boolean, ConvertService.ConvertToBool(drInfo["Privacy_protection"]));
                            cmdInsert.ExecuteNonQuery();
                        }
                        tran.Commit();
                    }
                    else
                    {
                        // The rows are copied into the SQL table before BeginTransaction. That
                        // copy is therefore not part of the transaction, and this overload takes
                        // no transaction argument.
                        string tableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dtInfo);
                        tran = conn.BeginTransaction();

                        sbSql.Clear();
                        // Set-based path: the update joins the copied rows on the same four-column
                        // key used by the single-row path.
                        sbSql.AppendLine(" UPDATE A");
                        sbSql.AppendLine(" SET A.Secret_no_expire_time=B.Secret_no_expire_time");
                        sbSql.AppendLine(" ,A.Privacy_protection=B.Privacy_protection");
                        sbSql.AppendLine(" ,A.UpdatedTime=GETDATE()");
                        sbSql.AppendLine(" FROM KS2_OrderSecretInfo A");
                        sbSql.AppendLine(" INNER JOIN [" + tableName + "] B ON A.RetailOrderID=B.RetailOrderID");
                        sbSql.AppendLine("                                 AND A.EOrderID=B.EOrderID");
                        sbSql.AppendLine("                                 AND A.PlatformID=B.PlatformID");
                        sbSql.AppendLine("                                 AND A.Secret_no=B.Secret_no");

                        using (DbCommand cmdUpdate = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmdUpdate.Connection = conn;
                            cmdUpdate.Transaction = tran;

                            cmdUpdate.ExecuteNonQuery();
                        }


                        sbSql.Clear();
                        sbSql.AppendLine(" ");
                        sbSql.AppendLine(" INSERT KS2_OrderSecretInfo([RetailOrderID], [EOrderID], [PlatformID], [Scene], [Secret_no], [Secret_no_days], [Secret_no_expire_time], [Privacy_protection], [CreatedTime], [UpdatedTime])");
                        // Inserts only the copied rows whose key is not already stored. If the
                        // input holds the same key twice and it is not yet stored, both copies
                        // pass the check because the check reads only KS2_OrderSecretInfo.
                        sbSql.AppendLine(" SELECT A.RetailOrderID,A.EOrderID,A.PlatformID,A.Scene,A.Secret_no,A.Secret_no_days,A.Secret_no_expire_time,A.Privacy_protection,GETDATE(),GETDATE()");
                        sbSql.AppendLine(" FROM [" + tableName + "] A");
                        sbSql.AppendLine(" WHERE NOT EXISTS(SELECT 1 FROM KS2_OrderSecretInfo CA WHERE A.RetailOrderID=CA.RetailOrderID AND A.EOrderID=CA.EOrderID AND A.PlatformID=CA.PlatformID AND A.Secret_no=CA.Secret_no)");

                        using (DbCommand cmdInsert = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmdInsert.Connection = conn;
                            cmdInsert.Transaction = tran;

                            cmdInsert.ExecuteNonQuery();
                        }
                        // The commit is reached only after both the update and the insert have
                        // finished without throwing.
                        tran.Commit();
                    }

                }
            }
            catch (Exception ex)
            {
                // The logged SQL is the last statement built before the failure.
                Log.Instance.SaveLog("RetailOrder.SaveOrderSecretInfo", ex, sbSql.ToString());
            }
        }


        /// <summary>
        /// 全局获取订单信息(基于PlatForm获取店铺相关信息)
        /// </summary>
        /// <param name="platformID">1:淘宝3:拍拍</param>
        /// <param name="dtOrderID">需要查询的订单号</param>
        /// <param name="fieldNames">要查询的字段</param>
        public DataTable GetRatailOrderInfo(int platformID, DataTable dtOrderID, string fieldNames)
        {
            // Opens a private connection and calls the full overload with a null transaction.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                return GetRatailOrderInfo(platformID, dtOrderID, fieldNames, db, conn, null);
            }
        }

        /// <summary>
        /// 全局获取订单信息(基于PlatForm获取店铺相关信息)
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <param name="platformID">1:淘宝3:拍拍</param>
        /// <param name="dtOrderID">需要查询的订单号</param>
        /// <param name="fieldNames">要查询的字段</param>
        public DataTable GetRatailOrderInfo(int platformID, DataTable dtOrderID, string fieldNames, Database db, DbConnection conn, DbTransaction tran)
        {
            try
            {
                #region 生成用于查询的数据表
                StringBuilder sbSql = new StringBuilder();
                // Reduces the input to distinct RetailOrderID values, so each order matches at
                // most once in the join.
                DataTable dtIN = dtOrderID.DefaultView.ToTable(true, new string[] { "RetailOrderID" });
                string table = DatabaseService.DataTableToSqlTmpTable(db, conn, tran, dtIN);
                KS2_SafeLog.CreateClusteredIndex(db, conn, tran, sbSql, table, "RetailOrderID");
                #endregion

                // fieldNames is copied into the SELECT list exactly as passed, so it must be valid
                // SQL for aliases A and CA. For example, "A.RetailOrderID,A.ReceiverName" works. A
                // bare "RetailOrderID" fails, because both joined tables have that column and the
                // reference is ambiguous.
                sbSql.Clear();
                //这里NOLOCK用于解决PairService中SaveTradeInfo检索订单引发的死锁。
                sbSql.AppendLine(" SELECT " + fieldNames);
                sbSql.AppendLine(" FROM KS2_RetailOrder A WITH (NOLOCK)");
                sbSql.AppendLine(" INNER JOIN [" + table + "] CA ON CA.RetailOrderID = A.RetailOrderID");
                // Filters on the order's own PlatformID, whereas GetOrderEncryptInfo filters on
                // the customer's PlatformID.
                sbSql.AppendLine(" WHERE A.PlatformID = " + platformID.ToString());

                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    if (tran != null)
                    {
                        cmd.Transaction = tran;
                    }

                    if (tran != null)
                    {
                        // Returns the first result table of the query; errors are logged without
                        // the SQL text and thrown again.
                        return db.ExecuteDataSet(cmd, tran).Tables[0];
                    }
                    else
                    {
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("NewDal.Safe.SafeRetailOrder.GetRatailOrderInfo", ex);
                throw ex;
            }
        }
    }
}
