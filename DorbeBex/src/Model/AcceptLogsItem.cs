using System.Runtime.Serialization.Formatters.Binary;

namespace DorbeBex.Model
{
    /// <summary>
    /// 接受人机交互记录的json类
    /// </summary>
    public class AcceptLogsItem
    {
        /// <summary>
        /// 设备唯一标识码15个字符
        /// </summary>
        public string sn { get; set; }

        /// <summary>
        /// 识别人USER-ID 工号匹配成功则返回ID，匹配失败返回空字段
        /// </summary>
        public string user_id { get; set; }

        /// <summary>
        /// 识别事件
        /// </summary>
        public string recog_time { get; set; }

        /// <summary>
        /// 识别成功0x0；识别失败0x01；异常或者超时0x02；判黑0x3
        /// </summary>
        public int recog_type { get; set; }

        /// <summary>
        /// 识别人脸照片
        /// </summary>
        public string photoes { get; set; }

        /// <summary>
        /// Base64编码图片 
        /// </summary>
        public string photo { get; set; }

        /// <summary>
        /// 人脸温度
        /// </summary>
        public string temperature { get; set; }
    }
}
