/*
 * Holds one access-log entry: user id and name, client IP and name, date, level, message and type.
 * The category is stored as a string and can also be read and written as the LogCategory enum
 * through CategoryEnum.
 */
using System;

namespace DorbeBex.Model
{
    /// <summary>
    /// AccessLog 的摘要说明。
    /// </summary>
    [Serializable]
    public class AccessLog
    {
        public enum LogCategory
        {
            Login,//登录系统
            Access,//一般访问
            Online,//在线操作
            ModuleDo//模块操作
        }
        public enum AllLogType
        {
            /// <summary>
            /// The only member, with value 0.
            /// </summary>
            人脸识别HW = 0,
        }


        public AccessLog()
        {
        }

        private int _ID;
        /// <summary>
        /// ID
        /// </summary>
        public int ID
        {
            get { return _ID; }
            set { _ID = value; }
        }
        private string _category = string.Empty;

        public string Category
        {
            get { return _category; }
            set { _category = value; }
        }
        /// <summary>
        /// The getter parses the stored string with Enum.Parse, case-sensitive: "Online" gives
        /// LogCategory.Online, while the default empty string or any unknown name throws
        /// ArgumentException. The setter stores the enum member's name.
        /// </summary>
        public LogCategory CategoryEnum
        {
            get { return (LogCategory)Enum.Parse(typeof(LogCategory), _category); }
            set { _category = value.ToString(); }
        }
        private int _userID = 0;
        public int UserID
        {
            get { return _userID; }
            set { _userID = value; }
        }
        private string _userName = string.Empty;
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }
        private string _clientIP = string.Empty;
        public string ClientIP
        {
            get { return _clientIP; }
            set { _clientIP = value; }
        }
        private string _clientName = string.Empty;
        public string ClientName
        {
            get { return _clientName; }
            set { _clientName = value; }
        }
        /// <summary>
        /// Unlike the other strings, Level starts as null rather than empty.
        /// </summary>
        private string _level;
        public string Level
        {
            get { return _level; }
            set { _level = value; }
        }
        /// <summary>
        /// DateTime.MinValue until set.
        /// </summary>
        private DateTime _logDate;
        public DateTime LogDate
        {
            get { return _logDate; }
            set { _logDate = value; }
        }
        private string _message = string.Empty;
        /// <summary>
        /// Message
        /// </summary>
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        private string _LogType=string.Empty;
        /// <summary>
        /// LogType
        /// </summary>
        public string LogType
        {
            get { return _LogType; }
            set { _LogType = value; }
        }

    }
}
