using System;
using System.Data;
using Torvoza.Kingshop.Dal.Safe;
using Xunit;

namespace Torvoza.Kingshop.Tests
{
    public class KS2_SafeLogTests
    {
        private readonly KS2_SafeLog safeLog = new KS2_SafeLog();
        private static readonly DateTime When = new DateTime(2026, 12, 1, 8, 30, 0);

        public KS2_SafeLogTests()
        {
            Db.LoadSchema();
        }

        private int Insert(string className, out int logID)
        {
            return safeLog.InsertSafeLog(className, 2, "S1", "u1", "10.0.0.1", "read orders", When, "O1,O2", "http://ks", "SELECT 1", "00-11", out logID);
        }

        [Fact]
        public void InsertSafeLogReturnsTheNewLogIDAndKeepsTheValues()
        {
            int logID;
            Assert.Equal(1, Insert("Job1", out logID));

            DataRow row = Db.Query("SELECT * FROM KS2_SafeLogByPlatformID WHERE LogID=@p0", logID).Rows[0];
            Assert.Equal("Job1", row["ClassName"]);
            Assert.Equal((short)2, row["PlatformID"]);
            Assert.Equal("O1,O2", row["Order_IDs"]);
            Assert.Equal("SELECT 1", row["OperationSql"]);
            Assert.Equal(When, row["OperationTime"]);
        }
    }
}
