/*
 * Queues log messages in a shared static list and drains it on a one-minute timer. Each entry goes
 * either to the database through AccessLog or to a daily text file in a Logs folder under the
 * application directory. Callers enqueue with the static WriteLog overloads under LockObject.
 * InitSysLog must run once to start the timer, whose handler calls the parameterless WriteLog. The
 * handler also resets the CacheHelper collections early each morning. An entry leaves the queue
 * once its write has been attempted, whether or not the write succeeded.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.IO;
using DBUtility;

namespace DorbeBex.BLL
{
    public class LogManage
    {
        /// <summary>
        /// 初始化记录日志任务
        /// </summary>
        public void InitSysLog()
        {
            // Interval is 60,000 ms. With AutoReset true the handler fires every minute until the
            // timer is disabled.
            System.Timers.Timer timer = new System.Timers.Timer(1000 * 60 * 1);
            timer.Elapsed += new ElapsedEventHandler(TheTimeoutWriteSysLog);
            timer.AutoReset = true;
            timer.Enabled = true;

        }

        /// <summary>
        /// 全局变量
        /// </summary>
        public static object LockObject = new object();
        public static bool Processing = false;
        public static List<LogMsg> listLog = new List<LogMsg>();

        /// <summary>
        /// ---定时写日志---
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        public void TheTimeoutWriteSysLog(object source, ElapsedEventArgs e)
        {
            // Reading the flag before taking the lock lets a tick skip while an earlier flush is
            // still running. The check is not atomic, so the lock is what actually keeps two
            // flushes apart.
            if (!LogManageLoack.Processing)
            {
                lock (LogManageLoack.objLock)
                {
                    LogManageLoack.Processing = true;
                    //凌晨一点 重新建立缓存
                    if (DateTime.Now.Hour == 1 && DateTime.Now.Minute < 5)
                    {
                        CacheHelper.CacheComID = new List<string>();
                        CacheHelper.CacheDictionary = new Dictionary<string, object>();
                    }
                    WriteLog();
                    LogManageLoack.Processing = false;
                }
            }
        }



        #region 记录日志

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="title"></param>
        /// <param name="strMsg"></param>
        public static void WriteLog(string title, string strMsg)
        {
            try
            {
                // The list is shared with the timer thread, which reads and removes entries. Every
                // access must hold LockObject.
                lock (LockObject)
                {
                    listLog.Add(new LogMsg(title, strMsg));
                }
            }
            catch (Exception e)
            {

            }
        }


        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="title"></param>
        /// <param name="strMsg"></param>
        public static void WriteLog(string title, string strMsg, string _dbName)
        {
            // Same as the two-argument overload, but the entry carries a database name. That name
            // sends it to the database branch of the flush.
            try
            {
                lock (LockObject)
                {
                    listLog.Add(new LogMsg(title, strMsg, _dbName));
                }
            }
            catch (Exception e)
            {

            }
        }
        #endregion

        public static void WriteLog()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;//获取当前目录
            // Only the entries present now are flushed, oldest first; anything queued during the
            // loop waits for the next tick.
            List<LogMsg> logs;
            lock (LockObject)
            {
                // A snapshot copy lets the slow database and file writes run outside the lock, so
                // producers are not blocked during I/O.
                logs = listLog.GetRange(0, listLog.Count);
            }
            int count = logs.Count;
            string title = "";
            string strMsg = "";
            string dbName = "";
            //只执行到list中原有的数量
            for (int i = 0; i < count; i++)
            {
                try
                {
                    System.DateTime currentTime = System.DateTime.Now;
                    title = logs[i].Title;
                    strMsg = logs[i].Content;
                    dbName = logs[i].dbName;
                    // An entry goes to the database when TDM.DataFunction is anything other than
                    // "0" or the entry has a non-empty database name. Otherwise it goes to the
                    // text file. Database entries are recorded under the 人脸识别HW log type with only
                    // the message and database name passed.
                    if (TDM.DataFunction != "0" || dbName != "")
                    {
                        //记录到数据库
                        AccessLog.Instance.AddModuleDoBySysServer(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("{0}", strMsg), dbName);
                    }
                    else
                    {
                        // File names are eight date digits from yyyyMMdd followed by _log.txt, so
                        // a new file starts each calendar day.
                        string path1 = currentTime.ToString("yyyyMMdd") + "_log.txt";
                        string path2 = path + "\\Logs\\" + path1;
                        if (!Directory.Exists(path + "\\Logs"))
                        {
                            Directory.CreateDirectory(path + "\\Logs");
                        }
                        if (!File.Exists(path2))
                        {
                            // Dispose releases the handle from File.Create so AppendText can open
                            // the same file.
                            File.Create(path2).Dispose();
                        }

                        using (StreamWriter sw = File.AppendText(path2))
                        {
                            // Each entry is a header line holding the title and the write time to
                            // the minute, followed by the message on the next line.
                            sw.WriteLine("/*-----" + title + "  " + currentTime.ToString("yyyy-MM-dd HH:mm") + "-------*/");
                            sw.WriteLine(strMsg);
                            sw.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Processing = false;
                }
                finally
                {
                    lock (LockObject)
                    {
                        // Runs whether the write succeeded or threw. Failed entries are therefore
                        // dropped, not retried. Removal is by reference to the snapshot item, so
                        // entries queued during the loop stay for the next tick.
                        listLog.Remove(logs[i]);
                    }
                }
            }
        }


        /// <summary>
        ///  【历史记录日志】记录日志
        /// </summary>
        /// <param name="title"></param>
        /// <param name="strMsg"></param>
        public static void WriteLog11(string title, string strMsg)
        {
            // Writes straight to the daily file on the caller's thread, without the queue or the
            // database branch. Every exception is swallowed.
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory;//获取当前目录
                string path1 = System.DateTime.Now.ToString("yyyyMMdd") + "_log.txt";
                string path2 = path + "\\Logs\\" + path1;
                if (!Directory.Exists(path + "\\Logs"))
                {
                    Directory.CreateDirectory(path + "\\Logs");
                }
                if (!File.Exists(path2))
                {
                    File.Create(path2).Dispose();
                }

                using (StreamWriter sw = File.AppendText(path2))//写入日志
                {
                    sw.WriteLine("/*-----" + title + "  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "-------*/");
                    sw.WriteLine(strMsg);
                    sw.Close();
                }
            }
            catch (System.Exception ex)
            {
            }
            finally
            {
            }
        }

    }

    /// <summary>
    /// 记录日志实体类
    /// </summary>
    [Serializable]
    public class LogMsg
    {
        private string _Title;
        private string _Content;
        /// <summary>
        /// Defaults to empty, so entries from the two-argument constructor are routed only by
        /// TDM.DataFunction.
        /// </summary>
        private string _dbName = "";

        public LogMsg(string _Title, string _Content)
        {
            this._Content = _Content;
            this._Title = _Title;
        }

        public LogMsg(string _Title, string _Content, string _dbName)
        {
            this._Content = _Content;
            this._Title = _Title;
            this._dbName = _dbName;
        }

        /// <summary>
        /// 数据库中的表名，记录日志时用到(增加参数因为多线程中处理数据库值不一样)
        /// </summary>
        public string dbName
        {
            get { return _dbName; }
            set { _dbName = value; }
        }


        /// <summary>
        /// 标题
        /// </summary>
        public string Title
        {
            get { return _Title; }
            set { _Title = value; }
        }

        /// <summary>
        /// 内容
        /// </summary>
        public string Content
        {
            get { return _Content; }
            set { _Content = value; }
        }
    }
}
