/*
 * Builds parameterised SQL statements for SQL Server from a table name, free-form clause fragments
 * and a list of key, value and type entries, and runs them through ADO.NET. A caller sets the
 * properties of SQLHelper and then calls ExecuteQuery for insert, update or delete, or
 * GetDataToDataTable for select. To run several statements in one transaction, the caller fills
 * transactionParameters and calls ExecuteQueryWithTransaction. Each Parameters entry is marked
 * "write" for a column to insert or set, or "where" for an equality condition, and every entry is
 * bound as @key whatever its type. The connection string is read again from Config.ini on each
 * execution.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace Helper
{
    public class Parameters
    {

        private string _key;
        private string _value;
        private string _type;
        public Parameters(string PKey, string PValue,string PType)
        {
            this._key = PKey;
            this._value = PValue;
            this._type = PType;
            
        }
        public string PKey
        {
            get { return _key; }
        }
        public string PValue
        {
            get { return _value; }
        }
        public string PType
        {
            get { return _type; }
        }
    }

    /// <summary>
    /// SQL操作事物类
    /// </summary>
    public class TransactionParameters
    {
        private string _sqlType;
        private string _tablename;
        private string _otherselectsql;
        private string _OtherWhereSql;
        private List<Parameters> _Parameters;
        /// <summary>
        /// Describes one statement of a transaction; ExecuteQueryWithTransaction passes these
        /// fields to the five-argument createSql.
        /// </summary>
        public TransactionParameters(string sqlType,
                    string tablename,
                    string otherselectsql,
                    string OtherWhereSql,
                    List<Parameters> Parameters)
        {
            this._sqlType = sqlType;
            this._tablename = tablename;
            this._otherselectsql = otherselectsql;
            this._OtherWhereSql = OtherWhereSql;
            this._Parameters = Parameters;
        }
        public string sqlType
        {
            get { return _sqlType; }
        }
        public string tablename
        {
            get { return _tablename; }
        }
        public string otherselectsql
        {
            get { return _otherselectsql; }
        }
        public string OtherWhereSql
        {
            get { return _OtherWhereSql; }
        }
        public List<Parameters> Parameters
        {
            get { return _Parameters; }
        }

    }

    /// <summary>
    /// SQLHelp类
    /// </summary>
    public class SQLHelper
    {
        Functions.Functions Functions = new  Functions.Functions();

        /// <summary>
        /// Only the path is stored here; the DataBase/SqlConnectionString value is read at each
        /// execution, so edits to the file apply to the next query.
        /// </summary>
        private IniFile ini = new IniFile(System.Environment.CurrentDirectory + "\\Config.ini");


        private string cnStr = "";


        public string sqlType
        {
            get;
            set;
        }
        public string tablename
        {
            get;
            set;
        }
        public string otherselectsql
        {
            get;
            set;
        }
        public string OtherWhereSql
        {
            get;
            set;
        }
        /// <summary>
        /// Must be a full ORDER BY clause. It is appended after the WHERE text of an unpaged select
        /// and placed inside OVER(...) for a paged one, where SQL Server requires it.
        /// </summary>
        public string orderbysql
        {
            get;
            set;
        }
        /// <summary>
        /// Values below 1 select without paging; 1 and above are 1-based page numbers.
        /// </summary>
        public int page
        {
            get;
            set;
        }
        public int pagesize
        {
            get;
            set;
        }
        public string indexField
        {
            get;
            set;
        }
        public List<Parameters> parameters
        {
            get;
            set;
        }
        /// <summary>
        /// Statements run in list order. This must be set, because a null list throws inside the
        /// transaction and is reported as -1.
        /// </summary>
        public List<TransactionParameters> transactionParameters
        {
            get;
            set;
        }


        /// <summary>
        /// 通过外部定义的属性生产sql语句
        /// </summary>
        /// <returns>生成后的SQL语句(String)</returns>
        public string createSql()
        {
            string sql = "";
            int i = 0;
            // An empty or null column list becomes * only for select, and the property itself is
            // changed on the instance; for update, the same property is extra SET text and stays
            // as given.
            if ((otherselectsql == "" || otherselectsql == null) && sqlType == "select")
                otherselectsql = "*";
            // An unknown sqlType falls through to an empty string.
            switch (sqlType)
            {
                case "insert":
                    // parameters must not be null here. Example: write entries content and
                    // posterId give "insert into T (content,posterId) values
                    // (@content,@posterId)", and where entries are skipped.
                    sql = "insert into " + tablename + " (";
                    i = 0;
                    string parameter = "";
                    foreach (Parameters para in parameters)
                    {
                        if (para.PType == "write")
                        {
                            if (i > 0)
                            {
                                sql = sql + "," + para.PKey;
                                parameter = parameter + ",@" + para.PKey;
                            }
                            else
                            {
                                sql = sql + "" + para.PKey;
                                parameter = parameter + "@" + para.PKey;
                            }
                            i++;
                        }
                    }
                    sql = sql + ") values (" + parameter + ")";
                    break;
                case "update":
                    // Example: write entry name and where entry uid give "update T set name=@name
                    // where 1=1  and uid=@uid " followed by OtherWhereSql.
                    sql = "update " + tablename + " set ";
                    i = 0;
                    if (parameters != null)
                    {
                        foreach (Parameters para in parameters)
                        {
                            if (para.PType == "write")
                            {
                                if (i > 0)
                                {
                                    sql = sql + "," + para.PKey + "=@" + para.PKey;
                                }
                                else
                                {
                                    sql = sql + "" + para.PKey + "=@" + para.PKey;
                                }
                                i++;
                            }
                        }
                    }
                    // Extra SET text is appended straight after the last assignment with no
                    // separator, so it must start with a comma when write entries precede it.
                    if (otherselectsql != "*") sql = sql + otherselectsql;
                    // "where 1=1" lets every condition start with "and"; OtherWhereSql is appended
                    // as-is after them, so it must begin with a connective such as "and".
                    sql = sql + " where 1=1 ";
                    if (parameters != null)
                    {
                        foreach (Parameters para in parameters)
                        {
                            if (para.PType == "where")
                            {
                                sql = sql + " and " + para.PKey + "=@" + para.PKey;
                            }
                        }
                    }
                    sql = sql + " " + OtherWhereSql;
                    break;
                case "delete":
                    // With no where entries and an empty OtherWhereSql, this statement deletes
                    // every row of the table.
                    sql = "delete from " + tablename + " where 1=1 ";
                    if (parameters != null)
                    {
                        foreach (Parameters para in parameters)
                        {
                            if (para.PType == "where")
                            {
                                sql = sql + " and " + para.PKey + "=@" + para.PKey;
                            }
                        }
                    }
                    sql = sql + " " + OtherWhereSql;
                    break;
                case "select":
                    if (page < 1)
                    {
                        // The table is aliased mainsrh, so OtherWhereSql and orderbysql may refer
                        // to mainsrh columns.
                        sql = "select " + otherselectsql + " from " + tablename + " as mainsrh where 1=1 ";
                        if (parameters != null)
                        {
                            foreach (Parameters para in parameters)
                            {
                                if (para.PType == "where")
                                {
                                    sql = sql + " and " + para.PKey + "=@" + para.PKey;
                                }
                            }
                        }
                        sql = sql + " " + OtherWhereSql + " " + orderbysql;
                    }
                    else
                    {
                        // Paging example: page 3 with pagesize 10 numbers rows by orderbysql,
                        // keeps RowNumber > 20 and takes TOP 10, i.e. rows 21 to 30; the outer *
                        // also returns RowNumber as an extra first column.
                        sql = "SELECT TOP " + pagesize.ToString() + " * FROM (SELECT ROW_NUMBER() OVER (" + orderbysql + ") AS RowNumber, " + otherselectsql + " FROM " + tablename + " as mainsrh where 1=1";
                        if (parameters != null)
                        {
                            foreach (Parameters para in parameters)
                            {
                                if (para.PType == "where")
                                {
                                    sql = sql + " and " + para.PKey + "=@" + para.PKey;
                                }
                            }
                        }
                        sql = sql + " " + OtherWhereSql + " ";
                        sql = sql + ") as A WHERE RowNumber > " + ((page - 1) * pagesize).ToString() + " ORDER BY RowNumber";
                    }
                    break;
                default:
                    break;

            }
            return sql;
        }
        /// <summary>
        /// Follows the same rules as the parameterless createSql but takes the statement parts as
        /// arguments; page, pagesize and orderbysql still come from the instance properties, so a
        /// select in a transaction follows this object's paging settings.
        /// </summary>
        public string createSql(string sqlType, string tablename, string otherselectsql, string OtherWhereSql, List<Parameters> parameters)
        {
            string sql = "";
            int i = 0;
            if ((otherselectsql == "" || otherselectsql == null) && sqlType == "select")
                otherselectsql = "*";
            switch (sqlType)
            {
                case "insert":
                    sql = "insert into " + tablename + " (";
                    i = 0;
                    string parameter = "";
                    foreach (Parameters para in parameters)
                    {
                        if (para.PType == "write")
                        {
                            if (i > 0)
                            {
                                sql = sql + "," + para.PKey;
                                parameter = parameter + ",@" + para.PKey;
                            }
                            else
                            {
                                sql = sql + "" + para.PKey;
                                parameter = parameter + "@" + para.PKey;
                            }
                            i++;
                        }
                    }
                    sql = sql + ") values (" + parameter + ")";
                    break;
                case "update":
                    sql = "update " + tablename + " set ";
                    i = 0;
                    if (parameters != null)
                    {
                        foreach (Parameters para in parameters)
                        {
                            if (para.PType == "write")
                            {
                                if (i > 0)
                                {
                                    sql = sql + "," + para.PKey + "=@" + para.PKey;
                                }
                                else
                                {
                                    sql = sql + "" + para.PKey + "=@" + para.PKey;
                                }
                                i++;
                            }
                        }
                    }
                    if (otherselectsql != "*") sql = sql + otherselectsql;
                    sql = sql + " where 1=1 ";
                    if (parameters != null)
                    {
                        foreach (Parameters para in parameters)
                        {
                            if (para.PType == "where")
                            {
                                sql = sql + " and " + para.PKey + "=@" + para.PKey;
                            }
                        }
                    }
                    sql = sql + " " + OtherWhereSql;
                    break;
                case "delete":
                    sql = "delete from " + tablename + " where 1=1 ";
                    if (parameters != null)
                    {
                        foreach (Parameters para in parameters)
                        {
                            if (para.PType == "where")
                            {
                                sql = sql + " and " + para.PKey + "=@" + para.PKey;
                            }
                        }
                    }
                    sql = sql + " " + OtherWhereSql;
                    break;
                case "select":
                    if (page < 1)
                    {
                        sql = "select " + otherselectsql + " from " + tablename + " as mainsrh where 1=1 ";
                        if (parameters != null)
                        {
                            foreach (Parameters para in parameters)
                            {
                                if (para.PType == "where")
                                {
                                    sql = sql + " and " + para.PKey + "=@" + para.PKey;
                                }
                            }
                        }
                        sql = sql + " " + OtherWhereSql + " " + orderbysql;
                    }
                    else
                    {
                        sql = "SELECT TOP " + pagesize.ToString() + " * FROM (SELECT ROW_NUMBER() OVER (" + orderbysql + ") AS RowNumber, " + otherselectsql + " FROM " + tablename + " as mainsrh where 1=1";
                        if (parameters != null)
                        {
                            foreach (Parameters para in parameters)
                            {
                                if (para.PType == "where")
                                {
                                    sql = sql + " and " + para.PKey + "=@" + para.PKey;
                                }
                            }
                        }
                        sql = sql + " " + OtherWhereSql + " ";
                        sql = sql + ") as A WHERE RowNumber > " + ((page - 1) * pagesize).ToString() + " ORDER BY RowNumber";
                    }
                    break;
                default:
                    break;
            }
            return sql;
        }


        /// <summary>
        /// 执行SQL查询，返回被影响的集合
        /// </summary>
        /// <returns>被影响的集合</returns>
        public int ExecuteQuery()
        {
            // Returns the rows affected for insert, update or delete, and -1 after a SqlException,
            // which is printed and includes a failure to connect. Any other sqlType returns -2
            // without touching the database.
            cnStr = ini.IniReadValue("DataBase", "SqlConnectionString");
            int iRtn = 0;
            if ((otherselectsql == "" || otherselectsql == null) && sqlType == "select")
                otherselectsql = "*";
            if (sqlType == "insert" || sqlType == "update" || sqlType == "delete")
            {
                string mySql = createSql();
                try
                {
                    using (SqlConnection myConnection = new SqlConnection(cnStr))
                    {
                        myConnection.Open();
                        SqlCommand myCommand = new SqlCommand(mySql, myConnection);
                        myCommand.CommandText = mySql;
                        if (parameters != null)
                        {
                            foreach (Parameters para in parameters)
                            {
                                // Every entry, where or write, is bound as @PKey; a null value is
                                // sent as DBNull, so the column gets SQL NULL.
                                myCommand.Parameters.AddWithValue("@" + para.PKey, (object)para.PValue ?? DBNull.Value);
                            }
                        }
                        iRtn = myCommand.ExecuteNonQuery();
                    }
                    return iRtn;
                }
                catch (SqlException e)
                {
                    Console.WriteLine(e.Message);
                    return -1;
                }
            }
            else
            {
                return -2;
            }
        }

        /// <summary>
        /// 过渡SQL查询，返回被影响的集合
        /// </summary>
        /// <returns>被影响的集合</returns>
        public int ExecuteQueryWithTransaction()
        {
            // Runs every statement of transactionParameters on one connection and transaction and
            // adds up their row counts. Example: an insert of 1 row followed by an update of 3
            // returns 4.
            cnStr = ini.IniReadValue("DataBase", "SqlConnectionString");
            int iRtn = 0;
            if (otherselectsql == "")
                otherselectsql = "*";
            try
            {
                using (SqlConnection myConnection = new SqlConnection(cnStr))
                {
                    myConnection.Open();
                    using (SqlTransaction myTransaction = myConnection.BeginTransaction())
                    {
                        SqlCommand myCommand = new SqlCommand();
                        myCommand.Connection = myConnection;
                        myCommand.Transaction = myTransaction;
                        try
                        {
                            string logPath = "/log/datalog_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                            foreach (TransactionParameters transactionParameter in transactionParameters)
                            {
                                string sql = createSql(transactionParameter.sqlType, transactionParameter.tablename, transactionParameter.otherselectsql, transactionParameter.OtherWhereSql, transactionParameter.Parameters);

                                myCommand.CommandText = sql;
                                // One SqlCommand is reused, so its parameters are cleared per
                                // statement; otherwise the previous statement's @names would stay
                                // bound and clash with re-added ones.
                                myCommand.Parameters.Clear();
                                if (transactionParameter.Parameters != null)
                                {
                                    foreach (Parameters para in transactionParameter.Parameters)
                                    {
                                        myCommand.Parameters.AddWithValue("@" + para.PKey, (object)para.PValue ?? DBNull.Value);
                                    }
                                }
                                iRtn = iRtn + myCommand.ExecuteNonQuery();
                            }
                            // Commit is reached only after every statement has succeeded; any
                            // exception in the loop rolls all of them back, and the method then
                            // returns -1.
                            myTransaction.Commit();
                        }
                        catch
                        {
                            iRtn = -1;
                            myTransaction.Rollback();
                        }
                    }
                }
                return iRtn;
            }
            catch (SqlException e)
            {
                Console.WriteLine(e.Message);
                return -1;
            }
        }

        /// <summary>
        /// 执行SQL查询，获得一个datatable
        /// </summary>
        /// <returns>Datatable</returns>
        public DataTable GetDataToDataTable()
        {
            // For any sqlType other than select, this returns an empty DataTable with no columns
            // and never connects. Unlike ExecuteQuery, it prints a SqlException and then rethrows
            // it.
            cnStr = ini.IniReadValue("DataBase", "SqlConnectionString");
            DataTable myResult = new DataTable();
            if (sqlType == "select")
            {
                string mySql = createSql();
                try
                {
                    using (SqlConnection myConnection = new SqlConnection(cnStr))
                    {
                        myConnection.Open();
                        SqlCommand myCommand = new SqlCommand(mySql, myConnection);
                        myCommand.CommandText = mySql;
                        if (parameters != null)
                        {
                            foreach (Parameters para in parameters)
                            {
                                myCommand.Parameters.AddWithValue("@" + para.PKey, (object)para.PValue ?? DBNull.Value);
                            }
                        }
                        // Only the first result set of the query is read into the table.
                        SqlDataReader myReader = myCommand.ExecuteReader();
                        myResult = ConvertDataReaderToDataTable(myReader);
                        myReader.Close();
                        myConnection.Close();
                    }
                }
                catch (SqlException e)
                {
                    Console.WriteLine(e.Message);
                    throw;
                }
            }
            return myResult;
        }

        /// <summary>
        /// 将DataReader对象转化为DataSet对象
        /// </summary>
        /// <param name="reader">DataReader对象</param>
        /// <returns>DataSet对象</returns>
        public static DataSet ConvertDataReaderToDataSet(SqlDataReader reader)
        {
            // Produces one DataTable per result set, in order. The do/while handles the current
            // result before NextResult advances, so the first result is included. A result without
            // columns, such as one from an UPDATE, becomes a one-row table whose RowsAffected
            // column holds reader.RecordsAffected.
            DataSet dataSet = new DataSet();
            do
            {
                // Create new DataTable
                DataTable schemaTable = reader.GetSchemaTable();
                DataTable dataTable = new DataTable();

                if (schemaTable != null)
                {
                    // A query returning records was executed

                    for (int i = 0; i < schemaTable.Rows.Count; i++)
                    {
                        DataRow dataRow = schemaTable.Rows[i];
                        // Add the column definition to the data table
                        string columnName = (string)dataRow["ColumnName"];
                        // Columns take their names and CLR types from the schema table, so each
                        // row's values fit without conversion.
                        DataColumn column = new DataColumn(columnName, (Type)dataRow["DataType"]);
                        dataTable.Columns.Add(column);
                    }

                    dataSet.Tables.Add(dataTable);

                    // Fill the data table we just created
                    while (reader.Read())
                    {
                        DataRow dataRow = dataTable.NewRow();

                        for (int i = 0; i < reader.FieldCount; i++)
                            dataRow[i] = reader.GetValue(i);
                        dataTable.Rows.Add(dataRow);
                    }
                }
                else
                {
                    // No records were returned

                    DataColumn column = new DataColumn("RowsAffected");
                    dataTable.Columns.Add(column);
                    dataSet.Tables.Add(dataTable);
                    DataRow dataRow = dataTable.NewRow();
                    dataRow[0] = reader.RecordsAffected;
                    dataTable.Rows.Add(dataRow);
                }
            }
            while (reader.NextResult());
            return dataSet;
        }

        /// <summary>
        /// 将DataReader对象转化为DataTable对象
        /// </summary>
        /// <param name="reader">DataReader对象</param>
        /// <returns>DataTable对象</returns>
        public static System.Data.DataTable ConvertDataReaderToDataTable(SqlDataReader reader)
        {
            try
            {
                System.Data.DataTable objDataTable = new System.Data.DataTable();
                // Column names and types come from the reader; a result with two columns of the
                // same name makes Columns.Add throw, which surfaces as the wrapped exception
                // below.
                int intFieldCount = reader.FieldCount;
                for (int intCounter = 0; intCounter < intFieldCount; ++intCounter)
                {
                    objDataTable.Columns.Add(reader.GetName(intCounter), reader.GetFieldType(intCounter));
                }
                // BeginLoadData suspends notifications, index maintenance and constraints while
                // the rows load; EndLoadData restores them.
                objDataTable.BeginLoadData();
                object[] objValues = new object[intFieldCount];
                while (reader.Read())
                {
                    // One object array is reused for every row, which works because LoadDataRow
                    // copies the values into a new row; passing true marks the loaded rows as
                    // unchanged.
                    reader.GetValues(objValues);
                    objDataTable.LoadDataRow(objValues, true);
                }
                reader.Close();
                objDataTable.EndLoadData();
                return objDataTable;
            }
            catch (System.Exception ex)
            {
                // Any failure, including one from the reader, is rethrown with the original
                // exception as its inner exception.
                throw new System.Exception("转换出错!", ex);
            }
        }
    }
}
