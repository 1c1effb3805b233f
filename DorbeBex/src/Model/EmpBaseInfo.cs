/*
 * Carries one employee's base data: numeric ids for the person and the department, plus several
 * string identifiers, a card number and a name.
 */
namespace DorbeBex.Model
{
    /// <summary>
    /// Plain holder with no checks: unset ints read as 0 and unset strings as null, unlike
    /// AccessLog whose strings start empty, so callers must handle null before using any string
    /// property.
    /// </summary>
    public class EmpBaseInfo
    {

        private int _EmpID;
        /// <summary>
        /// 用户ID
        /// </summary>
        public int EmpID
        {
            get { return _EmpID; }
            set { _EmpID = value; }
        }
        private int _DeptID;
        /// <summary>
        /// 用户部门ID
        /// </summary>
        public int DeptID
        {
            get { return _DeptID; }
            set { _DeptID = value; }
        }
        private string _Gonghao;
        /// <summary>
        /// 工号
        /// </summary>
        public string Gonghao
        {
            get { return _Gonghao; }
            set { _Gonghao = value; }
        }
        private string _Kaoqinhao;
        /// <summary>
        /// 考勤号
        /// </summary>
        public string Kaoqinhao
        {
            get { return _Kaoqinhao; }
            set { _Kaoqinhao = value; }
        }

        private string _cardnumber;
        /// <summary>
        /// 卡号
        /// </summary>
        public string cardnumber
        {
            get { return _cardnumber; }
            set { _cardnumber = value; }
        }
        private string _Name;
        /// <summary>
        /// 姓名
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private string _Shenfenzheng;
        /// <summary>
        /// 身份证
        /// </summary>
        public string Shenfenzheng
        {
            get { return _Shenfenzheng; }
            set { _Shenfenzheng = value; }
        }

    }

}
