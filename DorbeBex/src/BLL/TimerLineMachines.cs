/*
 * Writes each device's last-contact time to its database's Machines table at most once per min
 * minutes instead of on every message. AddMacTime records devices in dicMac under MacTimeLoack and
 * flags one once min minutes have passed since its last write. UpdateConTime runs on a two-minute
 * timer started by OnStart, holds the same lock, writes CNTTimes for each flagged device and
 * clears its flag. A device whose write throws stays flagged and is retried on the next tick.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using DorbeBex.Model;
using DBUtility;
using DorbeBex;
using System.Configuration;

namespace DorbeBex.BLL
{
    public class TimerLineMachines
    {
        //时间差距
        private static int min = ConfigurationManager.AppSettings["MacTime"] == null ? 5 : int.Parse(ConfigurationManager.AppSettings["MacTime"]);
        private Timer timer = new Timer(2 * 60 * 1000);
        public static Dictionary<string, MacTimeInfo> dicMac = new Dictionary<string, MacTimeInfo>();

        //添加设备在线时间
        public static void AddMacTime(LTPCache _mac)
        {
            // Uses the local clock as the contact time.
            AddMacTime(_mac, DateTime.Now);
        }        

        //添加设备在线时间
        public static void AddMacTime(LTPCache _mac,DateTime dtCon)
        {
            try
            {
                lock (MacTimeLoack.objLock)
                {
                    if (dicMac.ContainsKey(_mac.machine_sn))
                    {
                        MacTimeInfo info = dicMac[_mac.machine_sn];
                        // With min 5 and a last write at 10:00, a contact at 10:04 leaves update
                        // false. A contact at 10:06 sets it true and stores the latest LTPCache,
                        // so the write uses its current DBName.
                        if (info.dte.AddMinutes(min) < dtCon)
                        {
                            dicMac[_mac.machine_sn].update = true;
                            dicMac[_mac.machine_sn].mac = _mac;
                        }
                        else
                        {
                            dicMac[_mac.machine_sn].update = false;
                        }
                    }
                    else
                    {
                        // A device seen for the first time is flagged at once.
                        dicMac.Add(_mac.machine_sn, new MacTimeInfo(_mac, dtCon, true));
                    }
                }
            }
            catch (Exception)
            {
                LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("【MacTime】设备：{0}更新设备时间异常", _mac.machine_sn));
            }
        }

        public void OnStart()
        {
            //创建一个定时器
            timer.Elapsed +=
                new ElapsedEventHandler(UpdateConTime);
            timer.AutoReset = true;
            //打开timer
            timer.Enabled = true;
        }       
        
        //判断设备是否在线
        private void UpdateConTime(object sender, System.Timers.ElapsedEventArgs e)
        {
            string sql = "";
            int num = 0;
            //记录哪些设备超时，但是没返回信号，下次会继续执行操作。                
            lock (MacTimeLoack.objLock)
            {
                foreach (string _sn in dicMac.Keys)
                {
                    try
                    {
                        MacTimeInfo mt = dicMac[_sn];
                        if (mt.update)
                        {
                            // The write uses the database server's GETDATE(), not the contact
                            // time, and skips rows marked Deleted; quotes in the serial are
                            // doubled.
                            sql = string.Format("UPDATE [{0}].dbo.Machines SET CNTTimes=GETDATE() WHERE machine_sn='{1}' AND Deleted=0", mt.mac.DBName, mt.mac.machine_sn.Replace("'", "''"));
                            DbHelperSQL.ExecuteSql(sql);
                            dicMac[_sn].update = false;
                            dicMac[_sn].dte = DateTime.Now;
                            // num limits the success log to the first device written in each tick,
                            // and only outside mode "0".
                            if (TDM.DataFunction != "0" && num == 0)
                            {
                                LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("【UpdateConTime】设备时间更新", mt.mac.DBName));
                            }
                            num++;
                        }
                    }
                    catch (Exception ex1)
                    {
                        LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("【UpdateConTime】设备：{0}更新设备时间异常，异常信息如下：{1}",_sn, ex1.Message + ex1.StackTrace));
                    }
                }                
            }
        }
    }
}
