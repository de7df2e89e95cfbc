/*
 * Exercises the ORM classes and SQLHelper against the database that the shared collection fixture
 * builds, so rows one test writes can be seen by later tests in the collection. Write builds the
 * three column values an insert sets. Printed captures what a call prints to the console, so a
 * failure's message can be checked. The MsgLog test empties its table first, which keeps its
 * counts and orders exact. The other tests either look rows up by values only they write or read
 * the sample users.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Class;
using Helper;
using Xunit;

namespace Backend.Tests
{
    // The ORM classes and SQLHelper as the program calls them, through System.Data.SqlClient and the SQL Server stand-in.
    [Collection("Backend")]
    public class DataTests
    {
        /// <summary>
        /// Builds insert values. The third argument, as used throughout these tests, is "write" for
        /// a column being set and "where" for a filter value. Received is always "1", which the
        /// later selects read back.
        /// </summary>
        private static List<Parameters> Write(string content, string posterId)
        {
            return new List<Parameters> { new Parameters("content", content, "write"), new Parameters("posterId", posterId, "write"), new Parameters("Received", "1", "write") };
        }

        /// <summary>
        /// Redirects Console.Out to a buffer while the action runs. The finally puts the old writer
        /// back even when the action throws, so later tests still print to the real console.
        /// </summary>
        private static string Printed(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return printed.ToString();
        }

        [Fact]
        public void MsgLogIsInsertedSelectedPagedUpdatedAndDeleted()
        {
            ORM_MsgLog msgLog = new ORM_MsgLog();
            // Clearing the table first makes the five inserts the only rows, so every count below
            // is exact.
            msgLog.Operate("delete", "", "", new List<Parameters>());
            for (int i = 0; i < 5; i++)
                Assert.Equal(1, msgLog.Operate("insert", "", "", Write("m" + i, i % 2 == 0 ? "A" : "B")));

            // With no filter and both paging values zero, all rows come back in insert order. Each
            // row carries dataCount, the total of matching rows, here 5.
            List<Class_MsgLog> all = msgLog.Select("", "", null, 0, 0);
            Assert.Equal(new[] { "m0", "m1", "m2", "m3", "m4" }, all.Select(m => m.content));
            Assert.All(all, m => Assert.Equal(5, m.dataCount));
            Assert.Equal("1", all[0].received);

            // A "where" parameter filters on posterId. B got the odd inserts, m1 and m3, listed
            // here newest first.
            List<Class_MsgLog> fromB = msgLog.Select("", " order by Id desc", new List<Parameters> { new Parameters("posterId", "B", "where") }, 0, 0);
            Assert.Equal(new[] { "m3", "m1" }, fromB.Select(m => m.content));
            Assert.Equal(new[] { "m2" }, msgLog.Select(" and content like 'm2%'", "", null, 0, 0).Select(m => m.content));

            // This asks for page 2 of size 2 in descending order: m4 and m3 form page 1, and m2
            // and m1 form page 2. dataCount still holds the total of 5. Asking for page 9 gives
            // m0, the last page, rather than nothing.
            List<Class_MsgLog> page = msgLog.Select("", " order by Id desc", null, 2, 2);
            Assert.Equal(new[] { "m2", "m1" }, page.Select(m => m.content));
            Assert.All(page, m => Assert.Equal(5, m.dataCount));
            Assert.Equal(new[] { "m0" }, msgLog.Select("", " order by Id desc", null, 9, 2).Select(m => m.content));

            string id = all[0].id;
            // Updating by Id changes only m0's row, which later reads as "changed".
            Assert.Equal(1, msgLog.Operate("update", "", "", new List<Parameters> { new Parameters("content", "changed", "write"), new Parameters("Id", id, "where") }));
            Assert.Equal("changed", msgLog.Select("", "", new List<Parameters> { new Parameters("Id", id, "where") }, 0, 0).Single().content);
            // The returned count is the number of rows removed, here m1 and m3, which leaves
            // changed, m2 and m4.
            Assert.Equal(2, msgLog.Operate("delete", "", " and posterId='B'", new List<Parameters>()));
            Assert.Equal(new[] { "changed", "m2", "m4" }, msgLog.Select("", "", null, 0, 0).Select(m => m.content));

            // A null value is stored as SQL NULL, so only an "is null" filter finds it.
            Assert.Equal(1, msgLog.Operate("insert", "", "", new List<Parameters> { new Parameters("content", "no poster", "write"), new Parameters("posterId", null, "write") }));
            Assert.Equal("no poster", msgLog.Select(" and posterId is null", "", null, 0, 0).Single().content);
        }

        [Fact]
        public void UserInfoIsSelectedByUid()
        {
            ORM_UserInfo userInfo = new ORM_UserInfo();
            // User 7654321 comes from the sample data with status "0". An unknown uid gives an
            // empty list rather than an exception.
            Class_UserInfo suspended = userInfo.Select("", "", new List<Parameters> { new Parameters("uid", "7654321", "where") }, 0, 0).Single();
            Assert.Equal("0", suspended.status);
            Assert.Equal("Wang Wu", suspended.uname);
            Assert.Empty(userInfo.Select("", "", new List<Parameters> { new Parameters("uid", "nobody", "where") }, 0, 0));
        }

        [Fact]
        public void AFailingStatementRollsTheWholeTransactionBack()
        {
            SQLHelper helper = new SQLHelper();
            // The second statement names a column MsgLog lacks, so it fails after the first insert
            // has run.
            helper.transactionParameters = new List<TransactionParameters>
            {
                new TransactionParameters("insert", "MsgLog", "", "", Write("rolled back", "A")),
                new TransactionParameters("insert", "MsgLog", "", "", new List<Parameters> { new Parameters("nosuchcolumn", "x", "write") })
            };

            // The helper reports -1, and the first insert is gone too, which shows both statements
            // ran in one transaction.
            Assert.Equal(-1, helper.ExecuteQueryWithTransaction());
            Assert.Empty(new ORM_MsgLog().Select(" and content='rolled back'", "", null, 0, 0));
        }

        [Fact]
        public void ExecuteQueryAndGetDataToDataTableReportFailuresAsWritten()
        {
            // ExecuteQuery returns the affected row count for an insert. Run on a select, it
            // returns -2 instead.
            SQLHelper insert = new SQLHelper { sqlType = "insert", tablename = "MsgLog", parameters = Write("by ExecuteQuery", "C") };
            Assert.Equal(1, insert.ExecuteQuery());
            SQLHelper select = new SQLHelper { sqlType = "select", tablename = "MsgLog", parameters = new List<Parameters> { new Parameters("posterId", "C", "where") } };
            Assert.Equal("by ExecuteQuery", select.GetDataToDataTable().Rows[0]["content"]);
            Assert.Equal(-2, select.ExecuteQuery());

            int failed = 0;
            // A failing statement comes back as -1, and its message goes to the console rather
            // than out as an exception.
            string printed = Printed(() => failed = new SQLHelper { sqlType = "delete", tablename = "NoSuchTable", parameters = new List<Parameters>() }.ExecuteQuery());
            Assert.Equal(-1, failed);
            Assert.Contains("no such table: NoSuchTable", printed);

            // GetDataToDataTable prints the same message but also rethrows the SqlException.
            printed = Printed(() => Assert.Throws<SqlException>(() => new SQLHelper { sqlType = "select", tablename = "NoSuchTable" }.GetDataToDataTable()));
            Assert.Contains("no such table: NoSuchTable", printed);
        }

        [Fact]
        public void ConvertDataReaderToDataSetTakesEachResult()
        {
            using (SqlConnection connection = new SqlConnection(SqlServerFixture.ConnectionString))
            {
                connection.Open();
                // Two statements give two result sets, and each becomes its own table. Status
                // stays an int, and the second table holds the count of the three sample users.
                using (SqlDataReader reader = new SqlCommand("select uid, Status from UserInfo where uid='0123456'; select count(1) from UserInfo", connection).ExecuteReader())
                {
                    DataSet results = SQLHelper.ConvertDataReaderToDataSet(reader);
                    Assert.Equal(2, results.Tables.Count);
                    Assert.Equal(new object[] { "0123456", 1 }, results.Tables[0].Rows[0].ItemArray);
                    Assert.Equal(3, results.Tables[1].Rows[0][0]);
                }
                // A statement with no result set still yields one table. It has a RowsAffected
                // column holding the count as text, here the two users with Status 1.
                using (SqlDataReader reader = new SqlCommand("update UserInfo set uname=uname where Status=1", connection).ExecuteReader())
                {
                    DataTable affected = SQLHelper.ConvertDataReaderToDataSet(reader).Tables[0];
                    Assert.Equal("RowsAffected", affected.Columns[0].ColumnName);
                    Assert.Equal("2", affected.Rows[0][0]);
                }
            }
        }
    }
}
