/*
 * Static SQL Server helpers that share one connection string, read once from the ConnectionString
 * entry of the application configuration. Each public call opens its own connection through
 * PrepareCommand, runs a single command, and disposes the command and connection before it
 * returns. Nothing is held between calls, and no transaction spans two of them. The overloads
 * without parameters pass an empty parameter array, and any exception from opening or running goes
 * to the caller.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace DBUtility
{
    /// <summary>
    /// 数据访问类：每次调用打开并关闭自己的连接，异常交给调用者
    /// </summary>
    public abstract class DbHelperSQL
    {
        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        public static string connectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;

        /// <summary>
        /// 连接字符串中的数据库名
        /// </summary>
        public static string GetDBName()
        {
            // Parses the shared connection string to read its Initial Catalog, without opening a
            // connection.
            return new SqlConnectionStringBuilder(connectionString).InitialCatalog;
        }

        /// <summary>
        /// 执行SQL语句，返回影响的记录数
        /// </summary>
        public static int ExecuteSql(string SQLString)
        {
            return ExecuteSql(SQLString, new SqlParameter[0]);
        }

        /// <summary>
        /// 执行带参数的SQL语句，返回影响的记录数
        /// </summary>
        public static int ExecuteSql(string SQLString, params SqlParameter[] cmdParms)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = PrepareCommand(connection, SQLString, cmdParms))
                {
                    // ExecuteNonQuery counts the rows changed by INSERT, UPDATE and DELETE; for
                    // other statements it gives -1.
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 执行查询，返回第一行第一列；没有或为DBNull时返回null
        /// </summary>
        public static object GetSingle(string SQLString, params SqlParameter[] cmdParms)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = PrepareCommand(connection, SQLString, cmdParms))
                {
                    object obj = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row comes back and DBNull.Value when the
                    // first cell is NULL; both become null here.
                    if (Object.Equals(obj, null) || Object.Equals(obj, System.DBNull.Value))
                    {
                        return null;
                    }
                    return obj;
                }
            }
        }

        /// <summary>
        /// 执行查询语句，返回DataSet
        /// </summary>
        public static DataSet Query(string SQLString)
        {
            return Query(SQLString, new SqlParameter[0]);
        }

        /// <summary>
        /// 执行带参数的查询语句，返回DataSet
        /// </summary>
        public static DataSet Query(string SQLString, params SqlParameter[] cmdParms)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = PrepareCommand(connection, SQLString, cmdParms))
                {
                    DataSet ds = new DataSet();
                    new SqlDataAdapter(cmd).Fill(ds, "ds");
                    return ds;
                }
            }
        }

        private static SqlCommand PrepareCommand(SqlConnection conn, string cmdText, SqlParameter[] cmdParms)
        {
            // The connection is opened here, before the command exists, so each caller gets a
            // command that is ready to run and must dispose the connection itself.
            conn.Open();
            SqlCommand cmd = new SqlCommand(cmdText, conn);
            if (cmdParms != null)
            {
                foreach (SqlParameter parameter in cmdParms)
                {
                    cmd.Parameters.Add(parameter);
                }
            }
            return cmd;
        }
    }
}
