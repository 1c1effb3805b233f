/*
 * Looks up employees for attendance devices, per company database. GetDBEmpList reads EmpInfo rows
 * changed since its last load and merges them into two cached maps per database: attendance number
 * to EmpId, and EmpId to attendance number. It keeps the newest UpdateTime seen, so each later
 * call fetches only newer rows, and GetEmpID answers lookups from the first map. The other lookups
 * query EmpInfo directly by card number, attendance number or ID number and fill their ref
 * arguments only when exactly one row matches. GetGongDiEmp keeps a per-department list in
 * DataCache for thirty minutes.
 */
using DBUtility;
using DorbeBex.Model;
using LTP.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace DorbeBex.BLL
{
    /// <summary>
    /// Process-wide guard for GetDBEmpList. objLock serialises loads across all databases, and
    /// Processing marks that a load is running, so a caller that sees it set skips the load instead
    /// of waiting on the lock.
    /// </summary>
    public static class EmpInfoLoack
    {
        public static object objLock = new object();
        public static bool Processing = false;
    }
    /// <summary>
    /// 获取考勤信息
    /// </summary>
    public static class EmpInfo
    {
        #region  获取公司二级缓存

        /// <summary>
        /// Per-database flag that is set while that database's map is loading. GetDBEmpList adds a
        /// false entry the first time it sees a database.
        /// </summary>
        public static Dictionary<string, bool> dicLoack = new Dictionary<string, bool>();
        /// <summary>
        /// 每一个公司的最后更新时间
        /// </summary>
        public static Dictionary<string, DateTime> dicUpdateTime = new Dictionary<string, DateTime>();

        /// <summary>
        ///  每一个公司的考勤号与人员的映射关系. A load fills a copy and puts it in place under a lock
        ///  on this dictionary, so GetEmpID never reads a map that is being changed.
        /// </summary>
        public static Dictionary<string, Dictionary<string, int>> dicEmpList = new Dictionary<string, Dictionary<string, int>>();

        /// <summary>
        /// Reverse map per database, from EmpId to current attendance number. GetDBEmpList uses it
        /// to find and drop an employee's old attendance number when that number changes.
        /// </summary>
        public static Dictionary<string, Dictionary<int, string>> dicEmpListEmpID = new Dictionary<string, Dictionary<int, string>>();

        /// <summary>
        /// Reads under the same lock that GetDBEmpList takes when it swaps in a new map. Returns -1
        /// when the company has not been loaded yet, when the number is unknown, or when the lookup
        /// throws, so callers treat -1 as not found.
        /// </summary>
        public static int GetEmpID(LTPCache _mac, string Kaoqinhao)
        {
            try
            {
                lock (dicEmpList)
                {
                    if (dicEmpList.ContainsKey(_mac.DBName))
                    {
                        Dictionary<string, int> dicSingle = dicEmpList[_mac.DBName];
                        if (dicSingle.ContainsKey(Kaoqinhao))
                            return dicSingle[Kaoqinhao];
                        else
                            return -1;
                    }
                    else
                    { return -1; }
                }
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        /// <summary>
        /// Keeps only the latest time per database. An older or equal time leaves the stored value
        /// alone, so the watermark never moves back.
        /// </summary>
        public static void AddUpdateTime(LTPCache _mac, DateTime UpdateTime)
        {
            if (dicUpdateTime.ContainsKey(_mac.DBName))
            {
                if (dicUpdateTime[_mac.DBName] < UpdateTime)
                {
                    dicUpdateTime[_mac.DBName] = UpdateTime;
                }
            }
            else
            {
                dicUpdateTime.Add(_mac.DBName, UpdateTime);
            }
        }
        /// <summary>
        /// 获取当前公司的考勤信息
        /// </summary>
        /// <param name="_mac">设备对象</param>
        public static void GetDBEmpList(LTPCache _mac)
        {
            if (EmpInfoLoack.Processing == false)
            {
                lock (EmpInfoLoack.objLock)
                {
                    EmpInfoLoack.Processing = true;

                    try
                    {
                        bool isLock = false;
                        if (dicLoack.ContainsKey(_mac.DBName))
                        {
                            isLock = dicLoack[_mac.DBName];
                        }
                        else
                        {
                            isLock = false;
                            dicLoack.Add(_mac.DBName, isLock);
                        }

                        if (dicLoack[_mac.DBName] == false)
                        {
                            dicLoack[_mac.DBName] = true;
                            try
                            {
                                // With no stored time the query starts from 2000-01-01, so the
                                // first load reads every employee with EmpId above 0. Later loads
                                // read only rows whose UpdateTime is newer than the stored
                                // watermark.
                                DateTime searchServerTime = new DateTime(2000, 1, 1);

                                if (dicUpdateTime.ContainsKey(_mac.DBName))
                                    searchServerTime = dicUpdateTime[_mac.DBName];

                                // An empty DBName leaves the table unqualified; otherwise the name
                                // is bracketed with any ] doubled. UpdateTime comes back in style
                                // 120, yyyy-mm-dd hh:mi:ss, so the watermark has whole seconds and
                                // the last rows read can come back on the next call. Reading them
                                // again is harmless because each row only rewrites its own map
                                // entries.
                                string commandText = string.Format(@"SELECT EmpId,Name,Kaoqinhao,CONVERT(VARCHAR(20),UpdateTime,120) AS UpdateTime FROM {1}dbo.EmpInfo WHERE EmpId>0 and UpdateTime>'{0}' order by UpdateTime ",
                                                searchServerTime.ToString("yyyy-MM-dd HH:mm:ss:fff"), _mac.DBName == "" ? "" : "[" + _mac.DBName.Replace("]", "]]") + "].");

                                DataTable dt = DBUtility.DbHelperSQL.Query(commandText).Tables[0];
                                if (dt.Rows.Count > 0)
                                {
                                    // Rows are ordered by UpdateTime, so the last row carries the
                                    // newest time, and that time becomes the next watermark.
                                    searchServerTime = DateTime.Parse(dt.Rows[dt.Rows.Count - 1]["UpdateTime"].ToString());
                                    AddUpdateTime(_mac, searchServerTime);

                                    int empId = 0;
                                    string kaoqinhao = "";
                                    string Kaoqinhao_old = "";

                                    Dictionary<string, int> dicSingle = new Dictionary<string, int>();
                                    Dictionary<int, string> dicSingleEmp = new Dictionary<int, string>();
                                    // The forward map is copied so GetEmpID keeps reading the old
                                    // map until the finished copy is swapped in below. The reverse
                                    // map is the stored instance and is changed in place.
                                    if (dicEmpList.ContainsKey(_mac.DBName))
                                        dicSingle = new Dictionary<string, int>(dicEmpList[_mac.DBName]);

                                    if (dicEmpListEmpID.ContainsKey(_mac.DBName))
                                        dicSingleEmp = dicEmpListEmpID[_mac.DBName];

                                    for (int i = 0; i < dt.Rows.Count; i++)
                                    {
                                        empId = int.Parse(dt.Rows[i]["EmpId"].ToString());
                                        kaoqinhao = dt.Rows[i]["Kaoqinhao"].ToString();

                                        Kaoqinhao_old = "";
                                        if (dicSingleEmp.ContainsKey(empId))
                                            Kaoqinhao_old = dicSingleEmp[empId];

                                        // When an employee's attendance number changes, the old
                                        // key is dropped before the new one is added, so the two
                                        // maps keep pointing at each other. The old key is only
                                        // dropped while it still maps to this employee.
                                        if (kaoqinhao != Kaoqinhao_old && dicSingle.ContainsKey(Kaoqinhao_old) && dicSingle[Kaoqinhao_old] == empId)
                                        {
                                            dicSingle.Remove(Kaoqinhao_old);
                                        }

                                        // Example: employee 7 moves from number A to number B. A
                                        // is removed because it maps to 7, then B maps to 7, and
                                        // the reverse map holds 7 to B. If another employee
                                        // already owned B, B is reassigned to 7.
                                        if (!dicSingle.ContainsKey(kaoqinhao))
                                        { dicSingle.Add(kaoqinhao, empId); }
                                        else
                                        { dicSingle[kaoqinhao] = empId; }

                                        if (dicSingleEmp.ContainsKey(empId))
                                        { dicSingleEmp[empId] = kaoqinhao; }
                                        else
                                        { dicSingleEmp.Add(empId, kaoqinhao); }
                                    }

                                    // Swaps in the finished map under the lock that GetEmpID reads
                                    // with.
                                    lock (dicEmpList)
                                    {
                                        if (dicEmpList.ContainsKey(_mac.DBName))
                                        { dicEmpList[_mac.DBName] = dicSingle; }
                                        else
                                        { dicEmpList.Add(_mac.DBName, dicSingle); }
                                    }

                                    if (dicEmpListEmpID.ContainsKey(_mac.DBName))
                                    { dicEmpListEmpID[_mac.DBName] = dicSingleEmp; }
                                    else
                                    { dicEmpListEmpID.Add(_mac.DBName, dicSingleEmp); }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Load errors are logged with the database name and device serial
                                // and are not rethrown.
                                LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("获取数据库-{0}-{1}人员ID考勤号数据字典异常，异常信息如下:{2}", _mac.DBName, _mac.machine_sn, ex.Message));
                            }
                            // Cleared after the inner catch, so a failed query does not leave this
                            // database marked busy.
                            dicLoack[_mac.DBName] = false;
                        }
                        EmpInfoLoack.Processing = false;
                    }
                    catch (Exception ex)
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("获取数据库-{0}-{1}人员ID考勤号数据字典异常，异常信息如下:{2}", _mac.DBName, _mac.machine_sn, ex.Message));
                        // Also cleared here, so an exception outside the inner try still lets
                        // later calls load.
                        EmpInfoLoack.Processing = false;
                    }
                }

            }
        }

        #endregion
        #region  外部

        /// <summary>
        /// 从服务器获取考勤信息
        /// </summary>
        /// <param name="_mac">设备对象</param>
        /// <param name="cardnumber">卡号</param>
        /// <param name="EmpID"></param>
        /// <param name="Kaoqinhao"></param>
        /// <param name="Gonghao"></param>
        /// <param name="Shenfenzheng"></param>
        /// <param name="Name"></param>
        /// <param name="FK"></param>
        public static void GetEmpByCardNum(LTPCache _mac, string cardnumber, ref string EmpID, ref string Kaoqinhao, ref string Gonghao, ref string Shenfenzheng, ref string Name, ref string FK)
        {
            // RIGHT('0000000'+cardnumber,10) left-pads stored numbers of three or more characters
            // to ten digits; for example, stored 123 gives 0000000123 and 1234 gives 0000001234.
            // The argument therefore matches either the stored form or the padded form. Only rows
            // with Status 1 and FK 0, or any row with FK 1, qualify.
            string strSql = string.Format(@"select EmpID, RIGHT('0000000'+cardnumber,10) AS cardnumber,Name,FK,Kaoqinhao ,Gonghao,Shenfenzheng
            FROM {0}dbo.EmpInfo WHERE  (cardnumber=@cardnumber or RIGHT('0000000'+cardnumber,10)=@cardnumber)  AND ((Status=1 AND FK=0) OR (FK=1))  ", _mac.DBName == "" ? "" : "[" + _mac.DBName.Replace("]", "]]") + "].");
            SqlParameter[] parameters = {
					new SqlParameter("@cardnumber", SqlDbType.VarChar,200)};
            parameters[0].Value = cardnumber;
            DataTable dt = DbHelperSQL.Query(strSql, parameters).Tables[0];
            // Ref arguments are written only when exactly one row matches. With no match or
            // several matches they keep the caller's values.
            if (dt.Rows.Count == 1)
            {
                EmpID = dt.Rows[0]["EmpID"].ToString();
                Name = dt.Rows[0]["Name"].ToString();
                FK = dt.Rows[0]["FK"].ToString();
                Gonghao = dt.Rows[0]["Gonghao"].ToString();
                Kaoqinhao = dt.Rows[0]["Kaoqinhao"].ToString();
                Shenfenzheng = dt.Rows[0]["Shenfenzheng"].ToString();
            }
        }


        /// <summary>
        /// 从服务器获取考勤信息
        /// </summary>
        /// <param name="_mac"></param>
        /// <param name="Kaoqinhao"></param>
        /// <param name="EmpID"></param>
        /// <param name="Gonghao"></param>
        /// <param name="Shenfenzheng"></param>
        /// <param name="Name"></param>
        /// <param name="FK"></param>
        public static void GetEmpByKaoqinhao(LTPCache _mac, string Kaoqinhao, ref string EmpID, ref string Gonghao, ref string Shenfenzheng, ref string Name, ref string FK)
        {
            // Uses the same filter and single-row rule as the card lookup. Kaoqinhao is the search
            // key here, so it is not written back.
            string strSql = string.Format(@"select EmpID, RIGHT('0000000'+cardnumber,10) AS cardnumber,Name,FK,Kaoqinhao ,Gonghao,Shenfenzheng
            FROM {0}dbo.EmpInfo WHERE  Kaoqinhao=@Kaoqinhao  AND ((Status=1 AND FK=0) OR (FK=1))  ", _mac.DBName == "" ? "" : "[" + _mac.DBName.Replace("]", "]]") + "].");
            SqlParameter[] parameters = {
					new SqlParameter("@Kaoqinhao", SqlDbType.VarChar,32)};
            parameters[0].Value = Kaoqinhao;
            DataTable dt = DbHelperSQL.Query(strSql, parameters).Tables[0];
            if (dt.Rows.Count == 1)
            {
                EmpID = dt.Rows[0]["EmpID"].ToString();
                Name = dt.Rows[0]["Name"].ToString();
                FK = dt.Rows[0]["FK"].ToString();
                Gonghao = dt.Rows[0]["Gonghao"].ToString();
                Shenfenzheng = dt.Rows[0]["Shenfenzheng"].ToString();
            }
        }

        public static void GetEmpByShenfenzheng(LTPCache _mac, string Shenfenzheng, ref string EmpID, ref string Gonghao, ref string Kaoqinhao, ref string Name, ref string FK)
        {
            // Follows the same pattern keyed on Shenfenzheng, which is likewise not written back.
            string strSql = string.Format(@"select EmpID, RIGHT('0000000'+cardnumber,10) AS cardnumber,Name,FK,Kaoqinhao ,Gonghao,Shenfenzheng
            FROM {0}dbo.EmpInfo WHERE  Shenfenzheng=@Shenfenzheng  AND ((Status=1 AND FK=0) OR (FK=1))  ", _mac.DBName == "" ? "" : "[" + _mac.DBName.Replace("]", "]]") + "].");
            SqlParameter[] parameters = {
					new SqlParameter("@Shenfenzheng", SqlDbType.VarChar,32)};
            parameters[0].Value = Shenfenzheng;
            DataTable dt = DbHelperSQL.Query(strSql, parameters).Tables[0];
            if (dt.Rows.Count == 1)
            {
                EmpID = dt.Rows[0]["EmpID"].ToString();
                Name = dt.Rows[0]["Name"].ToString();
                FK = dt.Rows[0]["FK"].ToString();
                Gonghao = dt.Rows[0]["Gonghao"].ToString();
                Kaoqinhao = dt.Rows[0]["Kaoqinhao"].ToString();
            }
        }

        public static List<EmpBaseInfo> GetGongDiEmp(int DeptID)
        {
            List<EmpBaseInfo> LstGongDi = new List<EmpBaseInfo>();

            // One cache entry per department. A cache hit returns whatever is stored under the key
            // without querying.
            string cacheKeyGongDi = "GetGongDiEmp_" + DeptID.ToString();
            object cacheObjGongDi = DataCache.GetCache(cacheKeyGongDi);

            if (cacheObjGongDi != null)
            {
                LstGongDi = (List<EmpBaseInfo>)cacheObjGongDi;
            }
            else
            {
                try
                {
                    // This query has no database prefix, so it reads the connection's current
                    // database, and it returns only employees with Status 1.
                    string commandgongDi = string.Format("select EmpID,Kaoqinhao,Gonghao,Shenfenzheng,Name,UP_GuID_WO from empinfo where Status=1 and DeptID={0}", DeptID);
                    DataTable dtgongDi = DbHelperSQL.Query(commandgongDi).Tables[0];

                    for (int m = 0; m < dtgongDi.Rows.Count; m++)
                    {
                        LstGongDi.Add(new EmpBaseInfo()
                        {
                            DeptID = DeptID,
                            EmpID = int.Parse(dtgongDi.Rows[m]["EmpID"].ToString()),
                            Gonghao = dtgongDi.Rows[m]["Gonghao"].ToString(),
                            Shenfenzheng = dtgongDi.Rows[m]["Shenfenzheng"].ToString(),
                            Name = dtgongDi.Rows[m]["Name"].ToString(),
                            Kaoqinhao = dtgongDi.Rows[m]["Kaoqinhao"].ToString()
                        }
                        );
                    }
                    // The list is stored even when it is empty, with an expiry thirty minutes
                    // ahead and a zero span. If the query or a row conversion throws, nothing is
                    // cached and the method returns whatever rows were added so far.
                    DataCache.SetCache(cacheKeyGongDi, LstGongDi, DateTime.Now.AddMinutes(30d), TimeSpan.Zero);
                }
                catch (Exception ex)
                { }
            }

            return LstGongDi;
        }

        public static void GetGongDiEmp(int DeptID, string Gonghao, ref int EmpID, ref string Shenfenzheng, ref string Name)
        {
            try
            {
                // EmpID is set to -1 first so that a miss or an error reports -1. Shenfenzheng and
                // Name change only on a match.
                EmpID = -1;
                List<EmpBaseInfo> LstGongDi = GetGongDiEmp(DeptID);

                // The value is compared with each entry's Kaoqinhao and Shenfenzheng, and an empty
                // value matches nothing. Two or more matches make SingleOrDefault throw; the catch
                // swallows that, leaving EmpID at -1.
                EmpBaseInfo ob = LstGongDi.Where(e => Gonghao != "" && (e.Kaoqinhao.Equals(Gonghao) || e.Shenfenzheng.Equals(Gonghao))).SingleOrDefault();

                if (ob != null)
                {
                    EmpID = ob.EmpID;
                    Shenfenzheng = ob.Shenfenzheng;
                    Name = ob.Name;
                }
            }
            catch (Exception ex)
            {
            }
        }
        #endregion
    }
}
