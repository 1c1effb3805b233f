/*
 * Describes one service record: name, description, path, status text, start and end times, an
 * enable flag and an interval. It is a serializable holder; no property checks, converts or links
 * its value to another.
 */
using System;

namespace DorbeBex.Model
{
    /// <summary>
    /// IntDevServe:实体类(属性说明自动提取数据库字段的描述信息)
    /// </summary>
    [Serializable]
    public class IntDevServe
    {
        /// <summary>
        /// Leaves every field at its default, so the properties are filled one by one after
        /// creation.
        /// </summary>
        public IntDevServe()
        { }
        #region Model
        private int _id;
        private string _servename;
        private string _servedes;
        private string _servepath;
        private string _servestatu;
        /// <summary>
        /// Both times read as DateTime.MinValue until set, so a record never given an end time
        /// shows that value.
        /// </summary>
        private DateTime _starttime;
        private DateTime _endtime;
        /// <summary>
        /// Stored as a bool, false by default; false and true take the place of the 0 and 1 in the
        /// property comment.
        /// </summary>
        private bool _isenable;
        private int _spantime;
        public int ID
        {
            set { _id = value; }
            get { return _id; }
        }
        /// <summary>
        /// 服务名
        /// </summary>
        public string ServeName
        {
            set { _servename = value; }
            get { return _servename; }
        }
        /// <summary>
        /// 服务描述
        /// </summary>
        public string ServeDes
        {
            set { _servedes = value; }
            get { return _servedes; }
        }
        /// <summary>
        /// 服务路径
        /// </summary>
        public string ServePath
        {
            set { _servepath = value; }
            get { return _servepath; }
        }
        /// <summary>
        /// 服务状态
        /// </summary>
        public string ServeStatu
        {
            set { _servestatu = value; }
            get { return _servestatu; }
        }
        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime StartTime
        {
            set { _starttime = value; }
            get { return _starttime; }
        }
        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime EndTime
        {
            set { _endtime = value; }
            get { return _endtime; }
        }
        /// <summary>
        /// 状态- 0无效 1有效
        /// </summary>
        public bool IsEnable
        {
            set { _isenable = value; }
            get { return _isenable; }
        }
        /// <summary>
        /// 间隔时间
        /// </summary>
        public int SpanTime
        {
            set { _spantime = value; }
            get { return _spantime; }
        }
        #endregion Model

    }
}
