/*
 * Prepares a database from Kingshop.sql, seeds one shop with two orders and their goods, and then
 * calls the safety-log and retail-order classes against those rows, printing chosen columns of
 * each result. Main must load the schema before any insert. The orders table it fills while
 * seeding is the same list it later passes to GetSendWmsOrder. Insert and Print are small helpers
 * that Main uses throughout.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Dal.Safe;
using Torvoza.Kingshop.NewDal.Safe;

namespace Torvoza.Kingshop.Example
{
    /// <summary>
    /// What a calling program does: loads the schema, writes a shop and two orders, then calls the
    /// library and prints what comes back.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Database db = DatabaseService.NewDatabase();
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Kingshop.sql"));
            // The schema is split at lines that hold only GO, with surrounding whitespace allowed
            // and case-sensitive, because GO separates batches in the script and is not SQL
            // itself; each piece is sent as its own command.
            foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline))
            {
                // Pieces that are only whitespace, such as the one after a trailing GO, are
                // skipped so that no empty command is sent.
                if (batch.Trim().Length > 0) db.ExecuteNonQuery(db.GetSqlStringCommand(batch));
            }

            // Insert binds every value as an AnsiString named @p0, @p1, ... in the order given, so
            // the values must follow the order of the placeholders.
            Insert(db, "INSERT INTO KS2_Customer(KSCustomer_ID,PlatformID,AppKey,AppSecret,SessionKey,SessionKeyOverdue,SellerNo) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                "SHOP1", "1", "app-key-1", "app-secret-1", "session-key-1", "2027-06-30", "seller-1");
            // A one-column list of order IDs, filled in step with the inserts below;
            // GetSendWmsOrder later takes it to pick the orders.
            DataTable orders = new DataTable();
            orders.Columns.Add("RetailOrderID", typeof(string));
            foreach (string order in new[] { "RO1001", "RO1002" })
            {
                // Each order gets derived values: RO1001 gives the EOrderID ERO1001, the receiver
                // "Receiver of RO1001", and a goods row with barcode 690RO1001.
                Insert(db, "INSERT INTO KS2_RetailOrder(RetailOrderID,EOrderID,KSCustomer_ID,PlatformID,ReceiverName) VALUES(@p0,@p1,@p2,@p3,@p4)",
                    order, "E" + order, "SHOP1", "1", "Receiver of " + order);
                Insert(db, "INSERT INTO KS2_RetailOrderGoods(RetailOrderID,BarCode,Quantity,DiscountPrice) VALUES(@p0,@p1,@p2,@p3)", order, "690" + order, "2", "19.90");
                orders.Rows.Add(order);
            }

            KS2_SafeLog safeLog = new KS2_SafeLog();
            int logID;
            // The new log ID comes back through the out parameter and is passed straight to
            // UpdateSafeLog, whose returned count is printed after "marked uploaded:".
            safeLog.InsertSafeLog("Example", 1, "SHOP1", "admin", "127.0.0.1", "send orders to WMS", DateTime.Now, "RO1001,RO1002", "http://localhost/", "", "", out logID);
            Console.WriteLine("Safety log entry: LogID " + logID + "; marked uploaded: " + safeLog.UpdateSafeLog(logID, true, DateTime.Now) + " row");

            // Shops are listed the same way as orders, as a table with a KSCustomer_ID column;
            // here it holds the one shop seeded above, queried on platform 1.
            DataTable shops = new DataTable();
            shops.Columns.Add("KSCustomer_ID", typeof(string));
            shops.Rows.Add("SHOP1");
            Print("Credentials", safeLog.GetKsCustomerSessionKey(1, shops), "KSCustomer_ID", "AppKey", "AppSecret", "SessionKey", "SessionKeyOverdue", "SellerNo");

            SafeRetailOrder retailOrder = new SafeRetailOrder();
            DataSet wms = retailOrder.GetSendWmsOrder(orders);
            Print("Orders for WMS", wms.Tables["KS2_RetailOrder"], "RetailOrderID", "EOrderID", "ReceiverName", "SellerNo", "SessionKey");
            Print("Goods", wms.Tables["KS2_RetailOrderGoods"], "RetailOrderID", "BarCode", "Quantity", "DiscountPrice");

            // Rows.Add below gives its values by position, so they must follow the column order of
            // the table that GetOrderSecretInfoTable returns.
            DataTable secret = retailOrder.GetOrderSecretInfoTable();
            secret.Rows.Add("RO1001", "ERO1001", 1, "delivery", "17000000001", 7, DateTime.Today.AddDays(7), true);
            retailOrder.SaveOrderSecretInfo(secret);
            Print("Privacy number", retailOrder.GetTableBySql("SELECT * FROM KS2_OrderSecretInfo").Tables[0],
                "RetailOrderID", "Scene", "Secret_no", "Secret_no_days", "Secret_no_expire_time", "Privacy_protection");
        }

        private static void Insert(Database db, string sql, params string[] values)
        {
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    db.AddInParameter(cmd, "p" + i, DbType.AnsiString, values[i]);
                }
                db.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Writes the title, then one line per row with each named column as name=value; a name
        /// that the table lacks makes row[column] throw.
        /// </summary>
        private static void Print(string title, DataTable table, params string[] columns)
        {
            Console.WriteLine(title + ":");
            foreach (DataRow row in table.Rows)
            {
                string line = "";
                // A DBNull value prints as empty text after the equals sign.
                foreach (string column in columns) line += "  " + column + "=" + row[column];
                Console.WriteLine(line);
            }
        }
    }
}
