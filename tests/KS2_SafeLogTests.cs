/*
 * Tests KS2_SafeLog against the shared test database. It covers writing entries to
 * KS2_SafeLogByPlatformID directly, in the background and with failure reporting, marking entries
 * uploaded and storing their send JSON. It also covers reading shop credentials through four
 * session-key queries. The database is not cleared between tests, so each test seeds rows under
 * its own class name or shop prefix and reads them back with Db.Query.
 */
using System;
using System.Data;
using Torvoza.Kingshop.Dal.Safe;
using Xunit;

namespace Torvoza.Kingshop.Tests
{
    public class KS2_SafeLogTests
    {
        private readonly KS2_SafeLog safeLog = new KS2_SafeLog();
        /// <summary>
        /// A fixed time, so that the stored OperationTime can be compared exactly with what was
        /// sent.
        /// </summary>
        private static readonly DateTime When = new DateTime(2026, 12, 1, 8, 30, 0);

        /// <summary>
        /// xUnit builds a new instance for each test, so LoadSchema runs every time, but its loaded
        /// flag means only the first call does any work.
        /// </summary>
        public KS2_SafeLogTests()
        {
            Db.LoadSchema();
        }

        /// <summary>
        /// Wraps the eleven-argument insert with fixed values, so only the class name changes; the
        /// new row's ID comes back through logID.
        /// </summary>
        private int Insert(string className, out int logID)
        {
            return safeLog.InsertSafeLog(className, 2, "S1", "u1", "10.0.0.1", "read orders", When, "O1,O2", "http://ks", "SELECT 1", "00-11", out logID);
        }

        [Fact]
        public void InsertSafeLogReturnsTheNewLogIDAndKeepsTheValues()
        {
            int logID;
            // The test expects 1, the affected-row count, as the return value, and expects the out
            // parameter to identify the row just written.
            Assert.Equal(1, Insert("Insert", out logID));

            DataRow row = Db.Query("SELECT * FROM KS2_SafeLogByPlatformID WHERE LogID=@p0", logID).Rows[0];
            Assert.Equal("Insert", row["ClassName"]);
            // PlatformID reads back as a short, which is why the expected value is cast.
            Assert.Equal((short)2, row["PlatformID"]);
            Assert.Equal("O1,O2", row["Order_IDs"]);
            Assert.Equal("SELECT 1", row["OperationSql"]);
            Assert.Equal(When, row["OperationTime"]);
        }

        [Fact]
        public void InsertSafeLogInTheBackgroundWritesTheRowAndSaveSafeLogReportsFailure()
        {
            // The overload without an out parameter is expected to return 1 while its row may be
            // written later, so the check polls with WaitFor instead of reading once.
            Assert.Equal(1, safeLog.InsertSafeLog("Background", 3, "S1", "u1", "ip", "c", When, "O1", "url", "sql", "mac"));
            Assert.Equal(1, Db.WaitFor("SELECT * FROM KS2_SafeLogByPlatformID WHERE ClassName='Background'").Rows.Count);

            int logID = safeLog.SaveSafeLog("Save", 3, "S1", "u1", "ip", "c", When, "O1", "url", "sql", "mac");
            Assert.Equal("Save", Db.Query("SELECT ClassName FROM KS2_SafeLogByPlatformID WHERE LogID=@p0", logID).Rows[0][0]);

            // A platformID outside Int16 cannot be sent: logged, and -1.
            int logged = Db.LogText().Length;
            Assert.Equal(-1, safeLog.SaveSafeLog("SaveFail", 40000, "S1", "u1", "ip", "c", When, "O1", "url", "sql", "mac"));
            // Only log text written after the length recorded before the call is searched, so
            // entries from earlier tests cannot satisfy the check.
            Assert.Contains("KS2_SafeLog.InsertSafeLog", Db.LogText().Substring(logged));
            // No row with that class name exists, so the failed call left nothing in the table.
            Assert.Empty(Db.Query("SELECT * FROM KS2_SafeLogByPlatformID WHERE ClassName='SaveFail'").Rows);
        }

        [Fact]
        public void UpdateSafeLogMarksTheEntryUploaded()
        {
            int logID;
            Insert("Upload", out logID);
            DateTime uploaded = new DateTime(2026, 12, 2, 9, 0, 0);

            Assert.Equal(1, safeLog.UpdateSafeLog(logID, true, uploaded));
            DataRow row = Db.Query("SELECT * FROM KS2_SafeLogByPlatformID WHERE LogID=@p0", logID).Rows[0];
            Assert.Equal(true, row["IsUpload"]);
            Assert.Equal(uploaded, row["UploadTime"]);
            // UpdatedTime is not passed in; the test only expects it to be recent, within five
            // minutes of now.
            Assert.True((DateTime)row["UpdatedTime"] > DateTime.Now.AddMinutes(-5));

            // An ID that matches no entry is expected to update zero rows rather than throw.
            Assert.Equal(0, safeLog.UpdateSafeLog(-5, true, uploaded));
        }

        [Fact]
        public void UpdateSafeLogSendJsonKeepsTheJsonOnThatEntryOnly()
        {
            int logID, otherID;
            Insert("SendJson", out logID);
            // A second entry with the same class name checks that the JSON is written by LogID
            // alone and that the other entry's SendJson stays null.
            Insert("SendJson", out otherID);

            Assert.Equal(1, safeLog.UpdateSafeLogSendJson(logID, "{\"a\":1}"));
            Assert.Equal("{\"a\":1}", Db.Query("SELECT SendJson FROM KS2_SafeLogByPlatformID WHERE LogID=@p0", logID).Rows[0][0]);
            Assert.Equal(DBNull.Value, Db.Query("SELECT SendJson FROM KS2_SafeLogByPlatformID WHERE LogID=@p0", otherID).Rows[0][0]);
        }

        /// <summary>
        /// Shops of platform 2 and 3, and of the platform given: A with its own key, B whose
        /// third-platform row holds a key, C whose key is '1', D whose third-platform key is asterisks.
        /// </summary>
        private static void AddShops(string prefix, int platform)
        {
            AddShop(prefix + "A", platform, "keyA", new DateTime(2027, 1, 1), null, null);
            // B's own expiry is earlier than A's, but its third-platform expiry is later than A's,
            // which is what puts B first in the ordering test.
            AddShop(prefix + "B", platform, "keyB", new DateTime(2026, 6, 1), "thirdB", new DateTime(2028, 1, 1));
            AddShop(prefix + "C", platform, "1", null, null, null);
            AddShop(prefix + "D", platform, "", null, "********", null);
            // P2 and P3 sit on the fixed platforms 2 and 3, whatever platform the test passes, so
            // the platform filters can be told apart.
            AddShop(prefix + "P2", 2, "keyP2", null, null, null);
            AddShop(prefix + "P3", 3, "keyP3", null, null, null);
            // Only shop A gets the KS2_IsOMSEncryption option set to '1'.
            Db.Query("INSERT INTO KS2_Options(KSCustomer_ID,[Key],[Data]) VALUES(@p0,'KS2_IsOMSEncryption','1')", prefix + "A");
        }

        private static void AddShop(string id, int platform, string sessionKey, DateTime? overdue, string thirdKey, DateTime? thirdExpire)
        {
            object third = null;
            if (thirdKey != null)
            {
                // The third-platform row has a null AppKey and its own secret, so a result shows
                // which source each of its columns came from.
                Db.Query("INSERT INTO ThirdPlatformManagement(AppKey,AppSecret,SessionKey,SessionKeyExpireTime) VALUES(NULL,'thirdSecret',@p0,@p1)", thirdKey, thirdExpire);
                // The new row's AutoID is read back as the largest one, which holds because Db
                // turns off parallel test runs.
                third = Db.Query("SELECT MAX(AutoID) FROM ThirdPlatformManagement").Rows[0][0];
            }
            // A null third leaves ThirdPlatformManagementAutoID empty for shops without a
            // third-platform row; SellerNo is "seller" plus the shop ID.
            Db.Query("INSERT INTO KS2_Customer(KSCustomer_ID,PlatformID,AppKey,AppSecret,SessionKey,SessionKeyOverdue,SellerNo,ThirdPlatformManagementAutoID) VALUES(@p0,@p1,'appKey','appSecret',@p2,@p3,@p4,@p5)",
                id, platform, sessionKey, overdue, "seller" + id, third);
        }

        [Fact]
        public void GetKsCustomerSessionKeyOfListedShopsKeepsPlatform2Only()
        {
            AddShops("Listed", 50);
            // Of the three listed shops, only the one on platform 2 is expected back.
            DataTable rows = safeLog.GetKsCustomerSessionKey(Db.List("KSCustomer_ID", "ListedA", "ListedP2", "ListedP3"));
            Assert.Equal("ListedP2", Db.Values(rows, "KSCustomer_ID"));
            Assert.Equal("keyP2", rows.Rows[0]["SessionKey"]);
        }

        [Fact]
        public void GetKsCustomerSessionKeyByKS2CustomerTakesTheListedShopsOrAllOfThePlatform()
        {
            AddShops("Ks2Customer", 60);
            // P2 is listed but belongs to another platform, so only B and C come back; A and D
            // were not listed.
            DataTable rows = safeLog.GetKsCustomerSessionKeyByKS2Customer(60, Db.List("KSCustomer_ID", "Ks2CustomerB", "Ks2CustomerC", "Ks2CustomerP2"));
            Assert.Equal("Ks2CustomerB Ks2CustomerC", Db.Values(rows, "KSCustomer_ID"));
            Assert.Equal("keyB", rows.Rows[0]["SessionKey"]);
            Assert.Equal("sellerKs2CustomerB", rows.Rows[0]["SellerNo"]);

            // With null instead of a list, every shop of platform 60 is expected, in the order A,
            // B, C, D.
            Assert.Equal("Ks2CustomerA Ks2CustomerB Ks2CustomerC Ks2CustomerD", Db.Values(safeLog.GetKsCustomerSessionKeyByKS2Customer(60, null), "KSCustomer_ID"));
        }

        [Fact]
        public void GetKsCustomerSessionKeyPrefersThirdPlatformValuesAndSkipsUnusableKeys()
        {
            AddShops("Effective", 70);
            DataTable rows = safeLog.GetKsCustomerSessionKey(70, Db.List("KSCustomer_ID", "EffectiveA", "EffectiveB", "EffectiveC", "EffectiveD"));

            // C's key '1' is left out; latest expiry first, no expiry last.
            Assert.Equal("EffectiveB EffectiveA EffectiveD", Db.Values(rows, "KSCustomer_ID"));
            // B's key and expiry come from its third-platform row; AppKey falls back to the shop's
            // value because that row's AppKey is null, while the secret is the third-platform one.
            Assert.Equal("thirdB", rows.Rows[0]["SessionKey"]);
            Assert.Equal("appKey", rows.Rows[0]["AppKey"]);
            Assert.Equal("thirdSecret", rows.Rows[0]["AppSecret"]);
            Assert.Equal(new DateTime(2028, 1, 1), rows.Rows[0]["SessionKeyOverdue"]);
            Assert.Equal("keyA", rows.Rows[1]["SessionKey"]);
            // IsOMSEncryption is '1' for A, which has the option row, and '0' for B, which has
            // none.
            Assert.Equal("1", rows.Rows[1]["IsOMSEncryption"].ToString());
            Assert.Equal("0", rows.Rows[0]["IsOMSEncryption"].ToString());
        }

        [Fact]
        public void GetKsCustomerSessionKeyByThirdTakesThirdPlatformValuesOnly()
        {
            AddShops("Third", 80);
            // Only B has a usable third-platform key: A and C have no third-platform row, and D's
            // key is asterisks.
            DataTable rows = safeLog.GetKsCustomerSessionKeyByThird(80, Db.List("KSCustomer_ID", "ThirdA", "ThirdB", "ThirdC", "ThirdD"));

            Assert.Equal("ThirdB", Db.Values(rows, "KSCustomer_ID"));
            // AppKey is the third-platform row's own null, with no fallback to the shop's value as
            // GetKsCustomerSessionKey has.
            Assert.Equal(DBNull.Value, rows.Rows[0]["AppKey"]);
            Assert.Equal("thirdB", rows.Rows[0]["SessionKey"]);
            Assert.Equal(new DateTime(2028, 1, 1), rows.Rows[0]["SessionKeyExpireTime"]);
        }
    }
}
