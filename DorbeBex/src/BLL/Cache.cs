/*
 * Keeps a process-wide list of devType 106 machines and finds a machine by its serial number, with
 * the query chosen by TDM.DataFunction. GetCache reads the list from LTP.Common.DataCache under
 * the "Macdata" key. When the list is missing or empty, or when a serial is not found, it calls
 * Setcache to rebuild the list. Setcache queries the machine tables, turns each row into an
 * LTPCache and stores the list for five minutes. For each row it calls IniSql, which runs IF NOT
 * EXISTS ALTER TABLE steps once per database name, tracked in the static hasIniSqlDB list.
 * GetDBName supplies the site database name used in single-database modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data; using DorbeBex.Model;
using System.Data.SqlClient;
using DBUtility;
namespace DorbeBex.BLL
{
    /// <summary>
    /// All members are static, so the machine list, the cached database name and hasIniSqlDB are
    /// shared by every caller in the process; concurrent callers can rebuild the list at the same
    /// time.
    /// </summary>
    public static class cache
    {
        /// <summary>
        /// Cache key for the machine list built by Setcache.
        /// </summary>
        private static readonly string Macdata = "Macdata";

        /// <summary>
        /// 获取数据库名
        /// </summary>
        /// <returns></returns>
        public static string GetDBName()
        {
            // The site database name is cached for three hours under "SiteDBName".
            string strDBName = "";

            string dbName = "SiteDBName";

            // A null result means the entry was never stored or has expired, and both cases lead
            // to a fresh lookup; only this method writes this key, so the cast below expects a
            // string.
            object obj = LTP.Common.DataCache.GetCache(dbName);
            if (obj != null)
            {
                strDBName = (string)obj;
            }
            else
            {
                // The fresh name is stored before it is returned, so later calls within the expiry
                // skip the database until the entry ages out.
                strDBName = DbHelperSQL.GetDBName();
                LTP.Common.DataCache.SetCache(dbName, strDBName, DateTime.Now.AddHours(3), TimeSpan.Zero);
            }

            return strDBName;
        }

        #region 所有缓存
        /// <summary>
        /// 重新缓存
        /// </summary>
        public static void Setcache()
        {
            // Rebuilds the machine list for the current DataFunction and runs IniSql once for each
            // database it meets.
            string dbName = GetDBName();
            // Built afresh on every rebuild and stored whole at the end, so readers see either the
            // old list or the complete new one, never a half-filled list.
            List<LTPCache> listcache = new List<LTPCache>();
            // Stays empty when the mode matches no case, and that empty string is what the query
            // step below tests.
            string sql = "";
            string sql2 = "";

            // Only modes "2" and "3" fill this Enterprise table; in other modes it stays null, and
            // the row loop tests for that before any Code lookup.
            DataTable dt2 = null;
            // The modes are compared as strings, so a value such as "01" or " 1" falls to the
            // default case and gives an empty list.
            switch (TDM.DataFunction)
            {
                case "1":
                    // The column aliases must match the names read in the loop below; both UNION
                    // branches need the same column count, hence the constants and the cast of
                    // MachineNumber to varchar.
                    sql = @"SELECT  m.Area,m.AreaName,m.devType,
                    m.devTypeUse,0 AS inout,0 AS InSchool,m.machine_sn,c.QyNO,
                    m.MachineAlias,m.Id,m.PZNO,'machines'AS FromTable
                    FROM  machines  AS m left  JOIN cyQiYu AS c ON m.PZNO=c.QyNO WHERE m.ID>0  and m.Deleted=0  AND m.devType=106
                    UNION ALL
                    SELECT Area_bh AS Area,DeviceName AS AreaName,devType,'' AS devTypeUse ,
                    0 AS inout,0 AS InSchool,cast(MachineNumber as varchar(50)) AS machine_sn,
                    '' AS QyNO,MachineAlias,ID,'' AS PZNO,'wmMjDevice' AS FromTable
                    FROM wmMjDevice WHERE ID>0 ";
                    break;
                case "2":
                    // Mode "2" excludes db_name 'E1000' and mode "3" excludes 'S1000'; mode "3"
                    // reads inout and InSchool from the view, mode "2" forces them to 0.
                    sql = @"select [db_name],m.machine_sn,
                    m.Area,m.AreaName,m.devType,
                    m.devTypeUse,0  as inout,0  as InSchool,m.machine_sn,'' asQyNO,
                    m.MachineAlias,m.Id,'' as PZNO,'machines'AS FromTable
                    from vv_machines m where [db_name] !='E1000'  AND m.devType=106 and m.Deleted=0 ";

                    // Code and DBName pairs let each machine row be mapped to its Code.
                    sql2 = "select Code,DBName from dbo.Enterprise";
                    // The Enterprise table is read once per rebuild, before the machine query, so
                    // a row lookup in the loop costs no extra round trip.
                    dt2 = DbHelperSQL.Query(sql2).Tables[0];
                    break;
                case "3":
                    sql = @"select [db_name],m.machine_sn,
                    m.Area,m.AreaName,m.devType,
                    m.devTypeUse,inout,InSchool,m.machine_sn,'' asQyNO,
                    m.MachineAlias,m.Id,'' as PZNO,'machines'AS FromTable
                    from vv_machines m where [db_name] !='S1000'  AND m.devType=106 and m.Deleted=0 ";

                    sql2 = "select Code,DBName from dbo.Enterprise";
                    dt2 = DbHelperSQL.Query(sql2).Tables[0];
                    break;
                // Mode "4" reads only the machines table, with no join and no db_name column; it
                // takes the real inout value, and its Area is later parsed as DeptID.
                case "4":
                    sql = @"SELECT  m.Area,m.AreaName,m.devType,
                    m.devTypeUse,m.inout,0 AS InSchool,m.machine_sn,'' AS QyNO,
                    m.MachineAlias,m.Id,'' AS PZNO,'machines'AS FromTable
                    FROM  machines  AS m  WHERE m.ID>0  and m.Deleted=0  AND m.devType=106 ";
                    break;
                // sql stays "" here, so no query runs and the list stays empty.
                default:
                    break;
            }

            // A mode with no terminal list (such as "0") runs no query and stores an empty list.
            DataTable dt = sql == "" ? new DataTable() : DbHelperSQL.Query(sql).Tables[0];
            DataRow dr = null;
            DataRow[] drArry = null;
            // With no rows the loop is skipped, but the empty list is still stored below; GetCache
            // then sees an empty list and rebuilds again on its next call.
            if (dt.Rows.Count > 0)
            {
                LTPCache model = new LTPCache();
                // Rows are handled in the order the query returns them, so when two rows share a
                // machine_sn the earlier one is the one GetCache finds.
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    dr = dt.Rows[j];
                    model = new LTPCache();
                    // A NULL Area becomes "" because DBNull.ToString returns an empty string; in
                    // mode "4" that "" then makes int.Parse throw.
                    model.Area = dr["Area"].ToString();
                    model.AreaName = dr["AreaName"].ToString();
                    if (TDM.DataFunction.Equals("4"))
                    {
                        // In mode "4" Area must be integer text; int.Parse throws on empty or
                        // non-numeric text and the rebuild stops before the cache is stored.
                        model.DeptID = int.Parse(model.Area);
                    }
                    // A NULL column gives "" here and Convert.ToInt32 throws, so devType, inout,
                    // ID and InSchool must never be NULL.
                    model.devType = Convert.ToInt32(dr["devType"].ToString());
                    // devTypeUse is kept as text and compared with the string "5"; wmMjDevice rows
                    // in mode "1" select it as '' and so never set wz.
                    model.devTypeUse = dr["devTypeUse"].ToString();
                    if (!TDM.DataFunction.Equals("4"))
                    {

                        // wz is set only when devTypeUse is "5" outside mode "4"; modes "2" and
                        // "3" select PZNO as '', so there it is always empty.
                        if (model.devTypeUse.Equals("5"))
                        {
                            // In mode "1" PZNO is the machines column used in the join with
                            // cyQiYu, so wz holds that value for devTypeUse "5" machines.
                            model.wz = dr["PZNO"].ToString();
                        }
                    }
                    model.inout = Convert.ToInt32(dr["inout"].ToString());
                    // In mode "1" the wmMjDevice serial is MachineNumber cast to text, so
                    // MachineNumber 123 is stored as "123" and a lookup must pass exactly "123".
                    model.machine_sn = dr["machine_sn"].ToString();
                    model.MachineAlias = dr["MachineAlias"].ToString();
                    model.PZNO = dr["PZNO"].ToString();
                    // DataRow column lookup ignores case, so "ID" finds the column aliased Id.
                    model.ID = Convert.ToInt32(dr["ID"].ToString());
                    model.InSchool = Convert.ToInt32(dr["InSchool"].ToString());
                    // In mode "1" this tells which table a row and its ID came from, 'machines' or
                    // 'wmMjDevice'; the other modes always give 'machines'.
                    model.FromTable = dr["FromTable"].ToString();
                    // Multi-database modes take each row's database from the view; all other modes
                    // use the single site database name.
                    if (dt2 != null && (TDM.DataFunction == "2" || TDM.DataFunction == "3"))
                    {
                        // The db_name column exists only in the mode "2" and mode "3" queries,
                        // which is why it is read only inside this branch.
                        model.DBName = dr["db_name"].ToString();
                        // For example DBName "Db1" gives the prefix "[Db1].dbo.".
                        model.DBName1 = string.Format("[{0}].dbo.", model.DBName);
                        // DataTable.Select compares strings case-insensitively by default, so a
                        // db_name of "DB1" matches an Enterprise DBName of "db1".
                        drArry = dt2.Select(string.Format("DBName='{0}'", model.DBName));
                        // A db_name with no Enterprise row is skipped entirely: it is not cached
                        // and IniSql is not run for it.
                        if (drArry.Length > 0)
                        {
                            // When several Enterprise rows share a DBName, the first row returned
                            // by Select supplies the Code.
                            model.CustomCode = drArry[0]["Code"].ToString();
                        }
                        else//没有在模板中定义的db_name不记录日志
                        {
                            // continue skips both the Add and the IniSql call below, so this row
                            // is left out and its database gets no schema steps from this row.
                            continue;
                        }
                    }
                    else
                    {
                        // Single-database modes give every row the site database name.
                        model.DBName = dbName;
                        model.DBName1 = string.Format("[{0}].dbo.", model.DBName);
                    }

                    // The row is added before IniSql runs, and IniSql catches its own errors, so a
                    // failed schema step does not drop a machine from the list.
                    listcache.Add(model);
                    // Called for every row, but hasIniSqlDB limits the schema checks to once per
                    // database name.
                    IniSql(model.DBName, TDM.DataFunction);
                }
            }
            // Stored for five minutes; an empty list is stored too, and GetCache treats it like a
            // missing entry and rebuilds.
            LTP.Common.DataCache.SetCache(Macdata, listcache, DateTime.Now.AddMinutes(5), TimeSpan.Zero);
        }

        /// <summary>
        ///  根据序列号获取缓存中机器的信息
        /// </summary>
        /// <param name="sn"></param>
        /// <returns></returns>
        public static LTPCache GetCache(string sn)
        {
            // Returns the cached machine for a serial number. A miss causes a full rebuild and,
            // when DataFunction is not "0", registers the serial in Machines_sn.
            string sql = "";
            // The cast gives null when the entry is absent or expired; any other stored type would
            // throw here.
            List<LTPCache> listCache = (List<LTPCache>)LTP.Common.DataCache.GetCache(Macdata);
            // An empty list is handled like a missing one, so a mode with no machines rebuilds on
            // every call.
            if (listCache != null && listCache.Count > 0)
            {
                // The match is ordinal and case-sensitive.
                LTPCache ltp = listCache.Where(c => c.machine_sn.Equals(sn)).FirstOrDefault();
                // A hit returns the cached object itself, so changes a caller makes to it are seen
                // by later lookups until the next rebuild.
                if (ltp != null)
                {

                    return ltp;
                }
                else
                {
                    // Every unknown serial costs a full rebuild, so repeated requests from an
                    // unregistered terminal query the database each time.
                    Setcache();
                    // In mode "0" unknown serials are only looked up, never recorded.
                    if (TDM.DataFunction != "0")
                    {
                        // IF NOT EXISTS keeps a serial from being inserted twice; a null serial is
                        // stored as "".
                        sql = @"if not exists(select 8 from dbo.Machines_sn where machine_sn=@sn) INSERT INTO dbo.Machines_sn ( machine_sn )VALUES ( @sn )";
                        DbHelperSQL.ExecuteSql(sql, new SqlParameter("@sn", sn ?? ""));
                    }
                    // Falls back to the old list if the entry is absent right after the rebuild.
                    listCache = (List<LTPCache>)LTP.Common.DataCache.GetCache(Macdata) ?? listCache;
                    // This can still return null when the serial is absent from the rebuilt list;
                    // the serial has then already been recorded in Machines_sn.
                    return listCache.Where(c => c.machine_sn.Equals(sn)).FirstOrDefault();
                }
            }
            else
            {
                // The list was missing or empty, so a rebuild must run before any lookup.
                Setcache();
                // Reads the list that Setcache has just stored.
                List<LTPCache> lists = (List<LTPCache>)LTP.Common.DataCache.GetCache(Macdata);
                // The same ordinal, case-sensitive match as in the other branch.
                LTPCache model = lists.Where(c => c.machine_sn.Equals(sn)).FirstOrDefault();
                if (model != null)
                {

                    return model;
                }
                else
                {
                    // As in the other branch, mode "0" does not record the unknown serial.
                    if (TDM.DataFunction != "0")
                    {
                        sql = @"if not exists(select 8 from dbo.Machines_sn where machine_sn=@sn) INSERT INTO dbo.Machines_sn ( machine_sn )VALUES ( @sn )";
                        DbHelperSQL.ExecuteSql(sql, new SqlParameter("@sn", sn ?? ""));
                    }
                    // The caller gets null for a terminal that is not registered in the machine
                    // tables.
                    return null;
                }
            }

        }
        #endregion

        /// <summary>
        /// 已初始化字段的数据库
        /// </summary>
        static List<string> hasIniSqlDB = new List<string>();
        /// <summary>
        /// 初始化SQl 自动添加字段
        /// </summary>
        public static void IniSql(string dbName, string DataFunction)
        {
            string sql;
            Exception ee;
            // Schema changes are skipped entirely when DataFunction is "0".
            if (DataFunction != ((int)DataFunctionEnum.CS).ToString())
            {
                // The check is case-sensitive, so "Db1" and "db1" each get their own schema run;
                // the IF NOT EXISTS tests keep the second run from changing anything.
                if (!hasIniSqlDB.Contains(dbName))
                {
                    // When MachineOperComm is absent from that database, the subquery yields no
                    // id, IF NOT EXISTS is true, ALTER TABLE fails, and the catch below absorbs
                    // the error.
                    try
                    {
                        // An empty dbName targets the connection's database; "Db1" gives
                        // "[Db1].dbo.syscolumns". IF NOT EXISTS makes each step a no-op once the
                        // column is present.
                        sql = string.Format("IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='MachineOperComm') and name= 'deal_count' )\r\n\t                    BEGIN\r\n\t\t                    ALTER TABLE {0}dbo.MachineOperComm ADD deal_count  int default (0)\r\n\t                    END", dbName == "" ? "" : "[" + dbName + "].");
                        DbHelperSQL.ExecuteSql(sql);
                    }
                    catch (Exception ex)
                    {
                        // Each column has its own try, so one failure does not stop the rest.
                        ee = ex;
                    }
                    // start_date and end_date are added as nullable datetime with no default, so
                    // existing rows get NULL in them.
                    try
                    {
                        sql = string.Format("IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='MachineOperComm') and name= 'start_date' )\r\n\t                    BEGIN\r\n\t\t                    ALTER TABLE {0}dbo.MachineOperComm ADD start_date datetime\r\n\t                    END", dbName == "" ? "" : "[" + dbName + "].");
                        DbHelperSQL.ExecuteSql(sql);
                    }
                    catch (Exception ex)
                    {
                        ee = ex;
                    }
                    try
                    {
                        sql = string.Format("IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='MachineOperComm') and name= 'end_date' )\r\n\t                    BEGIN\r\n\t\t                    ALTER TABLE {0}dbo.MachineOperComm ADD end_date datetime\r\n\t                    END", dbName == "" ? "" : "[" + dbName + "].");
                        DbHelperSQL.ExecuteSql(sql);
                    }
                    catch (Exception ex)
                    {
                        ee = ex;
                    }
                    try
                    {
                        // TimeID is nullable int with no default, so existing rows get NULL.
                        sql = string.Format("IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='MachineOperComm') and name= 'TimeID' )\r\n\t                    BEGIN\r\n\t\t                    ALTER TABLE {0}dbo.MachineOperComm ADD TimeID int\r\n\t                    END", dbName == "" ? "" : "[" + dbName + "].");
                        DbHelperSQL.ExecuteSql(sql);
                    }
                    catch (Exception ex)
                    {
                        ee = ex;
                    }
                    try
                    {
                        // NOT NULL DEFAULT(-1) fills existing rows with -1 when the column is
                        // added.
                        sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='MachineEmp') and name= 'hasface' )
                    BEGIN
                    ALTER TABLE {0}dbo.MachineEmp ADD hasface INT NOT NULL DEFAULT(-1)
                    END", dbName == "" ? "" : "[" + dbName + "].");
                        DbHelperSQL.ExecuteSql(sql);
                    }
                    catch (Exception ex)
                    {
                        ee = ex;
                    }
                    #region//每天
                    // The following columns are added in every mode except "4".
                    if (DataFunction != ((int)DataFunctionEnum.GD).ToString())
                    {
                        // DECIMAL(9,2) holds values such as 36.55 with up to seven digits before
                        // the point; DEFAULT(-1) with NOT NULL gives -1.00 to existing rows and to
                        // inserts that omit the column.
                        try
                        {
                            sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='KqJLLS') and name= 'temperature' )
                    BEGIN
                    ALTER TABLE {0}dbo.KqJLLS ADD temperature DECIMAL(9,2) NOT NULL DEFAULT(-1)
                    END", dbName == "" ? "" : "[" + dbName + "].");
                            DbHelperSQL.ExecuteSql(sql);
                        }
                        catch (Exception ex)
                        {
                            ee = ex;
                        }
                        try
                        {
                            sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='KqJLLS1Days') and name= 'temperature' )
                    BEGIN
                    ALTER TABLE {0}dbo.KqJLLS1Days ADD temperature DECIMAL(9,2) NOT NULL DEFAULT(-1)
                    END", dbName == "" ? "" : "[" + dbName + "].");
                            DbHelperSQL.ExecuteSql(sql);
                        }
                        catch (Exception ex)
                        {
                            ee = ex;
                        }
                        try
                        {
                            // cardnumber is nullable varchar(20) with no default, so rows written
                            // before it existed read NULL.
                            sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='KqJLLS_temp') and name= 'cardnumber' )
                    BEGIN
                    ALTER TABLE {0}dbo.KqJLLS_temp ADD cardnumber varchar(20)
                    END", dbName == "" ? "" : "[" + dbName + "].");
                            DbHelperSQL.ExecuteSql(sql);
                        }
                        catch (Exception ex)
                        {
                            ee = ex;
                        }
                        try
                        {
                            sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='KqJLLS_temp') and name= 'temperature' )
                    BEGIN
                    ALTER TABLE {0}dbo.KqJLLS_temp ADD temperature DECIMAL(9,2) NOT NULL DEFAULT(-1)
                    END", dbName == "" ? "" : "[" + dbName + "].");
                            DbHelperSQL.ExecuteSql(sql);
                        }
                        catch (Exception ex)
                        {
                            ee = ex;
                        }
                        try
                        {
                            // The same temperature column, with the same type and default, is
                            // added to the kqphotoes tables as to the KqJLLS tables above.
                            sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='kqphotoes') and name= 'temperature' )
                    BEGIN
                    ALTER TABLE {0}dbo.kqphotoes ADD temperature DECIMAL(9,2) NOT NULL DEFAULT(-1)
                    END", dbName == "" ? "" : "[" + dbName + "].");
                            DbHelperSQL.ExecuteSql(sql);
                        }
                        catch (Exception ex)
                        {
                            ee = ex;
                        }
                        try
                        {
                            sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='kqphotoes_temp') and name= 'temperature' )
                    BEGIN
                    ALTER TABLE {0}dbo.kqphotoes_temp ADD temperature DECIMAL(9,2) NOT NULL DEFAULT(-1)
                    END", dbName == "" ? "" : "[" + dbName + "].");
                            DbHelperSQL.ExecuteSql(sql);
                        }
                        catch (Exception ex)
                        {
                            ee = ex;
                        }
                        try
                        {
                            sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='kqphotoes1Days') and name= 'temperature' )
                    BEGIN
                    ALTER TABLE {0}dbo.kqphotoes1Days ADD temperature DECIMAL(9,2) NOT NULL DEFAULT(-1)
                    END", dbName == "" ? "" : "[" + dbName + "].");
                            DbHelperSQL.ExecuteSql(sql);
                        }
                        catch (Exception ex)
                        {
                            ee = ex;
                        }
                        try
                        {
                            // Existing rows get FK = 0.
                            sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='EmpInfo') and name= 'FK' )
                    BEGIN
                    ALTER TABLE {0}dbo.EmpInfo ADD FK BIT NOT NULL DEFAULT(0)
                    END", dbName == "" ? "" : "[" + dbName + "].");
                            DbHelperSQL.ExecuteSql(sql);
                        }
                        catch (Exception ex)
                        {
                            ee = ex;
                        }
                        #endregion
                        try
                        {
                            // photoname (up to 250 characters) and photopath (up to 300
                            // characters) are nullable and go to both KqJLLS and KqJLLS_temp,
                            // still inside the block that mode "4" skips.
                            sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='KqJLLS') and name= 'photoname' )
                        BEGIN
                        ALTER TABLE {0}dbo.KqJLLS Add photoname VARCHAR(250)
                        END", dbName == "" ? "" : "[" + dbName + "].");
                            DbHelperSQL.ExecuteSql(sql);
                        }
                        catch (Exception ex)
                        {
                            ee = ex;
                        }
                        try
                        {
                            sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='KqJLLS') and name= 'photopath' )
                        BEGIN
                        ALTER TABLE {0}dbo.KqJLLS Add photopath VARCHAR(300)
                        END", dbName == "" ? "" : "[" + dbName + "].");
                            DbHelperSQL.ExecuteSql(sql);
                        }
                        catch (Exception ex)
                        {
                            ee = ex;
                        }
                        try
                        {
                            sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='KqJLLS_temp') and name= 'photoname' )
                        BEGIN
                        ALTER TABLE {0}dbo.KqJLLS_temp Add photoname VARCHAR(250)
                        END", dbName == "" ? "" : "[" + dbName + "].");
                            DbHelperSQL.ExecuteSql(sql);
                        }
                        catch (Exception ex)
                        {
                            ee = ex;
                        }
                        try
                        {
                            sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='KqJLLS_temp') and name= 'photopath' )
                        BEGIN
                        ALTER TABLE {0}dbo.KqJLLS_temp Add photopath VARCHAR(300)
                        END", dbName == "" ? "" : "[" + dbName + "].");
                            DbHelperSQL.ExecuteSql(sql);
                        }
                        catch (Exception ex)
                        {
                            ee = ex;
                        }
                    }
                    // This step and those after it run in every mode that passes the "0" check,
                    // including mode "4".
                    try
                    {
                        sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='MachineEmp') and name= 'comid' )
                        BEGIN
                        ALTER TABLE {0}dbo.MachineEmp ADD comid int
                        END", dbName == "" ? "" : "[" + dbName + "].");
                        DbHelperSQL.ExecuteSql(sql);
                    }
                    catch (Exception ex)
                    {
                        ee = ex;
                    }

                    try
                    {
                        sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='MachineEmp') and name= 'comid' )
                        BEGIN
                        ALTER TABLE {0}dbo.MachineEmp ADD comid int
                        END", dbName == "" ? "" : "[" + dbName + "].");
                        DbHelperSQL.ExecuteSql(sql);
                    }
                    catch (Exception ex)
                    {
                        ee = ex;
                    }

                    try
                    {
                        // nvarchar(max) lets a face template of any length be stored without
                        // truncation.
                        sql = string.Format(@" IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='MachineEmp') and name= 'face_template' )
                        BEGIN
                        ALTER TABLE {0}dbo.MachineEmp ADD face_template nvarchar(max)
                        END  ", dbName == "" ? "" : "[" + dbName + "].");
                        DbHelperSQL.ExecuteSql(sql);
                    }
                    catch (Exception ex)
                    {
                        ee = ex;
                    }



                    try
                    {
                        // Here comid is nvarchar(20), unlike the int comid added to MachineEmp
                        // above, so values moved between the two tables need conversion.
                        sql = string.Format(@"IF NOT EXISTS (select * from {0}dbo.syscolumns where id=(select id from {0}dbo.sysobjects where name='KqJLLS_temp') and name= 'comid' )
                        BEGIN
                        ALTER TABLE {0}dbo.KqJLLS_temp ADD comid nvarchar(20)
                        END", dbName == "" ? "" : "[" + dbName + "].");
                        DbHelperSQL.ExecuteSql(sql);
                    }
                    catch (Exception ex)
                    {
                        ee = ex;
                    }

                    // Recorded even when some steps failed, so those columns are not retried until
                    // the process restarts.
                    hasIniSqlDB.Add(dbName);
                }
            }
        }

    }

}
