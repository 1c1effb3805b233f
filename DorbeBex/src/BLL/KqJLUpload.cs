/*
 * Turns face-recognition scan results from a device into attendance rows in SQL Server. Each AddJL
 * overload ends in the list overload. That overload first updates the device database's due flag
 * for TimerKqjlDeal, then checks each item in turn: a 60-second repeat filter (mode "0" only),
 * temperature cleanup, serial and time-window checks, an employee lookup and photo watermarking.
 * TDM.DataFunction then picks the write path. Mode "4" writes to unqualified tables, mode "3" fans
 * out by the device's devTypeUse list, and every other mode writes photo, visitor or raw rows into
 * mac.DBName. jlSpanTime is static and shared by all calls.
 */
using Mina.Core.Buffer;
using Mina.Core.Session;
using Mina.Filter.Codec;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DBUtility;
using DorbeBex.Model;

namespace DorbeBex.BLL
{
    /// <summary>
    /// All members are static, so the only state kept between calls is jlSpanTime.
    /// </summary>
    public class KqJLUpload
    {
        /// <summary>
        /// Holds, per "machine_sn_user_id" key, the time of the last scan that passed the repeat
        /// filter; it is read and written only when TDM.DataFunction is "0".
        /// </summary>
        public static Dictionary<string, DateTime> jlSpanTime = new Dictionary<string, DateTime>();
        //记录打卡记录
        public static void AddJL(LTPCache mac,int EmpID,string Shenfenzheng,string Name,string Kaoqinhao,string photoes,DateTime dtNow,string HRServerPhotoPath)
        {
            // Wraps one scan as a single-item list so it goes through the same checks as a device
            // batch. The temperature is empty, which the temperature step turns into "-1". sn is
            // the device's own serial, so the serial check below passes.
            List<AcceptLogsItem> list = new List<AcceptLogsItem>();
            list.Add(new AcceptLogsItem()
            {
                photo = "",
                photoes = photoes,
                recog_time = dtNow.ToString("yyyy-MM-dd HH:mm:ss"),
                recog_type = 1,
                sn = mac.machine_sn,
                temperature = "",
                user_id = Kaoqinhao
            });
            // Passes the caller's EmpID, Shenfenzheng and Name on; when EmpID is above zero, the
            // mode "0" employee lookup is skipped and these values are used for the watermark.
            AddJL(mac, list, EmpID, Shenfenzheng, Name, HRServerPhotoPath);

        }
        //记录打卡记录
        public static void AddJL(LTPCache mac, string Kaoqinhao, string photoes,DateTime checktime,string HRServerPhotoPath)
        {
            List<AcceptLogsItem> list = new List<AcceptLogsItem>();
            list.Add(new AcceptLogsItem()
            {
                photo = "",
                photoes = photoes,
                recog_time = checktime.ToString("yyyy-MM-dd HH:mm:ss"),
                recog_type = 1,
                sn = mac.machine_sn,
                temperature = "",
                user_id = Kaoqinhao
            });
            // EmpID -1 and empty identity strings mean the employee is unknown. Mode "0" then
            // looks it up with GetGongDiEmp and mode "3" with GetEmpID; modes "4", "1", "2" and
            // others keep -1.
            AddJL(mac, list,-1,"","", HRServerPhotoPath);

        }

        public static void AddJL(LTPCache mac, List<AcceptLogsItem> list, string SiteAndAttendance, string HRServerPhotoPath)
        {
            // Hands the batch on with EmpID -1 and empty identity, the same as the single-scan
            // overload without an employee.
            AddJL(mac,list,-1,"","",HRServerPhotoPath);
        }

        /// <summary>
        /// Processes the items one by one, and each write is its own ExecuteSql call, so nothing
        /// rolls back together. Only the repeat filter is wrapped in try/catch. An exception from a
        /// parse or a database write leaves this method, and the remaining items of the batch are
        /// not processed. AddDBTime runs before the loop, even for an empty list, so each batch
        /// refreshes the database's due flag for TimerKqjlDeal.
        /// </summary>
        public static void AddJL(LTPCache mac,List<AcceptLogsItem> list, int EmpID, string Shenfenzheng, string Name, string HRServerPhotoPath)
        {
            //首先，进行需求处理
            TimerKqjlDeal.AddDBTime(mac);

            //如果文件为空，则不再进行
            if (list.Count > 0)
            {
                // These hold per-item results but are declared outside the loop. serverPath and
                // CurrentfileName are cleared at the top of each item, so a record without a saved
                // photo writes an empty path and name, not the previous item's.
                string serverPath = "";
                string CurrentfileName = "";
                string CurrentfilePathName = "";
                // _Eid is set again for each item from EmpID, so one item's lookup result does not
                // carry over to the next item.
                int _Eid = -1;
                // _temperature is the value bound to the parameterized temperature columns; -1
                // marks a missing or rejected reading.
                decimal _temperature = -1.0M;

                // addKqLog keeps to one the raw or visitor rows written per item where several
                // branches could each write one; it is reset for each item below.
                bool addKqLog = false;
                string sql = "";
                string sql_1 = "";
                for (var i = 0; i < list.Count; i++)
                {
                    serverPath = "";
                    CurrentfileName = "";
                    AcceptLogsItem model = list[i];
                    // DateTime.Parse uses the current culture. The overloads above supply
                    // "yyyy-MM-dd HH:mm:ss". This parse is outside any try, so unparseable text
                    // ends the whole batch.
                    DateTime dtRe = DateTime.Parse(model.recog_time);
                    addKqLog = false;
                    //考虑是否过滤同一用户的短时间重复识别问题
                    //短时间内重复识别不入库
                    if (TDM.DataFunction == "0")
                    {
                        // Any error inside the repeat filter is logged and the item is kept, so
                        // the filter can drop items only by its time rule.
                        try
                        {
                            // Device serial ABC and user 1001 give the key "ABC_1001"; the same
                            // user on two devices is filtered separately.
                            string key = string.Format("{0}_{1}",mac.machine_sn, model.user_id);
                            //如果时间小于值，剔除不接收
                            //记录列表

                            if (jlSpanTime.ContainsKey(key))
                            {
                                DateTime dtNow = jlSpanTime[key];
                                // Only a scan later than the stored one is compared. An equal or
                                // earlier time, such as a resent or out-of-order item, passes
                                // through and leaves the stored time unchanged.
                                if(dtRe > dtNow)                                
                                {
                                    //相差时间
                                    double ltime=new TimeSpan(dtRe.Ticks - dtNow.Ticks).TotalSeconds;                                    
                                    //小于规定时间，则考虑不接收
                                    if (ltime < 60)
                                    {
                                        // Skipping without updating the stored time means the 60
                                        // seconds count from the last accepted scan. With 08:00:00
                                        // stored, scans at 08:00:45 and 08:00:59 are dropped, and
                                        // 08:01:05 is kept and becomes the new stored time.
                                        continue;
                                    }
                                    jlSpanTime[key] = dtRe;
                                }
                                
                            }
                            else
                            {
                                // The first scan seen for a device and user pair is kept and
                                // starts its window.
                                jlSpanTime.Add(key, dtRe);
                            }
                        }
                        catch (Exception mye)
                        {
                            //如果异常，则记录日志信息，但不剔除处理                            
                            LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("设备12秒钟短时间同个人重复识别排重异常，结果集user_id：{0}，recog_time：{1},sn:{2},DateTime.Now：{3}；异常信息如下:{4}", model.user_id, model.recog_time, model.sn, DateTime.Now.ToString("yyyy-MM-dd HH:mm"), mye.Message), mac.DBName);
                        }  
                    }
                    //对体温数据进行处理
                    if (string.IsNullOrEmpty(model.temperature) || !decimal.TryParse(model.temperature, out _temperature))
                    {
                        //表示为空，数据无效
                        model.temperature = "-1";
                        // A missing or unparseable reading becomes the text "-1" and the number
                        // -1, so both carry the same marker into the text-built and the
                        // parameterized SQL below.
                        _temperature = -1.0M;
                    }
                    else
                    {
                        //如果小于34度的体温，都认为是假的，无效的
                        if (_temperature <= 34)
                        {
                            // Readings at or below 34 are rejected the same way: "33.9" and "34"
                            // become -1, while "34.1" is kept.
                            model.temperature = "-1";
                            _temperature = -1.0M;
                        }
                    }
                    //2020-02-24 加入对未知情况下设备sn和mac.machine_sn的不一致情况的容错处理
                    if (model.sn != mac.machine_sn)
                    {
                        // A record whose serial differs from the connected device is only logged;
                        // nothing is written for it and the loop moves to the next item.
                        LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("接受设备识别结果repsonsedata.sn：{0}，model.sn：{1},mac.machine_sn:{2}", mac.machine_sn, model.sn, mac.machine_sn), mac.DBName);
                    }
                    else
                    {
                        //判断记录时间是否违法
                        if (dtRe < DateTime.Now.AddMonths(-6) || dtRe > DateTime.Now.AddMinutes(15))
                        {
                            // The accepted window runs from six months before the local clock up
                            // to 15 minutes after it. A scan stamped 20 minutes ahead is logged
                            // and dropped; one 10 minutes ahead is kept.
                            LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), string.Format("设备识别记录时间异常，结果集user_id：{0}，recog_time：{1},sn:{2},DateTime.Now：{3}", model.user_id, model.recog_time, model.sn, DateTime.Now.ToString("yyyy-MM-dd HH:mm")), mac.DBName);
                        }
                        else
                        {
                            //判断考勤人员是否有效
                            //1、从系统中获取人员信息
                            if (EmpID > 0)
                            {
                                // A caller EmpID above zero is used as is; zero or a negative
                                // value is set to -1, which the mode "0" lookup tests for.
                                _Eid = EmpID;
                            }
                            else
                                _Eid = -1;
                            // A new GUID for each item is passed to the watermark helper, so two
                            // items with the same user and time still get different values.
                            string guid = System.Guid.NewGuid().ToString();
                            // Only mode "0" resolves the employee with EmpInfo.GetGongDiEmp, which
                            // fills _Eid, Shenfenzheng and Name by ref, and watermarks with
                            // identity number and name. Other modes watermark with the user id
                            // alone.
                            if (TDM.DataFunction == "0")
                            {
                                //处理人员id
                                if (_Eid == -1)
                                    EmpInfo.GetGongDiEmp(mac.DeptID, model.user_id, ref _Eid, ref Shenfenzheng, ref Name);

                                //图片保存地址                                        
                                if (model.photoes != "" && TDM.DataFunction == "0")
                                {
                                    //只有工地考勤需要该逻辑，其他项目不需要添加水印
                                    string filepath = DBUtilityHW.Util.Base64GenImagePath_Watermark(Shenfenzheng, Name, model.photoes, guid, model.recog_time, mac.inout.ToString());
                                    // A non-empty result replaces model.photoes, so the branches
                                    // below pass that returned value, not the device's original
                                    // string, to Base64StringToImage; an empty result keeps the
                                    // original.
                                    if (filepath != "")
                                        model.photoes = filepath;
                                }
                            }
                            else
                            {
                                // Outside mode "0" the watermark text is the user id with an empty
                                // name.
                                if (model.photoes != "")
                                {
                                    string filepath = DBUtilityHW.Util.Base64GenImagePath_Watermark(model.user_id, "", model.photoes, guid, model.recog_time, mac.inout.ToString());
                                    if (filepath != "")
                                        model.photoes = filepath;
                                }
                            }
                            // The mode picks the write path. "4" writes unqualified tables in the
                            // connection's database; "3" writes mac.DBName tables chosen per
                            // device type; any other value writes mac.DBName tables split between
                            // visitors and employees.
                            switch (TDM.DataFunction)
                            {
                                case "4":
                                    // Mode "4" writes a photo row and maybe a temperature row only
                                    // when a photo was given and saved; the raw record below is
                                    // written in either case.
                                    if (model.photoes != "")
                                    {
                                        // Placeholder {5} fills the DeptID column with mac.Area,
                                        // and flag is always 0.
                                        sql = @"INSERT INTO [kqphotoes_temp]([badgenumber] ,[checktime] ,[photopath],[photoname],[machine_sn],[flag],[webip],[DeptID])   VALUES('{0}','{1}' ,'{2}','{3}','{4}',0,'127.0.0.1',{5})";
                                        // TrimEnd followed by one backslash leaves exactly one
                                        // separator, whatever the setting ends with: "Photos\" and
                                        // "Photos" both become "Photos\" followed by the scan day
                                        // as yyyyMMdd.
                                        serverPath = HRServerPhotoPath.TrimEnd('\\');
                                        serverPath = serverPath + "\\" + dtRe.ToString("yyyyMMdd");
                                        // The name is DeptID, scan time to the millisecond and
                                        // user id. DeptID 12, a scan at 08:15:30.250 and user 1001
                                        // give "12-yyyyMMdd081530250-1001.JPEG", with yyyyMMdd the
                                        // scan day.
                                        CurrentfileName = mac.DeptID + "-" + dtRe.ToString("yyyyMMddHHmmssfff") + "-" + model.user_id + ".JPEG";
                                        CurrentfilePathName = serverPath + "\\" + CurrentfileName;
                                        //生成本地图片
                                        if (DBUtility.Util.Base64StringToImage(model.photoes, serverPath, CurrentfilePathName) != null)
                                        {
                                            // Only reached when Base64StringToImage returns
                                            // non-null; otherwise neither the photo row nor the
                                            // temperature row is written for this item. recog_time
                                            // goes in as the device sent it, and the text fields
                                            // pass through SqlStr.
                                            sql = string.Format(
                                                sql,
                                                SqlStr(model.user_id),
                                                model.recog_time,
                                                SqlStr(serverPath),
                                                SqlStr(CurrentfileName),
                                                SqlStr(model.sn),
                                                mac.Area
                                            );
                                            //写考勤记录图片
                                            DBUtility.DbHelperSQL.ExecuteSql(sql);
                                            // In mode "4", _Eid comes only from the caller's
                                            // EmpID, so a temperature row needs a caller EmpID
                                            // above zero. Readings rewritten to "-1" above also
                                            // parse here and are stored as -1.
                                            if (!string.IsNullOrEmpty(model.temperature) && decimal.TryParse(model.temperature, out _temperature) && _Eid > 0)
                                            {
                                                //入库人体温记录
                                                sql_1 = @"IF NOT EXISTS(SELECT 8 FROM KqTemperature WHERE EmpID={0} AND checktime='{4}')
                                                begin
                                                INSERT INTO KqTemperature( EmpID, MachineID, Area, Temperature, checktime, photopath, photoname, EveryDay)
                                                VALUES({0},{1},{2},{3},'{4}','{5}','{6}',{7})
                                                end";
                                                // The IF NOT EXISTS guard on EmpID and checktime
                                                // stops a resent scan from adding a second
                                                // temperature row. EveryDay gets the scan day as an
                                                // unquoted yyyyMMdd number.
                                                sql = string.Format(
                                                    sql_1,
                                                    _Eid,
                                                    mac.ID,
                                                    mac.Area,
                                                    model.temperature,
                                                    model.recog_time,
                                                    SqlStr(serverPath),
                                                    SqlStr(CurrentfileName),
                                                    dtRe.ToString("yyyyMMdd")
                                                );
                                                DBUtility.DbHelperSQL.ExecuteSql(sql);
                                            }
                                        }
                                    }

                                    //最后写原始考勤记录，防止上面的语句异常 
                                    sql = @"IF NOT EXISTS(SELECT 8 FROM KqJLLS1Days WHERE BadgeNumber=@BadgeNumber AND CheckTime=@CheckTime AND AreaID=@AreaID)
                                     begin
                                    insert into [KqJLLS_temp] (BadgeNumber,CheckTime,CheckType,NerifyCode,MachineID,AreaID,machine_sn,cardid,door,inout,DeptID,Sensorid)
                                    values (@BadgeNumber,@CheckTime,0,4,@MachineID,@AreaID,@machine_sn,@cardid,@door,@inout,@AreaID,@Sensorid)
                                    end";
                                    // The duplicate check reads KqJLLS1Days, but the insert goes
                                    // to KqJLLS_temp. A resent scan is only blocked once it shows
                                    // up in KqJLLS1Days. Area fills both AreaID and DeptID.
                                    // This runs even when the photo or temperature write was
                                    // skipped, so the raw record is not lost.
                                    DBUtility.DbHelperSQL.ExecuteSql(sql,
                                        new SqlParameter("@BadgeNumber", model.user_id),
                                        new SqlParameter("@CheckTime", dtRe),
                                        new SqlParameter("@MachineID", mac.ID),
                                        new SqlParameter("@AreaID", mac.Area),
                                        new SqlParameter("@machine_sn", mac.machine_sn),
                                        new SqlParameter("@cardid", ""),
                                        new SqlParameter("@door", "0"),
                                        new SqlParameter("@inout", mac.inout),
                                        new SqlParameter("@Sensorid", mac.devTypeUse));
                                    break;
                                case "3":
                                    // GetDBEmpList(mac) runs first, then GetEmpID resolves the
                                    // user id; the result replaces the caller's EmpID for this
                                    // item and feeds the EmpID columns below.
                                    EmpInfo.GetDBEmpList(mac);
                                    _Eid = EmpInfo.GetEmpID(mac, model.user_id);
                                    if (!string.IsNullOrEmpty(model.photoes))
                                    {
                                        sql = "INSERT INTO [" + mac.DBName + "].dbo.[kqphotoes_temp]([badgenumber] ,[checktime] ,[photopath],[photoname],[machine_sn],[flag],[webip],temperature)  \r\n                                            VALUES('{0}','{1}' ,'{2}','{3}','{4}',0,'127.0.0.1',{5})";
                                        // Photos go under a folder for mac.CustomCode and then the
                                        // scan day, below HRServerPhotoPath with its trailing
                                        // backslashes trimmed.
                                        serverPath = HRServerPhotoPath.TrimEnd('\\') + "\\" + mac.CustomCode + "\\" + dtRe.ToString("yyyyMMdd");
                                        // The name mixes the scan time (HHmmss) with the current
                                        // time to the millisecond, so saving the same scan twice
                                        // gives two names. DBName "K1", a scan at 08:15:30 and
                                        // user 1001 give "K1-081530-" plus the current
                                        // yyyyMMddHHmmssfff plus "-1001.JPEG".
                                        CurrentfileName = mac.DBName + "-" + dtRe.ToString("HHmmss") + "-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + model.user_id + ".JPEG";
                                        CurrentfilePathName = serverPath + "\\" + CurrentfileName;
                                        //生成本地图片
                                        if (DBUtility.Util.Base64StringToImage(model.photoes, serverPath, CurrentfilePathName) != null)
                                        {
                                            // model.temperature fills {5} unquoted; it is "-1"
                                            // when the reading was missing or rejected.
                                            sql = string.Format(
                                                sql,
                                                SqlStr(model.user_id),
                                                model.recog_time,
                                                SqlStr(serverPath),
                                                SqlStr(CurrentfileName),
                                                SqlStr(model.sn),
                                                model.temperature
                                            );
                                            //写考勤记录图片
                                            DBUtility.DbHelperSQL.ExecuteSql(sql);
                                        }
                                        else
                                        {
                                            // No photo file was made, so the raw record names none.
                                            serverPath = "";
                                            CurrentfileName = "";
                                        }
                                    }

                                    // Only device types "5" and "0" set or test addKqLog, so
                                    // whichever of them comes first in devTypeUse writes the
                                    // single KqJLLS_temp row for this item.
                                    addKqLog = false;
                                    // devTypeUse is a comma list, and each entry runs its own
                                    // case. For example, "0,1" writes a raw attendance row and a
                                    // door record. Entries are compared exactly, so " 1" with a
                                    // space matches no case and is skipped.
                                    string[] devUserType = mac.devTypeUse.Split(',');
                                    for (var j = 0; j < devUserType.Length; j++)
                                    {
                                        //多类型
                                        switch (devUserType[j])
                                        {
                                            // Type "4" writes an SSRoomKqJl row with the resolved
                                            // employee id and the device direction. Types "4", "3"
                                            // and "1" keep no flag, so listing one twice writes it
                                            // twice.
                                            case "4":
                                                sql_1 = "INSERT INTO [" + mac.DBName + "].dbo.SSRoomKqJl ( badgenumber,checktime,checktype,machine_sn ,machineID,AreaID,empid,inout)VALUES(\r\n '{0}','{1}',4,'{2}', '{3}', '{4}',{5},{6})";
                                                sql_1 = string.Format(
                                                    sql_1,
                                                    SqlStr(model.user_id),
                                                    model.recog_time,
                                                    SqlStr(model.sn),
                                                    mac.ID,
                                                    mac.Area,
                                                    _Eid,
                                                    mac.inout);
                                                DBUtility.DbHelperSQL.ExecuteSql(sql_1);
                                                break;
                                            //集会记录
                                            case "3":
                                                // Type "3" writes a meeting attendance row with flag
                                                // 0, with every value passed as a parameter.
                                                sql_1 = "insert into  [" + mac.DBName + "].dbo.MeetingAttenJL (badgenumber,checktime,checktype,machine_sn,MachineID,AreaID,flag,inout,EmpID)  VALUES(@badgenumber,@checktime,4,@machine_sn,@MachineID,@AreaID,0,@inout,@EmpID)";
                                                DBUtility.DbHelperSQL.ExecuteSql(sql_1,
                                                    new SqlParameter("@badgenumber", model.user_id),
                                                    new SqlParameter("@checktime", dtRe),
                                                    new SqlParameter("@machine_sn", mac.machine_sn),
                                                    new SqlParameter("@MachineID", mac.ID),
                                                    new SqlParameter("@AreaID", mac.Area),
                                                    new SqlParameter("@inout", mac.inout),
                                                    new SqlParameter("@EmpID", _Eid));
                                                break;
                                            //体温记录（体温他与原始记录是一个表，做了合并处理）
                                            case "5":
                                                //原始记录                            
                                                if (!addKqLog)
                                                {
                                                    // Type "5" writes the raw row with the temperature
                                                    // but no photo columns. With "5,0" this is the row
                                                    // kept, and "0" then only does its InSchool update.
                                                    sql = "insert into [" + mac.DBName + "].dbo.[KqJLLS_temp] (BadgeNumber,CheckTime,CheckType,NerifyCode,MachineID,AreaID,machine_sn,flag,everyday,temperature)\r\n                                values (@BadgeNumber,@CheckTime,0,4,@MachineID,@AreaID,@machine_sn,0,@everyday,@temperature)";
                                                    DBUtility.DbHelperSQL.ExecuteSql(sql,
                                                        new SqlParameter("@BadgeNumber", model.user_id),
                                                        new SqlParameter("@CheckTime", dtRe),
                                                        new SqlParameter("@MachineID", mac.ID),
                                                        new SqlParameter("@AreaID", mac.Area),
                                                        new SqlParameter("@machine_sn", mac.machine_sn),
                                                        new SqlParameter("@everyday", dtRe.ToString("yyyyMMdd")),
                                                        new SqlParameter("@temperature", _temperature));
                                                    addKqLog = true;
                                                }
                                                break;
                                            //如果是普通类型，然后图片不为空，则入库考勤记录表
                                            case "0":
                                                //原始记录                            
                                                if (!addKqLog)
                                                {
                                                    //记录原始表
                                                    sql = "insert into [" + mac.DBName + "].dbo.[KqJLLS_temp] (BadgeNumber,CheckTime,CheckType,NerifyCode,MachineID,AreaID,machine_sn,flag,everyday,photopath,photoname,temperature)\r\n                                                    values (@BadgeNumber,@CheckTime,0,4,@MachineID,@AreaID,@machine_sn,0,@everyday,@photopath,@photoname,@temperature)";
                                                    // The statement is logged before it runs, so a
                                                    // failed insert can be traced.
                                                    LogManage.WriteLog(Model.AccessLog.AllLogType.人脸识别HW.ToString(), sql);
                                                    // Type "0" writes the raw row with photo path and
                                                    // name, which are empty when no photo was given or
                                                    // saving failed. With "0,5" this row is kept and "5"
                                                    // writes nothing.
                                                    DBUtility.DbHelperSQL.ExecuteSql(sql,
                                                        new SqlParameter("@BadgeNumber", model.user_id),
                                                        new SqlParameter("@CheckTime", dtRe),
                                                        new SqlParameter("@MachineID", mac.ID),
                                                        new SqlParameter("@AreaID", mac.Area),
                                                        new SqlParameter("@machine_sn", mac.machine_sn),
                                                        new SqlParameter("@everyday", dtRe.ToString("yyyyMMdd")),
                                                        new SqlParameter("@photopath", serverPath),
                                                        new SqlParameter("@photoname", CurrentfileName),
                                                        new SqlParameter("@temperature", _temperature));
                                                    addKqLog = true;
                                                }
                                                //处理校园离开进入状态
                                                if (mac.InSchool.Equals(1))
                                                {
                                                    // With InSchool set to 1, the employee's inout and
                                                    // lasttime take this device's direction and scan
                                                    // time. The lasttime condition keeps an older record
                                                    // that arrives late from overwriting a newer state.
                                                    sql_1 = string.Format("UPDATE [" + mac.DBName + "].dbo.EmpInfo SET inout='{0}',lasttime='{1}' WHERE Kaoqinhao='{2}' and lasttime<'{1}'", mac.inout, model.recog_time, SqlStr(model.user_id));
                                                    DBUtility.DbHelperSQL.ExecuteSql(sql_1);
                                                }
                                                break;
                                            //门卡记录
                                            case "1":
                                                //原始记录入库
                                                //记录考勤原始记录表
                                                sql_1 = "INSERT INTO [" + mac.DBName + "].dbo.wmMjjl(checktime,type,DevSN,badgenumber,FromTable,EmpID,InOut)VALUES ( @checktime,4,@DevSN,@badgenumber,@FromTable,@EmpID,@InOut)";
                                                // Type "1" writes a door record tagged FromTable
                                                // "Machines". It ignores addKqLog, so it is added
                                                // alongside any raw row.
                                                DBUtility.DbHelperSQL.ExecuteSql(sql_1,
                                                    new SqlParameter("@checktime", dtRe),
                                                    new SqlParameter("@DevSN", mac.machine_sn),
                                                    new SqlParameter("@badgenumber", model.user_id),
                                                    new SqlParameter("@FromTable", "Machines"),
                                                    new SqlParameter("@EmpID", _Eid),
                                                    new SqlParameter("@InOut", mac.inout));
                                                if (mac.InSchool.Equals(1))
                                                {
                                                    // Same guarded in/out update as for type "0", so a
                                                    // device listing both "0" and "1" runs it twice with
                                                    // identical values.
                                                    sql_1 = string.Format("UPDATE [" + mac.DBName + "].dbo.EmpInfo SET inout='{0}',lasttime='{1}' WHERE Kaoqinhao='{2}'  and lasttime<'{1}'", mac.inout, model.recog_time, SqlStr(model.user_id));
                                                    DBUtility.DbHelperSQL.ExecuteSql(sql_1);
                                                }
                                                break;
                                        }
                                    }
                                    break;
                                default:
                                    // Every mode other than "3" and "4" lands here, including "0",
                                    // which alone has run the repeat filter and GetGongDiEmp
                                    // lookup.
                                    if (model.photoes != "")
                                    {
                                        // Mode "2" adds the mac.CustomCode folder as mode "3"
                                        // does; other modes put the day folder directly under
                                        // HRServerPhotoPath.
                                        if (TDM.DataFunction == "2")
                                            serverPath = HRServerPhotoPath.TrimEnd('\\') + "\\" + mac.CustomCode + "\\" + dtRe.ToString("yyyyMMdd");
                                        else
                                            serverPath = HRServerPhotoPath.TrimEnd('\\') + "\\" + dtRe.ToString("yyyyMMdd");
                                        // The name pattern matches mode "4" but starts with
                                        // DBName: DBName-yyyyMMddHHmmssfff-user_id.JPEG.
                                        CurrentfileName = mac.DBName + "-" + dtRe.ToString("yyyyMMddHHmmssfff") + "-" + model.user_id + ".JPEG";
                                        CurrentfilePathName = serverPath + "\\" + CurrentfileName;
                                        //生成本地图片
                                        if (DBUtility.Util.Base64StringToImage(model.photoes, serverPath, CurrentfilePathName) != null)
                                        {
                                            // A user id containing "FK" anywhere is handled as a
                                            // visitor and goes to FKEmpInOut instead of the
                                            // attendance tables.
                                            if (model.user_id.IndexOf("FK") >= 0)
                                            {
                                                //访客出入记录
                                                sql = "IF NOT exists(SELECT 8 FROM [" + mac.DBName + "].dbo.[FKEmpInOut] WHERE Kaoqinhao='{5}' AND Checktime='{0}')\r\n                                                begin\r\n                                                    INSERT INTO [" + mac.DBName + "].dbo.FKEmpInOut(Checktime, Photopath, Photoname, EveryDay, MachineID, Kaoqinhao,  temperature)\r\n                                                    VALUES('{0}','{1}','{2}',{3},{4},'{5}',{6})\r\n                                                end";
                                                // The IF NOT EXISTS guard on Kaoqinhao and Checktime
                                                // stops a resent visitor scan from adding a second
                                                // row; EveryDay, MachineID and temperature go in
                                                // unquoted.
                                                sql_1 = string.Format(
                                                    sql,
                                                    model.recog_time,
                                                    SqlStr(serverPath),
                                                    SqlStr(CurrentfileName),
                                                    dtRe.ToString("yyyyMMdd"),
                                                    mac.ID,
                                                    SqlStr(model.user_id),
                                                    model.temperature
                                                    );
                                                DBUtility.DbHelperSQL.ExecuteSql(sql_1);
                                                // Marks the visitor row as written, so the photoless
                                                // visitor insert below is skipped.
                                                addKqLog = true;
                                            }
                                            else
                                            {
                                                // An employee with a saved photo gets a photo row
                                                // here and the raw row further down.
                                                sql = "INSERT INTO [" + mac.DBName + "].dbo.[kqphotoes_temp]([badgenumber] ,[checktime] ,[photopath],[photoname],[machine_sn],[flag],[webip],temperature)  \r\n                                            VALUES('{0}','{1}' ,'{2}','{3}','{4}',0,'127.0.0.1',{5})";
                                                sql_1 = string.Format(
                                                    sql,
                                                    SqlStr(model.user_id),
                                                    model.recog_time,
                                                    SqlStr(serverPath),
                                                    SqlStr(CurrentfileName),
                                                    SqlStr(model.sn),
                                                    model.temperature
                                                    );
                                                //写考勤记录图片
                                                DBUtility.DbHelperSQL.ExecuteSql(sql_1);
                                            }
                                        }
                                        else
                                        {
                                            // No photo file was made, so the raw record names none.
                                            serverPath = "";
                                            CurrentfileName = "";
                                        }
                                    }
                                    // A visitor gets a photoless FKEmpInOut row only when none was
                                    // written above, which covers a missing photo and a failed
                                    // save alike.
                                    if (model.user_id.IndexOf("FK") >= 0)
                                    {
                                        //访客出入记录（无图片）
                                        if (!addKqLog)
                                        {
                                            sql = "IF NOT exists(SELECT 8 FROM [" + mac.DBName + "].dbo.[FKEmpInOut] WHERE Kaoqinhao='{5}' AND Checktime='{0}')\r\n                                             begin\r\n                                                INSERT INTO [" + mac.DBName + "].dbo.FKEmpInOut(Checktime, Photopath, Photoname, EveryDay, MachineID, Kaoqinhao,  temperature)\r\n                                                VALUES('{0}','{1}','{2}',{3},{4},'{5}',{6})\r\n                                            end";
                                            sql_1 = string.Format(
                                                sql,
                                                model.recog_time,
                                                "",
                                                "",
                                                dtRe.ToString("yyyyMMdd"),
                                                mac.ID,
                                                SqlStr(model.user_id),
                                                model.temperature
                                                );
                                            DBUtility.DbHelperSQL.ExecuteSql(sql_1);
                                            addKqLog = true;
                                        }
                                    }
                                    else
                                    {
                                        //原始记录
                                        sql = "insert into[" + mac.DBName + "].dbo.[KqJLLS_temp] (BadgeNumber,CheckTime,CheckType,NerifyCode,MachineID,AreaID,machine_sn,temperature, Photopath, Photoname)\r\n                                values (@BadgeNumber,@CheckTime,0,4,@MachineID,@AreaID,@machine_sn,@temperature,@Photopath,@Photoname)";
                                        // Each non-visitor item that reaches this point gets one
                                        // raw row here, with the photo path and name set above or
                                        // left empty.
                                        DBUtility.DbHelperSQL.ExecuteSql(sql,
                                            new SqlParameter("@BadgeNumber", model.user_id),
                                            new SqlParameter("@CheckTime", dtRe),
                                            new SqlParameter("@MachineID", mac.ID),
                                            new SqlParameter("@AreaID", mac.Area),
                                            new SqlParameter("@machine_sn", mac.machine_sn),
                                            new SqlParameter("@temperature", _temperature),
                                            new SqlParameter("@Photopath", serverPath),
                                            new SqlParameter("@Photoname", CurrentfileName));
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
        }

        //SQL字符串值转义
        private static string SqlStr(string value)
        {
            // Doubles each single quote so the value fits inside a quoted SQL literal: "O'Neil"
            // becomes "O''Neil". Null stays null, which string.Format then inserts as empty text.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
