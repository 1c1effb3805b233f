/*
 * Holds fixed number codes for device commands, for monitored service interfaces and for their
 * descriptions, so casting a member to int always gives the same code.
 */
namespace DorbeBex.Model
{
    #region 通讯命令
    public enum EnuCommandNum
    {
        同步设备时间 = 100,
        下载全部考勤记录 = 101,
        下载近2个月考勤记录 = 102,
        /// <summary>
        /// The codes are neither contiguous nor sorted: the 3-day download uses 203, while the
        /// other downloads use 101 to 103.
        /// </summary>
        下载近3天考勤记录 = 203,
        下载指定用户的打卡记录 = 103,
        上传指定用户 = 105,
        删除指定用户 = 106,

        删除全部用户 = 107,
        重启设备 = 114,
        升级固件 = 117,
        获取设备信息 = 119,
        获取设备人员信息 = 133,
        远程开门 = 201,
        清空所有数据=111

    }
    #endregion
    #region 监视接口
    public enum IntDevServeEnum
    {
        WeiGen = 0,
        HKDevService = 1,
        DorbeBex = 2
    }
    #endregion
    #region 监视接口描述
    public enum IntDevServeDescEnum
    {
        韦根云服务 = 0,
        消费云服务 = 1,
        海康广域网服务 = 2,
        汉王云服务 = 3
    }
    #endregion

}
