/*
 * Tests SafeRetailOrder against the shared test database. It covers saving search indexes, reading
 * settings and collecting orders with their shop and goods for sending. It also covers reading
 * order and encryption details, picking fields by platform, running given SQL and saving
 * privacy-number rows. Each test seeds rows under its own prefix, through AddOrders or direct
 * inserts, and reads them back with Db.Query. Several tests pass an open connection and
 * transaction to the overloads that take them, to check that those queries see uncommitted rows
 * and leave the transaction usable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.NewDal.Safe;
using Xunit;

namespace Torvoza.Kingshop.Tests
{
    public class SafeRetailOrderTests
    {
        private readonly SafeRetailOrder retailOrder = new SafeRetailOrder();

        /// <summary>
        /// LoadSchema runs for every test instance, but only its first call loads anything.
        /// </summary>
        public SafeRetailOrderTests()
        {
            Db.LoadSchema();
        }

        /// <summary>
        /// Orders of a test: 1 of shop S on platform 1, 2 of shop T on platform 2, each with one
        /// goods row and a plug-in customer row (order 1's twice).
        /// </summary>
        private static void AddOrders(string prefix)
        {
            // Two shops on platforms 1 and 2 with different keys and seller numbers, so a result
            // row shows which shop it was joined to.
            Db.Query("INSERT INTO KS2_Customer(KSCustomer_ID,PlatformID,AppKey,SessionKey,SellerNo) VALUES(@p0,1,'appS','keyS','sellerS')", prefix + "S");
            Db.Query("INSERT INTO KS2_Customer(KSCustomer_ID,PlatformID,AppKey,SessionKey,SellerNo) VALUES(@p0,2,'appT','keyT','sellerT')", prefix + "T");
            // Only shop S gets the KS2_JDAlwaysDecryptMobile option, which the encryption query
            // returns as a column.
            Db.Query("INSERT INTO KS2_Options(KSCustomer_ID,[Key],[Data]) VALUES(@p0,'KS2_JDAlwaysDecryptMobile','1')", prefix + "S");
            AddOrder(prefix + "1", prefix + "S", 1);
            AddOrder(prefix + "2", prefix + "T", 2);
            // A second customer row for order 1, which GetOrderInfo is expected to report only
            // once.
            Db.Query("INSERT INTO KS2_PLuginTempCustomer(RetailOrderID,ReceiverNameStringIndex) VALUES(@p0,'n')", prefix + "1");
        }

        private static void AddOrder(string id, string shop, int platform)
        {
            Db.Query("INSERT INTO KS2_RetailOrder(RetailOrderID,EOrderID,KSCustomer_ID,PlatformID,ReceiverName) VALUES(@p0,@p1,@p2,@p3,'Receiver')", id, "E" + id, shop, platform);
            // Each order's barcode is B plus its ID, so goods rows can be matched to their orders.
            Db.Query("INSERT INTO KS2_RetailOrderGoods(RetailOrderID,BarCode,Quantity,DiscountPrice) VALUES(@p0,@p1,2,9.5)", id, "B" + id);
            Db.Query("INSERT INTO KS2_PLuginTempCustomer(RetailOrderID,ReceiverNameStringIndex) VALUES(@p0,'n')", id);
        }

        [Fact]
        public void SaveSendOrderIndexUpdatesTheOrdersIndexesAndLogsAMissingKey()
        {
            // The customer row is inserted first with no index values, so the values read after
            // the call come from SaveSendOrderIndex.
            Db.Query("INSERT INTO KS2_PLuginTempCustomer(RetailOrderID) VALUES('Index')");
            Dictionary<string, string> index = new Dictionary<string, string>
            {
                { "RetailOrderID", "Index" }, { "ReceiverName", "name" }, { "ReceiverPhone", "phone" },
                { "ReceiverMobile", "mobile" }, { "ReceiverAddressStringIndex", "address" }
            };
            retailOrder.SaveSendOrderIndex(index);
            DataRow row = Db.Query("SELECT * FROM KS2_PLuginTempCustomer WHERE RetailOrderID='Index'").Rows[0];
            // All four index columns are compared at once, showing how the keys map to columns:
            // ReceiverName to ReceiverNameStringIndex, and ReceiverAddressStringIndex to the
            // column of the same name.
            Assert.Equal("name phone mobile address", string.Join(" ", row["ReceiverNameStringIndex"], row["ReceiverPhoneStringIndex"], row["ReceiverMobileStringIndex"], row["ReceiverAddressStringIndex"]));

            int logged = Db.LogText().Length;
            // Without the ReceiverMobile key, the call is expected not to throw but to log a
            // KeyNotFoundException, found in the log text written after the recorded length.
            index.Remove("ReceiverMobile");
            retailOrder.SaveSendOrderIndex(index);
            Assert.Contains("KeyNotFoundException", Db.LogText().Substring(logged));
        }

        [Fact]
        public void GetOptionsDataReadsTheSettingOrEmpty()
        {
            Db.Query("INSERT INTO Options(Name,[Data]) VALUES('Option','on')");
            Assert.Equal("on", retailOrder.GetOptionsData("Option"));
            // A name with no Options row is expected to give an empty string, not null.
            Assert.Equal("", retailOrder.GetOptionsData("OptionAbsent"));
        }

        [Fact]
        public void GetSendWmsOrderReturnsOrdersWithShopAndGoods()
        {
            AddOrders("Wms");
            DataSet all = retailOrder.GetSendWmsOrder(Db.List("RetailOrderID", "Wms1", "Wms2"));
            Assert.Equal("Wms1 Wms2", Db.Values(all.Tables["KS2_RetailOrder"], "RetailOrderID"));
            // Orders are expected in the order Wms1, Wms2, each carrying its own shop's SellerNo
            // and SessionKey.
            Assert.Equal("sellerS", all.Tables["KS2_RetailOrder"].Rows[0]["SellerNo"]);
            Assert.Equal("keyT", all.Tables["KS2_RetailOrder"].Rows[1]["SessionKey"]);
            Assert.Equal("BWms2", all.Tables["KS2_RetailOrderGoods"].Rows[1]["BarCode"]);

            // The platform filters orders, not goods.
            DataSet platform1 = retailOrder.GetSendWmsOrder(Db.List("RetailOrderID", "Wms1", "Wms2"), "1");
            Assert.Equal("Wms1", Db.Values(platform1.Tables["KS2_RetailOrder"], "RetailOrderID"));
            Assert.Equal("Wms1 Wms2", Db.Values(platform1.Tables["KS2_RetailOrderGoods"], "RetailOrderID"));
        }

        [Fact]
        public void GetSendWmsOrderAndGetOrderInfoRunInsideTheCallersTransaction()
        {
            AddOrders("WmsTrans");
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction trans = conn.BeginTransaction();
                // An order inserted on the caller's transaction and not committed, so only queries
                // run on that transaction can see it.
                using (DbCommand insert = db.GetSqlStringCommand("INSERT INTO KS2_RetailOrder(RetailOrderID,PlatformID) VALUES('WmsTrans3',1)"))
                {
                    insert.Connection = conn;
                    insert.Transaction = trans;
                    insert.ExecuteNonQuery();
                }
                DataTable listed = Db.List("RetailOrderID", "WmsTrans1", "WmsTrans2", "WmsTrans3");

                // WmsTrans3 shows up, which shows that the query ran on conn inside trans.
                Assert.Equal("WmsTrans1 WmsTrans2 WmsTrans3", Db.Values(retailOrder.GetSendWmsOrder(listed, db, conn, trans).Tables["KS2_RetailOrder"], "RetailOrderID"));
                Assert.Equal("WmsTrans1 WmsTrans3", Db.Values(retailOrder.GetSendWmsOrder(listed, db, conn, trans, "1").Tables["KS2_RetailOrder"], "RetailOrderID"));
                // WmsTrans3 has no KS2_PLuginTempCustomer row and is expected to be missing here,
                // although GetSendWmsOrder saw it in the same transaction.
                Assert.Equal("WmsTrans1 WmsTrans2", Db.Values(retailOrder.GetOrderInfo(listed, db, conn, trans).Tables[0], "RetailOrderID"));
                trans.Rollback();
            }
            // The transaction stayed open: the rollback took the uncommitted order away.
            Assert.Empty(Db.Query("SELECT * FROM KS2_RetailOrder WHERE RetailOrderID='WmsTrans3'").Rows);
        }

        [Fact]
        public void GetOrderInfoReturnsEachCustomerRowOnce()
        {
            AddOrders("Info");
            // Info1 has two customer rows, yet each order is expected once.
            DataTable rows = retailOrder.GetOrderInfo(Db.List("RetailOrderID", "Info1", "Info2")).Tables[0];
            Assert.Equal("Info1 Info2", Db.Values(rows, "RetailOrderID"));
            Assert.Equal("n", rows.Rows[0]["ReceiverNameStringIndex"]);
        }

        [Fact]
        public void GetOrderEncryptInfoReturnsOneRowPerOrderOfThePlatform()
        {
            AddOrders("Encrypt");
            // A log row recording a change to ReceiverName for Encrypt1, which the query reports
            // as IsManualUpdateReceiverInfo 1.
            Db.Query("INSERT INTO KS2_RetailOrderLog(RetailOrderID,SplitRetailOrderID,Operator,ItemName) VALUES('Encrypt1','Encrypt1-1','clerk','ReceiverName')");
            // Encrypt1 is listed twice to check that a duplicate in the list still gives one row
            // per order.
            DataTable listed = Db.List("RetailOrderID", "Encrypt1", "Encrypt1", "Encrypt2");

            DataTable rows = retailOrder.GetOrderEncryptInfo(1, listed);
            Assert.Single(rows.Rows);
            DataRow row = rows.Rows[0];
            Assert.Equal("EEncrypt1", row["EOrderID"]);
            Assert.Equal("keyS", row["SessionKey"]);
            Assert.Equal("1", row["KS2_JDAlwaysDecryptMobile"]);
            // OAID is expected as an empty string, not null, for an order that has none.
            Assert.Equal("", row["OAID"]);
            Assert.Equal("1", row["IsManualUpdateReceiverInfo"].ToString());
            Assert.Equal("0", row["IsManual"].ToString());

            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // An open connection with a null transaction: the query is expected to run on conn
                // alone.
                DataTable platform2 = retailOrder.GetOrderEncryptInfo(2, listed, db, conn, null);
                Assert.Equal("Encrypt2", Db.Values(platform2, "RetailOrderID"));
                // Encrypt2 has no log row and its shop has no option row, so the flag is 0 and the
                // option column is null.
                Assert.Equal("0", platform2.Rows[0]["IsManualUpdateReceiverInfo"].ToString());
                Assert.Equal(DBNull.Value, platform2.Rows[0]["KS2_JDAlwaysDecryptMobile"]);
            }
        }

        [Fact]
        public void GetRatailOrderInfoReturnsTheNamedFieldsOfThePlatformsOrders()
        {
            AddOrders("Fields");
            // The third argument is the select list, written with A as the alias for the order
            // table, and the result has exactly those columns.
            DataTable rows = retailOrder.GetRatailOrderInfo(2, Db.List("RetailOrderID", "Fields1", "Fields2"), "A.RetailOrderID,A.EOrderID");
            Assert.Equal(2, rows.Columns.Count);
            Assert.Equal("Fields2", Db.Values(rows, "RetailOrderID"));
            Assert.Equal("EFields2", rows.Rows[0]["EOrderID"]);

            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction trans = conn.BeginTransaction();
                // The same query run inside a transaction, filtered to platform 1, and committed
                // afterwards.
                Assert.Equal("Fields1", Db.Values(retailOrder.GetRatailOrderInfo(1, Db.List("RetailOrderID", "Fields1", "Fields2"), "A.RetailOrderID", db, conn, trans), "RetailOrderID"));
                trans.Commit();
            }
        }

        [Fact]
        public void GetTableBySqlRunsTheGivenSql()
        {
            Db.Query("INSERT INTO Options(Name,[Data]) VALUES('Sql','x')");
            // The text is sent as given, in the T-SQL form with TOP and brackets that the
            // project's queries use.
            DataSet result = retailOrder.GetTableBySql("SELECT TOP 1 [Data] FROM Options WHERE Name='Sql'");
            Assert.Equal("x", result.Tables[0].Rows[0][0]);
        }

        private DataTable SecretInfo(string orderID, string secretNo, DateTime expire, bool protection, string scene)
        {
            // Values go in by position and must follow the column order of the table that
            // GetOrderSecretInfoTable returns; platform 1 and 7 days are fixed.
            DataTable info = retailOrder.GetOrderSecretInfoTable();
            info.Rows.Add(orderID, "E" + orderID, 1, scene, secretNo, 7, expire, protection);
            return info;
        }

        private static DataRow Secret(string orderID, string secretNo)
        {
            // Rows[0] throws when no row matches, so a save that wrote nothing fails the test
            // here.
            return Db.Query("SELECT * FROM KS2_OrderSecretInfo WHERE RetailOrderID=@p0 AND Secret_no=@p1", orderID, secretNo).Rows[0];
        }

        [Fact]
        public void SaveOrderSecretInfoInsertsNewKeysAndUpdatesKnownOnes()
        {
            // Two different expiry times, so that the effect of each save is visible.
            DateTime first = new DateTime(2027, 1, 1), second = new DateTime(2027, 2, 2);
            retailOrder.SaveOrderSecretInfo(SecretInfo("Secret", "100", first, false, "first"));
            Assert.Equal(first, Secret("Secret", "100")["Secret_no_expire_time"]);

            // One known key: expiry and protection change, the scene does not.
            retailOrder.SaveOrderSecretInfo(SecretInfo("Secret", "100", second, true, "second"));
            DataRow row = Secret("Secret", "100");
            Assert.Equal(second, row["Secret_no_expire_time"]);
            Assert.Equal(true, row["Privacy_protection"]);
            Assert.Equal("first", row["Scene"]);

            // Several rows: the known key is updated, the new one inserted.
            DataTable rows = SecretInfo("Secret", "100", first, false, "third");
            // Merge joins two one-row tables into one table, so both keys go through a single
            // save.
            rows.Merge(SecretInfo("Secret", "200", second, true, "third"));
            retailOrder.SaveOrderSecretInfo(rows);
            Assert.Equal(first, Secret("Secret", "100")["Secret_no_expire_time"]);
            Assert.Equal(false, Secret("Secret", "100")["Privacy_protection"]);
            Assert.Equal("third", Secret("Secret", "200")["Scene"]);
            // Two rows for the order after three saves show that the known key was updated, not
            // added again.
            Assert.Equal(2, Db.Query("SELECT * FROM KS2_OrderSecretInfo WHERE RetailOrderID='Secret'").Rows.Count);

            // The background variant is checked by polling with WaitFor, since its row may appear
            // only after the call returns.
            retailOrder.SaveOrderSecretInfoAysn(SecretInfo("SecretA", "300", first, true, "background"));
            Assert.Equal("background", Db.WaitFor("SELECT Scene FROM KS2_OrderSecretInfo WHERE RetailOrderID='SecretA'").Rows[0][0]);
        }
    }
}
