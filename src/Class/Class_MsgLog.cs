/*
 * Reads rows of the MsgLog table into Class_MsgLog objects and sends insert, delete or update
 * requests for that table. For a paged call, Select first runs a count query to clamp the page
 * number, then runs the data query and copies each column into a string property. Operate wraps
 * one operation in a single-entry TransactionParameters list and hands it to
 * SQLHelper.ExecuteQueryWithTransaction. Both methods build a new SQLHelper on every call and keep
 * it in the same field.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Helper;

namespace Class
{
    /// <summary>
    /// One MsgLog row, with every column held as the ToString of its cell, so a database null
    /// arrives as an empty string.
    /// </summary>
    public class Class_MsgLog
    {
        /// <summary>
        /// Select gives every item of one result the same value: the total matching row count when
        /// a page was requested, otherwise the number of rows returned.
        /// </summary>
        public int dataCount
        {
            get;
            set;
        }
        public string id
        {
            get;
            set;
        }
        public string content
        {
            get;
            set;
        }
        public string posterId
        {
            get;
            set;
        }
        public string receiveId
        {
            get;
            set;
        }
        public string mtype
        {
            get;
            set;
        }
        public string received
        {
            get;
            set;
        }
        public string createTime
        {
            get;
            set;
        }
        public string createIPaddress
        {
            get;
            set;
        }
    }

    public class ORM_MsgLog
    {
        private List<Parameters> Parameters = new List<Parameters>();
        /// <summary>
        /// Replaced by a new helper for every query, so it only holds the helper of the latest call
        /// on this instance.
        /// </summary>
        private SQLHelper SQLHelper;
        /// <summary>
        /// Cleared at the start of each Operate call, so each call sends exactly one entry.
        /// </summary>
        private List<TransactionParameters> transactionParameters = new List<TransactionParameters>();
        /// <summary>
        /// Table:MsgLog;
        /// Select
        /// </summary>
        /// <param name="OrderSql">Example:" Id desc";or it null.</param>
        /// <param name="OtherWhereSql">Example:" and Title='Test'";or it null.</param>
        /// <param name="Parameters">Example:" and Title=@Title";it forbid the input of "and" and "where";Null.</param>
        /// <param name="PageNum">0 or more;0 is all the data in the Table.</param>
        /// <param name="PageSize">1 or more;it need PageNum more than 0.</param>
        /// <returns></returns>
        public List<Class_MsgLog> Select(string OtherWhereSql, string OrderSql, List<Parameters> Parameters, int PageNum,
            int PageSize)
        {
            var list = new List<Class_MsgLog>();
            var DataCount = 0;
            // A page number of 1 or more triggers the count query; 0 or less skips it and the data
            // query asks for every row.
            if (PageNum >= 1)
            {
                SQLHelper = new SQLHelper();
                SQLHelper.sqlType = "select";
                SQLHelper.tablename = "MsgLog";
                SQLHelper.otherselectsql = " COUNT(1) as DataCount";
                SQLHelper.OtherWhereSql = OtherWhereSql;
                SQLHelper.parameters = Parameters;
                var dt = SQLHelper.GetDataToDataTable();
                if (dt.Rows.Count > 0)
                {
                    // The first cell is unboxed straight to int, so the count query must return an
                    // int column.
                    DataCount = (int)dt.Rows[0][0];
                }

                // pageNumMax is the ceiling of DataCount / PageSize, at least 1: 25 rows with
                // PageSize 10 gives 25 % 10 = 5, so 2 + 1 = 3 pages; 20 rows gives 2; 10 rows or
                // fewer gives 1. A PageSize of 0 with rows counted throws DivideByZeroException.
                var pageNumMax = 1;
                if (DataCount > PageSize)
                    if (DataCount%PageSize == 0)
                        pageNumMax = DataCount/PageSize;
                    else
                        pageNumMax = DataCount/PageSize + 1;

                // A page past the end is pulled back to the last page, so PageNum 5 over 3 pages
                // returns page 3.
                if (PageNum > pageNumMax)
                    PageNum = pageNumMax;
            }

            SQLHelper = new SQLHelper();
            SQLHelper.sqlType = "select";
            SQLHelper.tablename = "MsgLog";
            SQLHelper.otherselectsql = "";
            SQLHelper.OtherWhereSql = OtherWhereSql;
            SQLHelper.orderbysql = OrderSql;
            SQLHelper.page = PageNum;
            SQLHelper.pagesize = PageSize;
            SQLHelper.parameters = Parameters;
            var dt1 = SQLHelper.GetDataToDataTable();
            if (dt1.Rows.Count > 0)
            {
                // Without the count query DataCount is still 0 here, so it takes the number of
                // rows actually returned.
                if (PageNum < 1)
                    DataCount = dt1.Rows.Count;
                foreach (DataRow r in dt1.Rows)
                {
                    var mapping = new Class_MsgLog();
                    mapping.dataCount = DataCount;
                    mapping.id = r["Id"].ToString();
                    mapping.content = r["content"].ToString();
                    mapping.posterId = r["posterId"].ToString();
                    mapping.receiveId = r["receiveId"].ToString();
                    mapping.mtype = r["mtype"].ToString();
                    mapping.received = r["Received"].ToString();
                    mapping.createTime = r["CreateTime"].ToString();
                    mapping.createIPaddress = r["CreateIPaddress"].ToString();
                    list.Add(mapping);
                }
            }
            dt1.Dispose();
            dt1 = null;
            return list;
        }
        /// <summary>
        /// Table:MsgLog;
        /// Insert/Delete/Update
        /// </summary>
        /// <param name="OperateType">Insert/Delete/Update</param>
        /// <param name="OtherSelectSql">Example:"";if only Delete or Insert,you can select noting;Null.</param>
        /// <param name="OtherWhereSql">Example: and Title=@Title";when Update or Delete,you need filter the Condition;Null.</param>
        /// <param name="Parameters">Example:{"Title","Test"},{"Content,"Success!"}";if only Delete,you can select noting;Null.</param>
        /// <returns></returns>
        public int Operate(string OperateType, string OtherSelectSql, string OtherWhereSql, List<Parameters> Parameters)
        {
            // Clearing first keeps an entry from an earlier call on this instance from being sent
            // again.
            transactionParameters.Clear();
            transactionParameters.Add(new TransactionParameters(OperateType, "MsgLog", OtherSelectSql, OtherWhereSql,
                Parameters));

            SQLHelper = new SQLHelper();
            SQLHelper.transactionParameters = transactionParameters;

            return SQLHelper.ExecuteQueryWithTransaction();
        }
    }
}
