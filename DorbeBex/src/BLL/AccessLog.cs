/*
 * Writes operation-log rows into a SysLog table, either in the connection's current database or in
 * a named one. The two AddModuleDoBySysServer overloads build a module-operation entry for the
 * system service and pass it to Add. Add builds a parameterised INSERT, runs it through
 * DbHelperSQL.GetSingle and returns the new row's identity. Callers reach the class through the
 * shared Instance because the constructor is private.
 */
using DBUtility;
using DorbeBex.Model;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace DorbeBex.BLL
{
    /// <summary>
    /// 操作日志 
    /// </summary>
    public class AccessLog
    {       

        /// <summary>
        /// 增加一条数据.
        /// </summary>
        /// <param name="strLogType">日志类型</param>
        /// <param name="msg">日志详情</param>
        /// <param name="ClientIP">操作Ip</param>
        /// <param name="ClientName">操作主机名</param>
        /// <param name="dbName">当时公司</param>
        /// <returns></returns>
        public int AddModuleDoBySysServer(string strLogType, string msg, string ClientIP, string ClientName, string dbName)
        {
            // Entries from the system service carry UserID -1 and an empty Level. LogDate is the
            // local clock when this method runs, not when the row is inserted.
            Model.AccessLog model = new Model.AccessLog()
            {
                CategoryEnum = Model.AccessLog.LogCategory.ModuleDo,
                UserID = -1,
                UserName = "系统服务",
                ClientIP = ClientIP,
                ClientName = ClientName,
                Level = string.Empty,
                LogType = strLogType,
                Message = msg,
                LogDate = DateTime.Now
            };


            return this.Add(model, dbName);
        }

        /// <summary>
        /// Builds the same entry as the overload above but fills the client address and host name
        /// with fixed values, for log lines that have no calling client.
        /// </summary>
        public int AddModuleDoBySysServer(string strLogType, string msg, string dbName)
        {
            Model.AccessLog model = new Model.AccessLog()
            {
                CategoryEnum = Model.AccessLog.LogCategory.ModuleDo,
                UserID = -1,
                UserName = "系统服务",
                ClientIP = "127.0.0.1",
                ClientName = "服务器",
                Level = string.Empty,
                LogType = strLogType,
                Message = msg,
                LogDate = DateTime.Now
            };

            return this.Add(model, dbName);
        }


        /// <summary>
        /// 增加一条数据.
        /// </summary>
        /// <param name="dbName">当时公司</param>
        /// <returns></returns>
        public int Add(Model.AccessLog model, string dbName)
        {
            StringBuilder strSql = new StringBuilder();
            
            if(string.IsNullOrEmpty(dbName))
            {
                strSql.Append("INSERT INTO SysLog(");
            }
            else
            {
                // When a database name is given, the table name is qualified with it and any ] in
                // the name is doubled so it stays inside the bracketed identifier. An empty or null
                // name writes to the connection's current database.
                strSql.AppendFormat("INSERT INTO [{0}].dbo.SysLog(", dbName.Replace("]", "]]"));
            }
            strSql.Append("Category,UserID,UserName,ClientIP,ClientName,Level,LogDate,Message,LogType");
            strSql.Append(") VALUES (");
            strSql.Append("@Category,@UserID,@UserName,@ClientIP,@ClientName,@Level,@LogDate,@Message,@LogType");
            strSql.Append(") ");
            // Appending SELECT @@IDENTITY to the same batch makes the command return the session's
            // last identity value, normally the new SysLog row's id, as the single scalar
            // GetSingle reads.
            strSql.Append(";SELECT @@IDENTITY");
            // The sizes follow the SysLog columns. Message is NVarChar with size -1, which ADO.NET
            // sends as nvarchar(max), so long messages are not cut to a fixed length.
            SqlParameter[] parameters = new SqlParameter[] 
            {
                new SqlParameter("@Category", SqlDbType.VarChar,20){ Value=model.Category},
                new SqlParameter("@UserID", SqlDbType.Int,4){ Value=model.UserID},
                new SqlParameter("@UserName", SqlDbType.VarChar,20){  Value=model.UserName},
                new SqlParameter("@ClientIP", SqlDbType.VarChar,20){ Value=model.ClientIP},
                new SqlParameter("@ClientName", SqlDbType.VarChar,40){ Value=model.ClientName},
                new SqlParameter("@Level", SqlDbType.VarChar,20){ Value=model.Level},
                new SqlParameter("@LogDate", SqlDbType.DateTime){ Value=model.LogDate},
                new SqlParameter("@Message", SqlDbType.NVarChar,-1){ Value=model.Message},
                new SqlParameter("@LogType", SqlDbType.VarChar,100){ Value=model.LogType}
            };
            object obj = DbHelperSQL.GetSingle(strSql.ToString(), parameters);
            // A null scalar is reported as 0. Otherwise the value is converted; for example,
            // @@IDENTITY comes back as a decimal such as 42, which becomes the int 42.
            if (obj == null)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt32(obj);
            }
        }

        /// <summary>
        /// Single shared instance; the private constructor below stops other code from creating
        /// more.
        /// </summary>
        public static readonly AccessLog Instance = new AccessLog();

        private AccessLog()
        {
        }
    }
}
