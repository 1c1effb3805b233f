/*
 * Numbered working modes; photo lookups compare TDM.DataFunction with these numbers rendered as
 * strings.
 */
using System.Net.Sockets;
using System.ServiceProcess;
using MinaFaceReaderCodec;
using System.Data.SqlClient;

namespace DorbeBex
{
    #region 工作方式
    public enum DataFunctionEnum
    {
        CS = 0,
        BS = 1,
        BSYun = 2,
        XYYun = 3,
        GD=4,
    }
    #endregion

}
