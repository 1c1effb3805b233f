/*
 * Runs the database-side processing procedures on a one-minute timer for databases that AddDBTime
 * has flagged. AddJL calls AddDBTime for each batch; it registers the database or sets its update
 * flag once stime seconds have passed since its last run. timer_Elapsed copies the names under
 * KqJLDealAddLoack, runs the procedures chosen by TDM.DataFunction for each flagged database and
 * records the run time. A failed procedure restores the previous time and keeps the flag set so
 * the next tick retries. OnStart must be called for the timer to run.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Timers;
using DorbeBex.Model;
using DBUtility;

namespace DorbeBex.BLL
{
    public class TimerKqjlDeal
    {
        public string db_name;
        //处理时间  
        private static int stime= ConfigurationManager.AppSettings["timer_KqJLDeal"] == null ? 120 : int.Parse(ConfigurationManager.AppSettings["timer_KqJLDeal"]);
        /// <summary>
        /// The timer ticks every 60 seconds, so a database flagged by AddDBTime is processed within
        /// about a minute.
        /// </summary>
        private Timer timer = new Timer(60*1000);
        public static Dictionary<string, DBTimeInfo> dicDB = new Dictionary<string, DBTimeInfo>();

        //启动服务
        public void OnStart()
        {
            //创建一个定时器
            timer.Elapsed +=
                new ElapsedEventHandler(timer_Elapsed);
            timer.AutoReset = true;
            //打开timer
            timer.Enabled = true;
        }

        //添加数据库时间
        public static void AddDBTime(LTPCache _mac)
        {
            // The busy flag is read before the lock is taken, so a call arriving while another is
            // inside returns without updating instead of waiting.
            if (!KqJLDealAddLoack.Processing)
            {
                //添加锁信息
                lock (KqJLDealAddLoack.objLock)
                {
                    try
                    {
                        KqJLDealAddLoack.Processing = true;
                        DateTime dte = DateTime.Now;
                        //数据库已存在则更新处理标记
                        if (dicDB.ContainsKey(_mac.DBName))
                        {
                            DBTimeInfo info = dicDB[_mac.DBName];
                            //如果结果为已超时
                            if (info.dte.AddSeconds(stime) < dte)
                            {
                                dicDB[_mac.DBName].update = true;
                            }
                            else
                            {
                                dicDB[_mac.DBName].update = false;
                            }
                        }
                        else
                        {
                            // A database seen for the first time is due at once, with its time set
                            // to now.
                            dicDB.Add(_mac.DBName, new DBTimeInfo(_mac.DBName, dte, true));
                        }
                        KqJLDealAddLoack.Processing = false;
                    }
                    catch (Exception)
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("【KqJLDeal】设备：{0}更新设备记录处理时间异常", _mac.machine_sn));
                        KqJLDealAddLoack.Processing = false;
                    }
                }
            }
        }

        //执行时间
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            string sql_1 = "";
            string sql_2 = "";
            //记录执行超时的数据库名称
            // The names are copied under AddDBTime's lock, so a database added meanwhile waits for
            // the next tick instead of breaking this one.
            List<string> dbs;
            lock (KqJLDealAddLoack.objLock)
            {
                dbs = new List<string>(dicDB.Keys);
            }
            foreach (string db in dbs)
            {
                try
                {
                    if (dicDB[db].update)
                    {
                        // Modes "2" and "3" name the database in the call; "1" and "4" run the
                        // procedures in the connection's default database.
                        if (TDM.DataFunction == "2" || TDM.DataFunction == "3")
                        {
                            sql_1 = string.Format(" exec [{0}].dbo.P_KqJLDeal", db);
                            sql_2 = string.Format(" exec [{0}].dbo.P_KqPhotoesDeal", db);
                        }
                        else if (TDM.DataFunction == "1" || TDM.DataFunction == "4")
                        {
                            sql_1 = " exec dbo.P_KqJLDeal";
                            sql_2 = " exec dbo.P_KqPhotoesDeal";
                        }
                        else
                        {
                            // Mode "0" and other values run only the _YKT procedure.
                            sql_1 = " exec dbo.P_KqJLDeal_YKT";
                            sql_2 = "";
                        }
                        //1、更新时间
                        DateTime lastRun = dicDB[db].dte;
                        dicDB[db].dte = DateTime.Now;
                        dicDB[db].update = false;
                        //2、执行处理记录
                        bool done = RunProcedure(sql_1, db);
                        // RunProcedure is called before && is evaluated, so the second procedure
                        // runs even after the first fails, and done is true only when both
                        // succeed.
                        if (sql_2 != "") done = RunProcedure(sql_2, db) && done;
                        if (!done)
                        {
                            // A failed procedure counts as no run: the last run's time comes back and the
                            // database stays due for the next tick.
                            dicDB[db].dte = lastRun;
                            dicDB[db].update = true;
                        }
                        else if (TDM.DataFunction != "0")
                        {
                            LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("【DealKqJl】数据库{0}处理考勤记录到正式表成功", db));
                        }
                    }
                }
                catch (Exception ex1)
                {
                    LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("【DealKqJl】数据库{0}处理考勤记录到正式表异常，异常信息如下：{1}",db, ex1.Message + ex1.StackTrace));
                }
            }   
        }

        /// <summary>
        /// Returns false instead of throwing, so timer_Elapsed can put the schedule back; the
        /// statement, database and error are logged.
        /// </summary>
        private static bool RunProcedure(string ProcedureName,string db)
        {
            try
            {
                DbHelperSQL.ExecuteSql(ProcedureName);
                return true;
            }
            catch (Exception ex)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("执行【{0}】数据库{1}处理考勤记录到正式表异常，异常信息如下：{2}", ProcedureName,db, ex.Message + ex.StackTrace));
                return false;
            }
        }
    }
}
