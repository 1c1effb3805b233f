/*
 * Runs as a Windows service, or as a test window when the isTest setting is true, that bridges
 * attendance and access devices to a SQL Server database. OnStart opens a TCP server and the
 * device service, and starts a five-minute watchdog that stops the service when the device-contact
 * timestamp in TDM goes stale. TProcessTcpMessage turns device JSON into database work:
 * processRecord stores recognition records, processGetRequest turns the oldest pending command row
 * into a reply, and processReturn writes the device's result back to a command row chosen by id.
 * TDM holds the state they share, chiefly DataFunction, which picks between two table schemas, and
 * UdpTime.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.ServiceProcess;
using System.Text;
using System.Configuration;
using System.Windows.Forms;
using System.Runtime.Serialization;

using System.Net.Sockets;

using DorbeBex.BLL;
using Com.FirstSolver.Splash;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorbeBex
{
    /// <summary>
    /// Payload of a SetEmployee reply that pushes one person to a device. The defaults on result,
    /// command, face_data and userType apply unless a caller overwrites them; processGetRequest
    /// sets every field except face_data.
    /// </summary>
    [DataContract()]
    class ServerReturnParamTpm
    {
        [DataMember]
        public string name;
        [DataMember]
        public string id;
        [DataMember]
        public string idcardjpg;
        [DataMember]
        public string capturejpg;
        [DataMember]
        public string job_num;
        [DataMember]
        public string icCard;
        [DataMember]
        public int recogPermission;

        /// <summary>
        /// Stays "success" unless changed, so a freshly built instance already reads as a
        /// successful reply.
        /// </summary>
        [DataMember]
        public string result = "success";
        [DataMember]
        public string command = "SetEmployee";
        [DataMember]
        public string[] face_data = new string[] { };
        [DataMember]
        public string userType = "1";//用户类型：1：普通用户，2：管理员，3：说单用户，4：访客

    }

    /// <summary>
    /// Reply shape with a RETURN tag and a nested PARAM holding result, reason and command,
    /// matching the RETURN/PARAM layout of the other device messages.
    /// </summary>
    [DataContract()]
    public class REPLY_HEARTBEAT_TYPE
    {
        [DataMember()]
        public string RETURN;
        [DataMember()]
        public PARAM_REPLY_HEARTBEAT_TYPE PARAM;
        public REPLY_HEARTBEAT_TYPE()
        {

        }

    }

    [DataContract()]
    public class PARAM_REPLY_HEARTBEAT_TYPE
    {
        [DataMember()]
        public string result;
        [DataMember()]
        public string reason;
        [DataMember()]
        public string command;
        public PARAM_REPLY_HEARTBEAT_TYPE()
        {

        }

    }

    /// <summary>
    /// Outer wrapper for a SetEmployee reply: RETURN names the request being answered and PARAM
    /// carries the person data, giving the same RETURN/PARAM layout as the hand-built reply
    /// strings.
    /// </summary>
    [DataContract()]
    class ServerReturnTpm
    {
        [DataMember()]
        public string RETURN;
        [DataMember()]
        public ServerReturnParamTpm PARAM;

        public ServerReturnTpm(ServerReturnParamTpm PARAM, string RETURN)
        {
            this.PARAM = PARAM;
            this.RETURN = RETURN;
        }
    }


    /// <summary>
    /// Service host: OnStart brings up the listeners and the watchdog timer, and OnStop shuts down
    /// the device service through IntDevServe.RunEnd.
    /// </summary>
    public class Service1 : ServiceBase
    {
        public Service1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Startup order is TCP server first, then the device model, then running it, and only then
        /// the watchdog. A failure anywhere skips the timer.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                HWTcpServer hwTCPServer = new HWTcpServer();
                hwTCPServer.open();
                IntDevServe.IntDevServeMo();
                IntDevServe.Run(IntDevServe.moCurr);

                // 300000 ms is 5 minutes; with AutoReset true, TheTimeoutUdp runs on every
                // interval until the process ends.
                System.Timers.Timer aTimer = new System.Timers.Timer(300000);  //Set the Interval to 5  minutes.
                aTimer.Elapsed += new System.Timers.ElapsedEventHandler(TheTimeoutUdp);
                aTimer.AutoReset = true;
                aTimer.Enabled = true;

            }
            catch (System.Exception ex)
            {
                // Undoes whatever IntDevServe started before the failure, so a partial start does
                // not leave it running.
                IntDevServe.RunEnd(IntDevServe.moCurr);
                LogManage.WriteLog11("服务启动异常", "服务启动OnStart:" + ex.Message + ex.StackTrace);

                // Only a port conflict is rethrown, recognised either by the localized socket
                // message text or by the socket error code. Any other exception is logged and
                // swallowed, so the service still reports itself as started.
                if (ex.Message.IndexOf("通常每个套接字地址") >= 0 || (ex is SocketException && ((SocketException)ex).SocketErrorCode == SocketError.AddressAlreadyInUse))
                {
                    throw;//端口被占用：启动中的服务无法用StopSelf停止，抛出异常使启动失败
                }
            }

        }

        /// <summary>
        /// Stops the service registered under "DorbeBex" through the Service Control Manager. The
        /// stop request is sent only when that service is currently Running; in any other state
        /// this does nothing.
        /// </summary>
        public void StopSelf()
        {
            ServiceController sc = new ServiceController("DorbeBex");
            //判断服务的状态
            if (sc.Status.Equals(ServiceControllerStatus.Running))
            {
                sc.Stop();
                sc.Refresh();
            }

        }

        /// <summary>
        /// Watchdog tick. It does something only when the year in TDM.UdpTime is later than the
        /// current year. In that case it reruns the device service and, if UdpTime is more than 10
        /// minutes behind the clock, stops the service. Exceptions are swallowed so a failed tick
        /// does not end the timer.
        /// </summary>
        public void TheTimeoutUdp(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                DateTime dbTime = TDM.UdpTime;
                if (TDM.UdpTime.Year > DateTime.Now.Year)
                {
                    IntDevServe.Run(IntDevServe.moCurr);

                    // Elapsed time since the last UdpTime stamp, in ticks converted to minutes.
                    // For example, a stamp 12 minutes old gives 12.0, which exceeds 10 and
                    // triggers the stop.
                    TimeSpan TS = new TimeSpan(DateTime.Now.Ticks - TDM.UdpTime.Ticks);
                    double diffMinutes = TS.TotalMinutes;

                    if (diffMinutes > 10)
                    {
                        LogManage.WriteLog("服务启动udp检测异常", "服务启动udp检测异常，将停止服务");
                        StopSelf();
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Mirrors the cleanup used when OnStart fails. The TCP server object is not touched here.
        /// </summary>
        protected override void OnStop()
        {
            IntDevServe.RunEnd(IntDevServe.moCurr);

        }
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Standard designer disposal: releases the components container only on an explicit
        /// dispose, then lets ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }

    /// <summary>
    /// Entry point. The isTest app setting decides whether the program runs as a Windows service or
    /// as an interactive window.
    /// </summary>
    static class Program
    {
        /// <summary>
        ///应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            // A missing isTest key means false. A value that bool.Parse cannot read, such as
            // "yes", throws and ends the program before anything starts.
            bool isTest = ConfigurationManager.AppSettings["isTest"] == null ? false : bool.Parse(ConfigurationManager.AppSettings["isTest"]);

            // Test mode runs Form1 on a WinForms message loop instead of registering with the
            // Service Control Manager, so the process can be started directly.
            if (isTest)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
            else
            {
                // Service mode hands Service1 to ServiceBase.Run, which blocks until the service
                // stops and must be called from a process started by the Service Control Manager.
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
            { 
                new Service1() 
            };
                ServiceBase.Run(ServicesToRun); 
            }
        }
            

    }

    /// <summary>
    /// Process-wide static state shared by the service, the watchdog and the message handlers, plus
    /// a helper that opens database connections.
    /// </summary>
    public class TDM
    {
        public static readonly object Lock = new object();
        /// <summary>
        /// Starts at year 2000, earlier than any real clock, so it acts as a "never stamped" value
        /// until SetTcpTime runs.
        /// </summary>
        public static DateTime UdpTime = new DateTime(2000, 1, 1);
        /// <summary>
        /// Schema selector read throughout TProcessTcpMessage. "0" selects the
        /// Opercomm/kqjl_temp-style tables, and any other value selects the MachineOpercomm-style
        /// tables; "4" also changes how MachineEmp rows are written in processReturn.
        /// </summary>
        public static string DataFunction;
        public static string HRServerPhotoPath;
        public static string WebRootPath;

        /// <summary>
        /// Records the current local time as the last device contact; TheTimeoutUdp measures
        /// staleness from this value.
        /// </summary>
        public static void SetTcpTime()
        {
            try
            {
                UdpTime = DateTime.Now;
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Returns a new, already open connection built from the "ConnectionString" entry; the
        /// caller owns it and must close it. An open failure is logged and rethrown, so callers
        /// never receive a closed connection.
        /// </summary>
        public static System.Data.SqlClient.SqlConnection getConnection()
        {
            System.Data.SqlClient.SqlConnection sqlcon = new System.Data.SqlClient.SqlConnection();
            sqlcon.ConnectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;
            try
            {
                sqlcon.Open();
            }
            catch (Exception e)
            {
                LogManage.WriteLog("数据库连接失败", "数据库连接失败:" + e.Message);
                throw;
            }
            return sqlcon;
        }
    }

    /// <summary>
    /// Translates parsed device JSON messages into SQL reads and writes. Each method opens its own
    /// connection and closes it in finally, logs exceptions instead of rethrowing them, and then
    /// returns.
    /// </summary>
    class TProcessTcpMessage
    {
        /// <summary>
        /// Stores one recognition record sent by a device. In schema "0" it inserts into the record
        /// tables chosen by the machine's purpose column; otherwise the record goes to
        /// KqJLUpload.AddJL. A missing JSON key makes ToString throw on null, and the exception is
        /// logged with nothing written.
        /// </summary>
        public static void processRecord(DorbeBex.Model.LTPCache mac, JObject JJo)
        {
            System.Data.SqlClient.SqlConnection sqlcon = null;
            try
            {
                string PARAM = JJo["PARAM"].ToString();
                JObject jo1 = JObject.Parse(PARAM);

                string capturejpg = jo1["capturejpg"].ToString();
                string id = jo1["id"].ToString();
                string name = jo1["name"].ToString();
                string pass = jo1["pass"].ToString();
                string identifyType = jo1["identifyType"].ToString();
                string isUserUpdate = jo1["isUserUpdate"].ToString();
                string recogPermission = jo1["recogPermission"].ToString();
                string recogType = jo1["recogType"].ToString();
                string sn = jo1["sn"].ToString();
                string state = jo1["state"].ToString();
                string tablePermission = jo1["tablePermission"].ToString();
                string time = jo1["time"].ToString();

                // qrcodePermission is the one optional key; a missing key becomes an empty string
                // instead of throwing.
                string qrcode = jo1["qrcodePermission"] == null ? "" : jo1["qrcodePermission"].ToString();

                // A record with an empty person id is ignored completely.
                if (id != "")
                {
                    StringBuilder strSql = new StringBuilder(); 
                    if (TDM.DataFunction != "0")//mina
                    {
                        KqJLUpload.AddJL(mac,id, capturejpg, DateTime.Parse(time), TDM.HRServerPhotoPath);                        
                    }
                    else if (TDM.DataFunction == "0")//versystem本地
                    {
                        sqlcon = TDM.getConnection();
                        System.Data.SqlClient.SqlCommand sqlcom = sqlcon.CreateCommand();

                        string macType = TableClass.Get_FieldValue(mac.DBName1, "machines", "purpose", "machine_sn=@sn", new System.Data.SqlClient.SqlParameter("@sn", sn));
                        // Builds a yyMM month key from a "yyyy-MM-dd ..." time string: characters
                        // 2–3 are the two-digit year and 5–6 the month. A shorter string throws
                        // and the record is logged instead of stored.
                        string curmonth = time.Substring(2, 2) + time.Substring(5, 2);
                        string inout = "";



                        // Purposes are not exclusive. Type "5" matches this block and the next
                        // one, and "4" matches the next two, so the batch can hold several
                        // statements that all run in one ExecuteNonQuery.
                        if (macType == "0" || macType == "5")
                        {
                            strSql.Append(@"insert into kqjl_temp (CurMonth,BadgeNumber,CheckTime,CheckType,verifyCode,machine_sn )");
                            strSql.Append("values(@curmonth,@id,@time,4,4,@sn)");
                        }

                        // Looks up the machine's inout direction, logs the access event with it,
                        // and updates the person's last direction and time in empinfo.
                        if (macType == "1" || macType == "4" || macType == "5")
                        {
                            inout = TableClass.Get_FieldValue(mac.DBName1, "machines", "inout", "machine_sn=@sn", new System.Data.SqlClient.SqlParameter("@sn", sn));

                            strSql.Append(@"insert into wmmjjl (curmonth,badgenumber, checktime, type, DevSN, inout )");
                            strSql.Append("values(@curmonth,@id,@time,4,@sn,@inout)");


                            strSql.Append(@" update empinfo set inout=@inout,lasttime=@time where kaoqinhao=@id");


                        }


                        // Writes to the jcjl table with the machine's direction. Direction "1"
                        // sets the fkinfo in-time and "2" sets the out-time; the out-time update
                        // skips rows whose status is 3.
                        if (macType == "2" || macType == "4")
                        {

                            inout = TableClass.Get_FieldValue(mac.DBName1, "machines", "inout", "machine_sn=@sn", new System.Data.SqlClient.SqlParameter("@sn", sn));

                            strSql.Append(@"insert into jcjl (curmonth,badgenumber, checktime, checktype, machine_sn, inout )");
                            strSql.Append("values(@curmonth,@id,@time,4,@sn,@inout)");

                            if (inout == "1")
                            {

                                strSql.Append(@" update fkinfo set inout=@inout,lasttime=@time,FKInTime=@time where kaoqinhao=@id ");
                            }
                            else if (inout == "2")
                            {
                                strSql.Append(@" update fkinfo set inout=@inout,lasttime=@time,FKOutTime=@time where kaoqinhao=@id and status<>3 ");
                            } 
                        }

                        // One shared parameter set serves every statement in the batch, so all of
                        // them must use these names. inout stays "" when neither lookup block ran.
                        sqlcom.Parameters.AddWithValue("@curmonth", curmonth);
                        sqlcom.Parameters.AddWithValue("@id", id);
                        sqlcom.Parameters.AddWithValue("@time", time);
                        sqlcom.Parameters.AddWithValue("@sn", sn);
                        sqlcom.Parameters.AddWithValue("@inout", (object)inout ?? DBNull.Value);

                        sqlcom.CommandText = strSql.ToString();
                        // A purpose outside 0, 1, 2, 4 and 5 leaves the batch empty, and the
                        // record is dropped without an error.
                        if (sqlcom.CommandText != "")
                        {
                            sqlcom.ExecuteNonQuery();
                        }
                        sqlcon.Close();
                    }
                }
            }
            catch (Exception e)
            {
                LogManage.WriteLog("TCP异常", "processRecord: "+e.Message + e.StackTrace);
            }
            finally
            {
                // Runs on both paths. Closing a connection that is already closed is harmless, so
                // the earlier Close inside try does not conflict.
                if (sqlcon != null) sqlcon.Close();
            }
        }

        /// <summary>
        /// Reads the oldest pending command for this machine and returns the JSON reply to send, or
        /// "" when there is nothing to send. cmdID is reset to 0 and then set to the command row's
        /// id. The same call also updates the row: it counts each delivery, closes unsupported or
        /// photo-less commands with status -1, and gives up after repeated deliveries.
        /// </summary>
        public static string processGetRequest(DorbeBex.Model.LTPCache mac, ref int cmdID)
        {
            System.Data.SqlClient.SqlConnection sqlcon = null;
            try
            {
                string reply = "";
                cmdID = 0;
                // deal_count as read from the row before this delivery; it drives the retry limit
                // below.
                int DealCount = 0;//处理次数
                sqlcon = TDM.getConnection();
                System.Data.SqlClient.SqlCommand sqlcom = sqlcon.CreateCommand();
                

                string tblName = "";
                string fld1 = "";
                string fld2 = "";
                string fld3 = "";
                string fld4 = "";
                string fld5 = "";
                string fld6 = "";
                string fld7 = "";

                string mydbname = mac.DBName1;

                //mina新接口表名与versystem不一样。
                if (TDM.DataFunction != "0")
                {
                    // Maps each logical column onto the names of the chosen schema: command code,
                    // name, badge number, employee id, status, message and completion time. The
                    // schema "0" tables have no employee-id column, so fld3 stays empty there.
                    tblName = "MachineOpercomm";
                    fld1 = "CommandNum";
                    fld2 = "EmpName";
                    fld4 = "Kaoqinhao";
                    fld3 = "empid";

                    fld6 = "opersing";
                    fld7 = "remark";
                    fld5 = "OperTime";
                }
                else
                {
                    tblName = "Opercomm";
                    fld1 = "comm";
                    fld2 = "Name";
                    fld4 = "kqh";
                    fld3 = "";

                    fld6 = "status";
                    fld7 = "message";
                    fld5 = "wcrq";
                }



                // Pending means a null or 0 status and a start_date that is null or already past,
                // because a null start_date is treated as yesterday. Ordering by id with top 1
                // returns the oldest command, so commands go out one per call in insertion order.
                // mydbname is prefixed directly to the table name.
                sqlcom.CommandText = @" select top 1  * from " + mydbname + tblName + " where machine_sn=@machine_sn and isnull(" + fld6 + ",0)=0 and isnull(start_date,getdate()-1)<=getdate() order by id";//适应N5000S
                sqlcom.Parameters.AddWithValue("@machine_sn", (object)mac.machine_sn ?? DBNull.Value);

                System.Data.SqlClient.SqlDataReader sqldr = sqlcom.ExecuteReader();

                
                string opercomm_update = "";

                string opercomm = "";
                string name = "";
                string kaoqinhao = "";
                string useridtype = "";
                string icCard = "";

                string faceData = "";

                string user_table = "";

                DateTime beginDate = new DateTime();
                DateTime endDate = new DateTime();

                // The query returns at most one row, so this loop body runs once or not at all.
                // With no row, reply stays "" and cmdID stays 0.
                while (sqldr.Read() && sqldr.HasRows)
                {
                    cmdID = sqldr.GetInt32(sqldr.GetOrdinal("id"));

                    // The command code is stored as text in one schema and as an integer in the
                    // other. Reading it with the wrong getter would throw an invalid-cast error.
                    if (TDM.DataFunction != ((int)DataFunctionEnum.CS).ToString())
                    {
                        opercomm = sqldr.GetString(sqldr.GetOrdinal(fld1));
                    }
                    else
                    {
                        opercomm = System.Convert.ToString(sqldr.GetInt32(sqldr.GetOrdinal(fld1)));
                    }

                    // A null deal_count counts as 0 deliveries so far.
                    DealCount = sqldr.IsDBNull(sqldr.GetOrdinal("deal_count")) ? 0 : sqldr.GetInt32(sqldr.GetOrdinal("deal_count"));

                    // 105 pushes one person to the device. It needs a face photo; without one the
                    // command is closed with status -1 instead of being sent.
                    if (opercomm == "105")
                    {
                        kaoqinhao = sqldr.GetString(sqldr.GetOrdinal(fld4));

                        name = sqldr.GetString(sqldr.GetOrdinal(fld2));

                        if (TDM.DataFunction != ((int)DataFunctionEnum.CS).ToString())
                        {
                            int empid = sqldr.GetInt32(sqldr.GetOrdinal(fld3));
                            useridtype = TableClass.Get_FieldValue(mydbname, "machineuser", "yzfs", "empid='" + empid + "'");
                            icCard = TableClass.Get_FieldValue(mydbname, "machineuser", "EmpCard", "empid='" + empid + "'");
                            faceData = Trsempphoto.Get_ByteData(mydbname, empid);
                        }
                        else
                        {
                            if (TDM.DataFunction != ((int)DataFunctionEnum.CS).ToString())
                            {
                                useridtype = TableClass.Get_FieldValue(mydbname, "empinfo", "yzfs", "kaoqinhao='" + kaoqinhao + "'");// 1. 人证比对, 4. 指纹鉴权, 5. 卡片鉴权
                                icCard = TableClass.Get_FieldValue(mydbname, "empinfo", "cardnumber", "kaoqinhao='" + kaoqinhao + "'");
                                faceData = Trsempphoto.Get_ByteData(mydbname, kaoqinhao);
                            }
                            else if (TDM.DataFunction == ((int)DataFunctionEnum.CS).ToString())//versystem本地
                            {
                                // user_table tells a visitor from an employee. Visitors (fkinfo)
                                // always get verification type "0" and have their card and photo
                                // read from the visitor tables; every other value reads from
                                // empinfo.
                                user_table =sqldr.IsDBNull(sqldr.GetOrdinal("user_table"))?"": sqldr.GetString(sqldr.GetOrdinal("user_table"));
                                if (user_table == "fkinfo")
                                {
                                    useridtype = "0";// 1. 人证比对, 4. 指纹鉴权, 5. 卡片鉴权
                                    icCard = TableClass.Get_FieldValue(mydbname, "fkinfo", "cardnumber", "kaoqinhao='" + kaoqinhao + "'");
                                    faceData = Trsempphoto.Get_ByteDataFK(mydbname, kaoqinhao);
                                }
                                else
                                {
                                   
                                    useridtype = TableClass.Get_FieldValue(mydbname, "empinfo", "yzfs", "kaoqinhao='" + kaoqinhao + "'");// 1. 人证比对, 4. 指纹鉴权, 5. 卡片鉴权
                                    icCard = TableClass.Get_FieldValue(mydbname, "empinfo", "cardnumber", "kaoqinhao='" + kaoqinhao + "'");
                                    faceData = Trsempphoto.Get_ByteData(mydbname, kaoqinhao);
                                }
                                
                            }
                            
                        }

                        if (faceData != "")
                        {
                            //压缩头像大小
                            DBUtilityHW.Util.Imresize(ref faceData, kaoqinhao);

                            // Turns the stored verification code into the device's recogPermission
                            // value: empty becomes 0, 7 becomes 1, 4 becomes 2 and 5 becomes 3.
                            // Any other value passes through unchanged and must be numeric, or
                            // Convert.ToInt32 throws and the whole call returns "".
                            if (useridtype== "")
                            {
                                useridtype = "0";
                            }
                            else if(useridtype== "7")//单人验证
                            {
                                useridtype = "1";
                            }
                            else if (useridtype == "4")//指纹
                            {
                                useridtype = "2";
                            }
                            else if (useridtype == "5")//卡认证
                            {
                                useridtype = "3";
                            }
                                // The same photo fills both capturejpg and idcardjpg, and the
                                // badge number serves as both id and job_num.
                                ServerReturnParamTpm ranreturnparam = new ServerReturnParamTpm();
                            ranreturnparam.name = name;
                            ranreturnparam.icCard = icCard;
                            ranreturnparam.id = kaoqinhao;
                            ranreturnparam.result = "success";
                            ranreturnparam.command = "SetEmployee";
                            ranreturnparam.capturejpg = faceData;
                            ranreturnparam.job_num = kaoqinhao;
                            ranreturnparam.idcardjpg = faceData;
                            ranreturnparam.userType = "1";
                            ranreturnparam.recogPermission = Convert.ToInt32(useridtype);
                            ServerReturnTpm ranreturn = new ServerReturnTpm(ranreturnparam, "GetRequest");
                            reply = JsonHelper.ToJsonString(ranreturn);
                        }
                        else
                        {
                            // Commands are appended to one batch string so that all row updates
                            // run in a single ExecuteNonQuery after the reader is closed.
                            opercomm_update = opercomm_update + " update " + mydbname + tblName + " set " + fld6 + "=-1," + fld7 + "='无人员照片'," + fld5 + "=CONVERT(varchar(20),getdate(),120) where id=" + cmdID;
                            reply = "";
                        }
                    }
                    else if (opercomm == "106")
                    {
                        // 106 asks the device to delete the person with this badge number; 114,
                        // 100, 119 and 133 below carry no person data.
                        kaoqinhao = sqldr.GetString(sqldr.GetOrdinal(fld4));
                        reply = "{\"RETURN\":\"GetRequest\",\"PARAM\":{\"result\":\"success\",\"command\":\"DeleteEmployee\",\"id\":\"" + kaoqinhao + "\" } }";
                    }
                    else if (opercomm == "114")
                    {
                        reply = "{\"RETURN\":\"GetRequest\",\"PARAM\":{\"result\":\"success\",\"command\":\"RestartDevice\" } }";
                    }
                    else if (opercomm == "100")
                    {
                        // The server's local time, in the same yyyy-MM-dd HH:mm:ss form used by
                        // the record-range commands.
                        string syscTime = DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss" );
											
                        reply = "{\"RETURN\":\"GetRequest\",\"PARAM\":{\"result\":\"success\",\"command\":\"SyncTime\",\"time\":\"" + syscTime + "\" } }";
                    }
                    else if (opercomm == "119")
                    {
                        reply = "{\"RETURN\":\"GetRequest\",\"PARAM\":{\"result\":\"success\",\"command\":\"GetDeviceInfo\" } }";
                    }
                    else if (opercomm == "133")
                    {
                        reply = "{\"RETURN\":\"GetRequest\",\"PARAM\":{\"result\":\"success\",\"command\":\"GetEmployeeID\" } }";
                    }
                    else if (opercomm == "101")
                    {
                        //最近3个月
                        beginDate = DateTime.Today.AddMonths(-3);
                        // 101, 102 and 203 all send GetRecord and differ only in the window start:
                        // three months, two months or three days before today at midnight, always
                        // ending now.
                        endDate = DateTime.Now;
                        reply = "{\"RETURN\":\"GetRequest\",\"PARAM\":{\"result\":\"success\",\"command\":\"GetRecord\",\"start_time\":\""
                            + beginDate.ToString( "yyyy-MM-dd HH:mm:ss" )
                            + "\",\"end_time\":\""
                            + endDate.ToString( "yyyy-MM-dd HH:mm:ss" )
                            + "\" } }";
                    }
                    else if (opercomm == "102")
                    {
                        //最近2个月
                        beginDate = DateTime.Today.AddMonths(-2);
                        endDate = DateTime.Now;
                        reply = "{\"RETURN\":\"GetRequest\",\"PARAM\":{\"result\":\"success\",\"command\":\"GetRecord\",\"start_time\":\""
                            + beginDate.ToString( "yyyy-MM-dd HH:mm:ss" )
                            + "\",\"end_time\":\""
                            + endDate.ToString( "yyyy-MM-dd HH:mm:ss" )
                            + "\" } }";
                    }
                    else if (opercomm == "203")
                    {
                        //最近3天
                        beginDate = DateTime.Today.AddDays(-3);
                        endDate = DateTime.Now;
                        reply = "{\"RETURN\":\"GetRequest\",\"PARAM\":{\"result\":\"success\",\"command\":\"GetRecord\",\"start_time\":\""
                            + beginDate.ToString( "yyyy-MM-dd HH:mm:ss" )
                            + "\",\"end_time\":\""
                            + endDate.ToString( "yyyy-MM-dd HH:mm:ss" )
                            + "\" } }";
                    }
                    else
                    {
                        // Any other code is closed at once with status -1, so an unknown command
                        // does not block the ones queued after it.
                        opercomm_update = opercomm_update + " update " + mydbname + tblName + " set " + fld6 + "=-1," + fld7 + "='设备不支持此命令'," + fld5 + "=CONVERT(varchar(20),getdate(),120) where id=" + cmdID;
                    }

                }



                // Only a reply that is actually sent counts as a delivery attempt; a row closed
                // above without a reply is not counted.
                if (reply.Length > 0)
                {
                    
                    opercomm_update = opercomm_update + " update " + mydbname + tblName + " set deal_count=isnull(deal_count,0)+1  where id=" + cmdID;
                }
                // Uses the count read before this delivery. A row read with deal_count 5 is still
                // sent once more, its count rises to 6, and it is also closed with status -1 so
                // the next poll moves on to a later command.
                if (DealCount>=5)
                {
                    opercomm_update = opercomm_update + " update " + mydbname + tblName + " set " + fld6 + "=-1," + fld7 + "='多次下发，设备无响应'," + fld5 + "=CONVERT(varchar(20),getdate(),120) where id=" + cmdID;
                }


                // The reader must be closed before the same connection runs another command, which
                // is why it is closed here first.
                if (opercomm_update != "")
                {
                    sqldr.Close();
                    sqlcom.CommandText = opercomm_update;
                    sqlcom.ExecuteNonQuery();
                }
                
                sqlcon.Close();
                return reply;
            }
            catch (Exception e)
            {
                LogManage.WriteLog("TCP异常", "processGetRequest: " + e.Message);
                // Any failure, including a failed connection or a bad verification code, returns
                // "", so the caller sees "nothing to send". cmdID may still hold the id read
                // before the failure.
                return "";
            }
            finally
            {
                if (sqlcon != null) sqlcon.Close();
            }

        }


        /// <summary>
        /// Handles a device's answer to a command. A deviceInfo payload refreshes the machines row
        /// and an ids/fids payload rebuilds the machine's MachineEmp list. In every case the
        /// command row identified by cmdID is then set to 1 on "success" or -1 with the device's
        /// reason. Exceptions are logged under mac.DBName, and in that case the row is not updated.
        /// </summary>
        public static void processReturn(JObject JJo, DorbeBex.Model.LTPCache mac, string cmdID,string json )
        {
            System.Data.SqlClient.SqlConnection sqlcon = null;
            try
            {
                string PARAM = JJo["PARAM"].ToString();
                JObject jo1 = JObject.Parse(PARAM);

                string result = jo1["result"].ToString();

                string opercomm_update = "";
                string mydbname = mac.DBName;
                // A substring search on the raw PARAM text decides the branch. A key found at
                // position 0 or 1 does not count, and deviceInfo takes priority over fids.
                if (PARAM.IndexOf("deviceInfo") > 1)
                {
                    string deviceInfo = jo1["deviceInfo"].ToString();
                    JObject deviceJjo = JObject.Parse(deviceInfo);

                    string edition = deviceJjo["edition"].ToString();
                    string alg_edition = deviceJjo["alg_edition"].ToString();
                    string ip = deviceJjo["ip"].ToString();
                    string real_facerecord = deviceJjo["real_facerecord"].ToString();
                    string real_faceregist = deviceJjo["real_faceregist"].ToString();
                    string sn = deviceJjo["sn"].ToString();

                    // Every device-supplied value goes through SqlLiteral before being placed
                    // inside quotes. The target row is chosen by the serial number the device
                    // reports, not by mac.machine_sn.
                    opercomm_update = opercomm_update + " update "+mac.DBName1+"machines set edition='" + SqlLiteral(edition) + "',ip='" + SqlLiteral(ip) + "',record_count='" + SqlLiteral(real_facerecord) + "',usercount='" + SqlLiteral(real_faceregist) + "' where machine_sn='" + SqlLiteral(sn) + "'";
                    DBUtility.DbHelperSQL.ExecuteSql(opercomm_update);
                }
                //添加比对
                else if (PARAM.IndexOf("fids") > 1)
                {
                    // The full message is deserialized again into a typed model to get the ids and
                    // fids arrays. A missing PARAM or an empty ids list writes nothing, and the
                    // flow moves on to the status update.
                    var result1 = JsonConvert.DeserializeObject<DorbeBex.Model.ReturnContext_113>(json);
                    if (result1.PARAM!=null&& result1.PARAM.ids != null && result1.PARAM.ids.Length>0)
                    {
                        string emp = "";
                        int hasface = 0;
                        for (int i = 0; i < result1.PARAM.ids.Length; i++)
                        {
                            emp = result1.PARAM.ids[i];
                            hasface = 0;
                            // hasface is 1 when the person's id also appears in fids, and 0
                            // otherwise.
                            if (result1.PARAM.fids.Contains(emp))
                            {
                                hasface = 1;
                            }

                            // Schema "4" keys MachineEmp rows by DeptID in the current database.
                            // Every other schema writes into the database named by mac.DBName and
                            // skips a person already listed for this machine.
                            if (TDM.DataFunction == "4")
                            {
                                if (i == 0)
                                {
                                    // Runs once, on the first id. It clears this machine's rows
                                    // left by other commands, while rows tagged with this cmdID
                                    // are kept, so the list is rebuilt from this reply.
                                    opercomm_update = string.Format("DELETE dbo.MachineEmp WHERE machine_sn='{0}' AND DeptID={1} AND ISNULL(comid,0) !={2} ", SqlLiteral(mac.machine_sn), mac.DeptID, cmdID);
                                    DBUtility.DbHelperSQL.ExecuteSql(opercomm_update);
                                }
                                opercomm_update = string.Format(
                                @"INSERT INTO dbo.MachineEmp(machine_sn,Kaoqinhao,MacEmpName,AddTime,IC,IdCard,DeptID,hasface,comid) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',{8})",
                                SqlLiteral(mac.machine_sn), SqlLiteral(emp), "", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "未知","未知", mac.DeptID, hasface, cmdID);
                            }
                            else
                            {
                                if (i == 0)
                                {
                                    opercomm_update = string.Format("DELETE [{1}].dbo.MachineEmp WHERE machine_sn='{0}'  AND ISNULL(comid,0) !={2}", SqlLiteral(mac.machine_sn), mac.DBName, cmdID);
                                    DBUtility.DbHelperSQL.ExecuteSql(opercomm_update);
                                }

                                // IF NOT EXISTS prevents duplicate rows when the same id appears
                                // twice in ids or was already inserted for this command. The IC
                                // and IdCard columns are filled with a fixed placeholder and
                                // face_template with an empty string.
                                opercomm_update = string.Format(
                                   @"
                                    IF NOT EXISTS(SELECT 8 FROM [{6}].dbo.MachineEmp WHERE Kaoqinhao ='{1}' AND machine_sn='{0}')
                                    begin
                                    INSERT INTO [{6}].dbo.MachineEmp(machine_sn,Kaoqinhao,MacEmpName,AddTime,IC,IdCard,hasface,comid,face_template) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{7}',{8},'{9}')
                                    end ",
                                SqlLiteral(mac.machine_sn), SqlLiteral(emp), "", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "未知","未知", mac.DBName, hasface, cmdID,"");

                            }
                            // Runs the insert built for this id; the delete above runs on its own
                            // first, so each id costs one round trip.
                            DBUtility.DbHelperSQL.ExecuteSql(opercomm_update);
                        }
                    }
                }




                // Status -1 is the default, so any result other than exactly "success" marks the
                // command as failed.
                string opercomm_status = "-1";
                string reason = "";
                if (result == "success")
                {
                    opercomm_status = "1";
                    reason = "执行成功！";
                }
                else
                {
                    // A failed reply with no reason key throws here; the exception is logged, and
                    // the command row keeps its pending status.
                    reason = jo1["reason"].ToString();
                }

                sqlcon = TDM.getConnection();
                System.Data.SqlClient.SqlCommand sqlcom = sqlcon.CreateCommand();

                // Same completion update in either schema: status, message and completion time,
                // written as a 120-style text timestamp.
                if (TDM.DataFunction != "0")//mina
                {
                    opercomm_update = @" update " + mac.DBName1 + "MachineOpercomm set opersing=" + opercomm_status + ",remark=@reason,OperTime=CONVERT(varchar(20),getdate(),120) where id=@id";
                }
                else
                {
                    opercomm_update = @" update " + mac.DBName1 + "Opercomm set status=" + opercomm_status + ",message=@reason,wcrq=CONVERT(varchar(20),getdate(),120) where id=@id";
                }

                    
                sqlcom.CommandText = opercomm_update;
                sqlcom.Parameters.AddWithValue("@reason", (object)reason ?? DBNull.Value);
                sqlcom.Parameters.AddWithValue("@id", (object)cmdID ?? DBNull.Value);
                // The id value is passed as a string parameter; SQL Server converts it when
                // comparing it with the id column.
                sqlcom.ExecuteNonQuery();
                sqlcon.Close();
            }
            catch (Exception e)
            {
                LogManage.WriteLog("指令状态修改异常", "processReturn: " + e.Message, mac.DBName);
            }
            finally
            {
                if (sqlcon != null) sqlcon.Close();
            }

        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, for example
        /// a'b becomes a''b. A null input returns null, and string.Format then inserts an empty
        /// string inside the quotes.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }






    }
}
