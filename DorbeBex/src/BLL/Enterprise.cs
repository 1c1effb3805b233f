/*
 * Returns the enabled enterprise account sets (code and database name) and caches them for five
 * minutes. A flag lets callers bypass the cache and reload from the database.
 */
using System;
using System.Linq;
using DBUtility;
using System.Data; using DorbeBex.Model;
using DorbeBex.BLL;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace DorbeBex.BLL
{
    public class Enterprise
    {
        /// <summary>
        /// 获取所有账套
        /// </summary>
        /// <param name="bol"></param>
        /// <returns></returns>
        public DataTable GetAllDB(Boolean bol)
        {
            // Cache key shared by every caller, so a forced reload also refreshes the copy that
            // later non-forced calls read.
            string key = "Enterprise_DB";
            DataTable dt = new DataTable();
            object obj = LTP.Common.DataCache.GetCache(key);
            if (obj != null && !bol)
            {
                dt = (DataTable)obj;
            }
            else
            {
                try
                {
                    // Keeps enterprises with Status 1 whose current date falls within RegDate to
                    // EndDate inclusive, plus the row with code 'yzt' whatever its status or
                    // dates.
                    string sql = @"select  Code,DBName from  Enterprise where (Status=1 and GETDATE()>=RegDate and GETDATE()<=EndDate) or code ='yzt' ";
                    dt = DbHelperSQL.Query(sql).Tables[0];
                    // The cache uses a five-minute absolute expiry with no sliding window.
                    LTP.Common.DataCache.SetCache(key, dt, DateTime.Now.AddMinutes(5), TimeSpan.Zero);
                }
                catch (Exception ex)
                {
                    // On failure the error is queued through LogManage and the empty DataTable
                    // created above is returned. Nothing is cached, so the next call queries
                    // again.
                    BLL.LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("获取云账套信息异常，信息如下:{0}", ex.Message));
                }
            }
            return dt;
        }
    }
}
