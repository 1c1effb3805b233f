/*
 * Reads one text value from the first row of a query on a connection from TDM, with the column
 * converted to nvarchar(2000). A null column or no row gives an empty string. A one-member command
 * enum sits beside it.
 */
using System;
using System.Text;


namespace DorbeBex
{
    public enum CommandEnum
    {
        /// <summary>
        /// 0 获取员工编号
        /// </summary>
        GetEmployeeID=0
    }
    internal class TableClass
    {
        #region 取回记录集的一个字段值

        public static string Get_FieldValue(string db_name, string tableName, string sFieldName, string sFilter, params System.Data.SqlClient.SqlParameter[] parameters)
        {

            System.Data.SqlClient.SqlConnection sqlConn = TDM.getConnection();
            try
            {
                System.Data.SqlClient.SqlCommand sqlCmd = sqlConn.CreateCommand();
                // Column, db_name, table and filter are spliced in as given, with db_name placed
                // directly before the table name; only values referenced in the filter are bound
                // through the parameters.
                sqlCmd.CommandText = "select convert(nvarchar(2000)," + sFieldName + ")" +
                                    " as " + sFieldName +
                                    "  from " + db_name + tableName + " where " + sFilter;
                sqlCmd.Parameters.AddRange(parameters);
                System.Data.SqlClient.SqlDataReader objReader = sqlCmd.ExecuteReader();
                // Read moves to the first row, and any later rows are ignored.
                if (objReader.Read() && objReader.HasRows)
                {
                    if (objReader.IsDBNull(objReader.GetOrdinal(sFieldName)))
                    {
                        return "";
                    }

                    string strRet = objReader.GetString(objReader.GetOrdinal(sFieldName));
                    // Keeps only the text after the first '!'. For "A!B!C", IndexOf gives 1,
                    // intTemp is 2, and the result is "B!C". With no '!', IndexOf returns -1,
                    // intTemp is 0, and the text is returned whole.
                    int intTemp = strRet.IndexOf("!") + 1;
                    if (intTemp > 0)
                    {
                        strRet = strRet.Substring(intTemp, strRet.Length - intTemp);
                    }

                    return strRet;
                }
                return "";
            }
            finally
            {
                // The close in finally also runs on the early returns and when the query throws.
                sqlConn.Close();
            }
        }
        #endregion
    }
}
