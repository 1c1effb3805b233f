using System.Runtime.Serialization.Formatters.Binary;

namespace DorbeBex.Model
{
    /// <summary>
    /// This class has no [Serializable] attribute. Binary serialization of a MacTimeInfo fails if
    /// its mac is not null.
    /// </summary>
    public class LTPCache
    {
        /// <summary>
        /// 设备带下线名
        /// </summary>
        public string MachineAlias { get; set; }
        /// <summary>
        /// 设备唯一标识码15个字符
        /// </summary>
        public string machine_sn { get; set; }
        /// <summary>
        /// 设备类型
        /// </summary>
        public int devType { get; set; }
        /// <summary>
        /// 设备类型描述
        /// </summary>
        public string devTypeUse { get; set; }
        /// <summary>
        /// 设备考勤编号
        /// </summary>
        public string Area { get; set; }
        /// <summary>
        /// 设备名称
        /// </summary>
        public string AreaName { get; set; }
        /// <summary>
        ///设备方向 1进 0出-1
        /// </summary>
        public int inout { get; set; }
        /// <summary>
        /// 和固件记录的编号
        /// </summary>
        public string PZNO { get; set; }
        /// <summary>
        /// 设备ID
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// 设备部门
        /// </summary>
        public int DeptID { get; set; }
        /// <summary>
        /// 用处暂未知
        /// </summary>
        public string wz { get; set; }
        /// <summary>
        /// 用处暂未知
        /// </summary>
        public int InSchool { get; set; }
        /// <summary>
        /// 用处暂未知
        /// </summary>
        public string FromTable { get; set; }
        /// <summary>
        /// 数据库别名
        /// </summary>
        public string DBName { get; set; }
        /// <summary>
        /// 数据库真实名称
        /// </summary>
        public string DBName1 { get; set; }
        /// <summary>
        /// 等同于机构编号CustomCode
        /// </summary>
        public string CustomCode { get; set; }
        /// <summary>
        /// 连接时间
        /// </summary>
        public string ConnTime { get; set; }
        /// <summary>
        /// "设备固件厂商型号"
        /// </summary>
        public string MachinesProduct { get; set; }
    }
}
