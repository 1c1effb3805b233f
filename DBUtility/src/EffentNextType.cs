using System.Data.SqlClient;
using DBUtility;
using System.Linq.Expressions;


namespace DBUtility
{
    /// <summary>
    /// The type eff next type.
    /// </summary>
    public enum EffentNextType
    {
        /// <summary>
        /// 不附加操作
        /// </summary>
        None,

        /// <summary>
        /// 当一条sql语句受影响行数不为0时，执行第二条语句
        /// </summary>
        WhenHaveContine,

        /// <summary>
        /// 当一条sql语句受影响行数为0时，执行第二条语句
        /// </summary>
        WhenNoHaveContine,

        /// <summary>
        /// 必须执行，且查看第一条、第二条影响的行数
        /// </summary>
        ExcuteEffectRows,

        /// <summary>
        /// 主要用于HashTable存储，执行every
        /// </summary>
        SolicitationEvent
    }


}
