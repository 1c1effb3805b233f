/*
 * Listens for face-recognition devices over TCP and UDP and answers their JSON messages; the
 * form's constructor only builds an HWTcpServer and calls open. open runs init (settings, logging,
 * the two timers, the service check), then binds a TCP acceptor whose sessions start SM2
 * negotiation on open and a UDP acceptor, both through a FaceReaderProtocolCodecFactory codec
 * whose output the handlers cast to string. Each TCP message is a JSON object with COMMAND and
 * PARAM; device commands are matched to a cached device by serial, refresh its timestamps and may
 * be answered with a pending command from processGetRequest. When a command is sent, the session
 * id is stored in CacheHelper with its cmdID and serial, so a later Return on that session can be
 * tied back to the device and command. UDP heartbeats refresh the same timestamps and get a
 * DevStatus reply.
 */
using Com.FirstSolver.Splash;
using DorbeBex.BLL;
using DorbeBex.Model;
using Mina.Core.Filterchain;
using Mina.Core.Session;
using Mina.Filter.Codec;
using Mina.Transport.Socket;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace DorbeBex
{
    /// <summary>
    /// 汉王Tcp协议交互
    /// </summary>
    public partial class Form1 : Form
    {
        /// <summary>
        /// Created by InitializeComponent, which also wires its Click to button1_Click.
        /// </summary>
        private Button button1;
        /// <summary>
        /// Nothing here assigns it, and Dispose only disposes it when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 初始化
        /// </summary>
        public Form1()
        {
            // The controls are built before the server starts, so the form still shows if open
            // fails.
            InitializeComponent();
            try
            {
                // The only reference to the server is this local; the thread started by open keeps
                // running after the constructor returns.
                HWTcpServer _tcpServer=new HWTcpServer();
                _tcpServer.open();        
                MessageBox.Show(@"启动监听成功","提示");
            }
            catch (Exception ex)//必须引用mina库
            {
                // Any failure in init or open, such as a missing or malformed ServerIP or port
                // setting or a failed Bind, ends up here and is only shown, so the form opens with
                // no listener or with TCP alone.
                MessageBox.Show(ex.Message);
            }

        }


        /// <summary>
        /// Reads a fixed image file as Base64 and passes it by ref, with a null byte array and the
        /// string "111111", to Imresize; the results are not used afterwards.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            string fileName=@"E:\项目资料\动态人脸识别\汉王\DorbeBex\DorbeBex\xsp.jpg";
            byte[] ba = null;
            string byCode = DBUtilityHW.Util.GetBase64FromImage(fileName);
            string ReturnStr = "111111";
            DBUtilityHW.Util.Imresize(ref byCode,ref ba, ReturnStr);

        }

    }



    #region 人脸 接口开发

    /// <summary>
    /// Owns both acceptors and all device message handling; open starts everything.
    /// </summary>
    internal class HWTcpServer
    {

        #region 基础参数
        /// <summary>
        /// 初始化参数
        /// </summary>
        public void init()
        {
           
            // Settings and paths are stored on TDM first, then logging, both timers and the
            // service check follow; open calls this before binding any socket, so a failure here
            // means no listener at all.
            TDM.DataFunction = ConfigurationManager.AppSettings["DataFunction"];//配置文件 读取数据方式
            TDM.HRServerPhotoPath = DBUtilityHW.Util.GetHRServerPhotoPath();//Web 程序路径
            TDM.WebRootPath = DBUtilityHW.Util.GetWebRootPath();//程序放源路径

            //增加日志
            timerLineLogManage.InitSysLog();
            //启动设备 定时器 更新设备状态 如果长时间没更新，则离线
            timerLineMachines.OnStart();
            //启动读取数据 定时器
            timerKqjlDeal.OnStart();
            //检测服务启动时间
            DorbeBex.BLL.IntDevServe.IntDevServeMo();
        }

        public static Boolean Line_machines_flag = true;
        /// <summary>
        /// Set by open only after the TCP bind succeeds; runmain loops while it stays true.
        /// </summary>
        private Boolean IsServerRunning = false; //服务器是否在运行的

        /// <summary>
        /// Server-side SM2 identity (ID, private key, public key X and Y) handed to each TCP
        /// session when it opens.
        /// </summary>
        private SM2UserInformation SM2ServerInfo = new SM2UserInformation(
          "Com.FirstSolver.Splash",//服务器端用户信息（ID/私钥/公钥X坐标/公钥Y坐标）
          "<SM2_PRIVATE_KEY>",
          "<SM2_PUBLIC_KEY_X>",
          "<SM2_PUBLIC_KEY_Y>");
        private AsyncSocketAcceptor TcpServer = null;

        private AsyncDatagramAcceptor UdpServer = null;//upd服务器端
        private UdpClient udpcRecv = null;
        /// <summary>
        /// Passed to the TCP codec factory only; the UDP codec is built with false.
        /// </summary>
        private Boolean isJiaMi = true;
        /// <summary>
        /// Filled by open from the ServerIP, ServerTcpPort and ServerUDPPort app settings.
        /// </summary>
        private string ServerIP = "";
        private int ServerTcpPort = 0;
        private int ServerUDPPort = 0;//通讯端口号

        //数据读取定时器
        public TimerKqjlDeal timerKqjlDeal = new TimerKqjlDeal();
        //设备更新定时器
        public TimerLineMachines timerLineMachines = new TimerLineMachines();
        //日志管理
        public LogManage timerLineLogManage = new LogManage();
        #endregion

        #region 通讯事件

        /// <summary>
        /// TCP 协议
        /// </summary>
        /// <param name="o"></param>
        /// <param name="ea"></param>
        protected void MessageReceived_TcpEvent(object o, IoSessionMessageEventArgs ea)
        {
            //mina do main work
            string sn = "";
            // Declared here so the inner finally removes the same in-progress key that was added.
            string key = "";
            try
            {
                // A message that is not a string throws here and is logged by the outer catch.
                string buf = (string)ea.Message;
                JObject packageHeader = JObject.Parse(buf);
                // A packet without COMMAND or PARAM makes ToString run on null; the exception is
                // logged below and no reply is sent.
                string command = packageHeader["COMMAND"].ToString();
                string param = packageHeader["PARAM"].ToString();

                // PARAM is parsed as a second JSON object; for Return it is replaced by the cached
                // session data.
                JObject packageParam = JObject.Parse(param);//此方式获取PARAM的值





                // Ordinal, case-sensitive comparison, so "return" falls through to the generic
                // branch and gets no reply.
                if (string.Equals(command, "Return"))
                {


                    // The session id ties this reply to the command last sent on the same
                    // connection.
                    string Session = ea.Session.Id.ToString();//获取通道的session

                    DorbeBex.BLL.LogManage.WriteLog("Return", "Return,Session.Id 1:" + Session);

                    // A Return on a session with no cache entry is ignored without reply.
                    if (CacheHelper.Exsits(Session))//判断是否存在此通道
                    {

                        string Data = CacheHelper.Get(Session);//获取通道的数据
                        DorbeBex.BLL.LogManage.WriteLog("Return", "Return,Session.Id 2 存在:" + Session);
                        packageParam = JObject.Parse(Data); //此方式获取PARAM的值
                        // The cached value is the JSON written when a command was sent, e.g.
                        // {"cmdID":"12","machine_sn":"ABC"}.
                        string cmdID = packageParam["cmdID"].ToString();//获取 cmdID
                        sn = packageParam["machine_sn"].ToString();//获取设备sn
                        LTPCache mac = cache.GetCache(sn);

                        if (mac != null)
                        {
                            // One key per database and command: DBName "db1" with cmdID "12" gives
                            // "db1_12".
                            key = string.Format("{0}_{1}", mac.DBName, cmdID);
                            // CacheComID works as an in-progress set: a second Return for the same
                            // key that arrives while the first is still being handled is skipped,
                            // and the finally frees the key again.
                            if (!CacheHelper.CacheComID.Contains(key))
                            {
                                try
                                {
                                    CacheHelper.CacheComID.Add(key);
                                    DorbeBex.BLL.LogManage.WriteLog("Return", string.Format("序列号-{0}，cmdID：{1}:SessionId：{2}", sn, cmdID, Session));
                                    // The result is handled first; then the next pending command
                                    // for the same device is fetched and sent on this connection.
                                    TProcessTcpMessage.processReturn(packageHeader, mac, cmdID, buf);
                                    //处理返回

                                    //获取响应获取请求
                                    int newid = 0;
                                    string res = TProcessTcpMessage.processGetRequest(mac, ref newid);
                                    // An empty string means nothing is pending; then nothing is
                                    // written and the session keeps its old cache entry.
                                    if (res != "")
                                    {
                                        // Records the new cmdID against this session so the
                                        // device's next Return can be matched to it.
                                        Data = "{\"cmdID\":\"" + Convert.ToString(newid) + "\",\"machine_sn\":\"" + sn + "\"}";
                                        CacheHelper.Add(ea.Session.Id.ToString(), Data);
                                        ea.Session.Write(res);
                                    }
                                }
                                catch (Exception ex2)
                                {
                                    // Errors of one Return are caught here so the finally still
                                    // releases the key.
                                    DorbeBex.BLL.LogManage.WriteLog("TCP异常", "Return: " + ex2.Message);
                                }
                                finally
                                {
                                    CacheHelper.CacheComID.Remove(key);
                                }
                            }

                        }
                    }
                }
                else if (string.Equals(command, "AKE"))
                {
                    //暂时不做加密处理，返回值为空页可以正常使用
                    ServerReturnParamTpm retParam = new ServerReturnParamTpm();
                    // AKE is answered with an empty parameter object; no key data is sent back.
                    ServerReturnTpm st = new ServerReturnTpm(retParam, "AKE");
                    ea.Session.Write(JsonHelper.ToJsonString(st));
                }
                else
                {
                    // Every other command needs PARAM.sn; packets without it, or with a serial not
                    // in the cache, get no reply.
                    if ((packageParam != null) && (packageParam["sn"] != null))
                    {
                        sn = packageParam["sn"].ToString();//获取设备sn

                        LTPCache mac = cache.GetCache(sn);

                        if (mac != null)
                        {
                            // The UDP heartbeat makes the same two calls, so any recognized TCP
                            // message also counts as device activity.
                            DorbeBex.BLL.TimerLineMachines.AddMacTime(mac);//更新
                            DorbeBex.BLL.TimerKqjlDeal.AddDBTime(mac);//更新

                            //这里对设备发送的消息进行处理
                            if (string.Equals(command, "RecogniseResult"))
                            {
                                //人脸识别记录上传
                                TProcessTcpMessage.processRecord(mac, packageHeader);
                                //返回识别结果
                                string data0 = "{\"RETURN\":\"RecogniseResult\",\"PARAM\":{\"result\":\"success\",\"reason\":\"\" } }";
                                // Written only after processRecord returns; if it throws, the
                                // outer catch logs and the device gets no success reply.
                                ea.Session.Write(data0);
                            }
                            else if (string.Equals(command, "GetRequest"))
                            {
                                int newid = 0;

                                string res = TProcessTcpMessage.processGetRequest(mac, ref newid); ;
                                if (res != "")
                                {
                                    // Same hand-off as in the Return branch: newid, filled through
                                    // ref, is stored as the cmdID for this session before the
                                    // command is written.
                                    string Data = "{\"cmdID\":\"" + Convert.ToString(newid) + "\",\"machine_sn\":\"" + sn + "\"}";
                                    CacheHelper.Add(ea.Session.Id.ToString(), Data);
                                    ea.Session.Write(res);
                                }


                            }
                        }
                    }
                }


                // Logs only in minutes 0 and 1 of each hour, seconds 0 to 10, about 22 seconds an
                // hour: 14:01:05 logs, 14:01:11 and 14:02:00 do not.
                if (System.DateTime.Now.Minute <= 1 && System.DateTime.Now.Second <= 10)
                    DorbeBex.BLL.LogManage.WriteLog("接收到TCP字符串", string.Format("接收到{0}-TCP ", sn));
            }
            catch (Exception ex)
            {
                // sn is still empty if the failure came before the serial was read.
                DorbeBex.BLL.LogManage.WriteLog("TCP异常", sn + "-TCP-ReceiveMessage: " + ex.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// TCP传输 异常
        /// </summary>
        /// <param name="o"></param>
        /// <param name="ea"></param>
        protected void ExceptionCaught_TcpEvent(object o, IoSessionExceptionEventArgs ea)
        {
            try
            {
                DorbeBex.BLL.LogManage.WriteLog("TCP异常", "TcpServer.ExceptionCaught: " + ea.Exception.Message);
                // Any error on a session closes it at once; the device has to reconnect.
                ea.Session.Close(true);//关闭干扰的链接
            }
            catch (Exception ex)
            {
                DorbeBex.BLL.LogManage.WriteLog("TCP异常", "ExceptionCaught: " + ex.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// UDP传输
        /// </summary>
        /// <param name="o"></param>
        /// <param name="ea"></param>
        protected void MessageReceived_UdpEvent(object o, IoSessionMessageEventArgs ea)
        {
            //mina do main work
            string sn = "";
            try
            {
                string buf = (string)ea.Message;
                //获取{} 所有内容
                int s = buf.IndexOf("{");//起始
                // Keeps only the text from the first { to the last }: for AB{"a":1}C, s is 2 and l
                // is 8, so 7 characters remain. With no braces s is -1 and Substring throws, which
                // the outer catch logs.
                int l = buf.LastIndexOf("}");//结束
                buf = buf.Substring(s, l - s + 1);

                JObject packageHeader = JObject.Parse(buf);
                //判断设别是否是心跳包
                string param = packageHeader["PARAM"].ToString();
                JObject packageParam = JObject.Parse(param);//此方式获取PARAM的值
                // The serial is required; a heartbeat without PARAM.sn throws and gets no reply.
                sn = packageParam["sn"].ToString();//获取设备sn

                //判断设备序列号 是否存在 Machines
                LTPCache mac = cache.GetCache(sn);
                // Unknown serials get no reply but still reach SetTcpTime below.
                if (mac != null)
                {
                    // Kept in its own try so a timestamp failure does not stop the heartbeat
                    // reply.
                    try
                    {
                        DorbeBex.BLL.TimerLineMachines.AddMacTime(mac);//更新
                        DorbeBex.BLL.TimerKqjlDeal.AddDBTime(mac);//更新
                    }
                    catch (Exception exp)
                    {
                        DorbeBex.BLL.LogManage.WriteLog("接收到UDP字符串", string.Format("接收到{0}-UDP心跳字符串,但是执行设备更新方法异常,{1} ", sn,exp.Message));
                    }


                    //返回正确信息
                    REPLY_HEARTBEAT_TYPE rht = new REPLY_HEARTBEAT_TYPE();
                    rht.PARAM = new PARAM_REPLY_HEARTBEAT_TYPE();
                    rht.RETURN = "DevStatus";
                    rht.PARAM.result = "success";
                    rht.PARAM.reason = "";
                    rht.PARAM.command = "PostRequest";
                    string returndata = JsonHelper.ToJsonString(rht);
                    ea.Session.Write(returndata);
                    if (System.DateTime.Now.Minute <= 1 && System.DateTime.Now.Second <= 10)
                        DorbeBex.BLL.LogManage.WriteLog("接收到UDP字符串", string.Format("接收到{0}-UDP心跳字符串 ", sn));
                }

                // Runs for every UDP packet that parsed, known serial or not, and is skipped if
                // anything above threw.
                TDM.SetTcpTime();//设置TCP server 接受时间
            }
            catch (Exception ex)
            {
                // Logged under the TCP category, with -UDP- in the message text.
                DorbeBex.BLL.LogManage.WriteLog("TCP异常", sn + "-UDP-ReceiveMessage: " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// 程序启动
        /// </summary>
        public void open()
        {
            //初始化
            init();

            //取得Socket参数
            ServerIP = ConfigurationManager.AppSettings["ServerIP"];
            // Convert.ToInt32 turns a missing setting into port 0 and throws FormatException on
            // non-numeric text; IPAddress.Parse below throws on a missing or malformed ServerIP.
            // Both reach the Form1 constructor's catch.
            ServerTcpPort = Convert.ToInt32(ConfigurationManager.AppSettings["ServerTcpPort"]);
            ServerUDPPort = Convert.ToInt32(ConfigurationManager.AppSettings["ServerUDPPort"]);
            TcpServer = new AsyncSocketAcceptor();
            // The TCP codec is built with isJiaMi, which is true; the UDP codec below gets false.
            TcpServer.FilterChain.AddLast("codec", new ProtocolCodecFilter(new FaceReaderProtocolCodecFactory(isJiaMi, null)));
            // Encryption negotiation is switched on for each TCP session as soon as it opens.
            TcpServer.SessionOpened += delegate (object o, IoSessionEventArgs ea)
            {
                //TCP连接后：一被动挑战响应的方式启动协商
                FaceReaderProtocolCodecFactory.EnablePassiveEncryption(ea.Session, true, SM2ServerInfo);
            };

            // The handlers ignore their sender argument, so 0 is passed in place of the acceptor.
            TcpServer.MessageReceived += (object o, IoSessionMessageEventArgs ea) =>
            {
                //收到的TCP消息是字符串
                this.MessageReceived_TcpEvent(0, ea);
            };
            TcpServer.ExceptionCaught += (object o, IoSessionExceptionEventArgs ea) =>
            {
                this.ExceptionCaught_TcpEvent(0, ea);
            };

            // If Bind throws, IsServerRunning stays false and neither the UDP acceptor nor the
            // thread is started.
            TcpServer.Bind(new IPEndPoint(IPAddress.Parse(ServerIP), ServerTcpPort));
            IsServerRunning = true;
            // Logged only when the server starts in minutes 0 to 3 of an hour.
            if (System.DateTime.Now.Minute <= 3)
                DorbeBex.BLL.LogManage.WriteLog("开始侦听", "开始侦听");


            //监听UDP
            UdpServer = new AsyncDatagramAcceptor();
            UdpServer.FilterChain.AddLast("codec", new ProtocolCodecFilter(new FaceReaderProtocolCodecFactory(false, null)));
            // Address reuse is set before Bind so it applies to the UDP socket.
            UdpServer.SessionConfig.ReuseAddress = true;
            UdpServer.MessageReceived += (object s, IoSessionMessageEventArgs ea) =>
            {
                //收到的UDP消息是字符串
                this.MessageReceived_UdpEvent(0, ea);
            };
            // A failure here leaves the TCP acceptor already bound and listening.
            UdpServer.Bind(new IPEndPoint(IPAddress.Parse(ServerIP), ServerUDPPort));

            //守护服务
            Thread t = new Thread(new ParameterizedThreadStart(runmain));
            // A new Thread is a foreground thread by default, so its loop keeps the process alive.
            t.Start();


        }

        /// <summary>
        /// 守护
        /// </summary>
        /// <param name="obj"></param>
        private void runmain(Object obj)
        {
            // Empty loop body; it runs while IsServerRunning stays true, which open set before
            // starting this thread.
            while (IsServerRunning)
            {

            }

        }



    }


    #endregion

}
