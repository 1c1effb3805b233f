/*
 * Loads an employee or visitor photo and returns it as Base64 text, or an empty string when none
 * is found. The table and column depend on TDM.DataFunction. BS, BSYun and XYYun return raw bytes
 * from rsempphoto, with db_name placed before the table name. CS re-encodes EmpPhoto data as JPEG,
 * and the empid overload also reads an image file under TDM.WebRootPath for GD. Each method closes
 * its TDM connection in finally before any post-processing. Employee results then pass through
 * DBUtilityHW.Util.Imresize, and the empid overload writes any bytes it gets back into RsEmpPhoto.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using DBUtility;//Please add references
namespace DorbeBex
{
    public class Trsempphoto
    {
        #region Processing

        /// <summary>
        /// Finds the employee through the first empinfo row with status=1 for kaoqinhao. In GD mode
        /// neither branch matches, so strData is still empty when it reaches Imresize.
        /// </summary>
        public static string Get_ByteData(string db_name, string kaoqinhao)
        {
            string strData = "";
            System.Data.SqlClient.SqlConnection sqlConn = TDM.getConnection();
            try
            {
                System.Data.SqlClient.SqlCommand sqlCmd = sqlConn.CreateCommand();
                // A null kaoqinhao is bound as DBNull, which never equals a column value in SQL,
                // so no row is found.
                sqlCmd.Parameters.AddWithValue("@kaoqinhao", (object)kaoqinhao ?? DBNull.Value);

                System.Data.SqlClient.SqlDataReader objReader;
                // DataFunction is compared as text, so each enum value is cast to int and then to
                // a string; for example, BS becomes "1".
                if (TDM.DataFunction == ((int)DataFunctionEnum.BS).ToString() ||
                TDM.DataFunction == ((int)DataFunctionEnum.BSYun ).ToString() ||
                TDM.DataFunction == ((int)DataFunctionEnum.XYYun).ToString())
                {
                    sqlCmd.CommandText = "select  ByteData as photo from " + db_name + "rsempphoto where  empid=(select top 1 empid from empinfo where kaoqinhao=@kaoqinhao and status=1) and (ByteData is not null) ";
                    objReader = sqlCmd.ExecuteReader();
                    if (objReader.Read())
                    {
                        // The query excludes null ByteData, so the cast to byte[] never meets
                        // DBNull, and the stored bytes are encoded unchanged.
                        byte[] b = (byte[])(objReader["photo"]);
                        strData = Convert.ToBase64String(b);
                    }
                }
                else
                {
                    if (TDM.DataFunction == ((int)DataFunctionEnum.CS).ToString())
                    {
                        sqlCmd.CommandText = "select  photo from EmpPhoto where  empid=(select top 1 empid from empinfo where kaoqinhao=@kaoqinhao and status=1) and (photo is not null) ";
                        objReader = sqlCmd.ExecuteReader();
                        if (objReader.Read())
                        {
                            byte[] b = (byte[])(objReader["photo"]);

                            // The stored image is decoded into a Bitmap and saved again as JPEG,
                            // so CS output is JPEG whatever format was stored.
                            System.IO.MemoryStream ms = new System.IO.MemoryStream(b);
                            //将字节数组插入流中
                            ms.Write(b, 0, b.Length);
                            //根据这个流创建一个Bitmap对象
                            System.Drawing.Bitmap img = new System.Drawing.Bitmap(ms);

                            using (System.IO.MemoryStream msnew = new System.IO.MemoryStream())
                            {
                                img.Save(msnew, System.Drawing.Imaging.ImageFormat.Jpeg);//保存在内存中.避免生成图片文件
                                img.Dispose();
                                msnew.Flush();

                                // MemoryStream.ToArray copies the whole stream regardless of its
                                // position, so no rewind is needed after Save.
                                byte[] bytes = msnew.ToArray();

                                strData = Convert.ToBase64String(bytes);
                                msnew.Dispose();
                                ms.Dispose();
                            }

                        }
                    }
                }
            }
            finally
            {
                // The connection is closed before Imresize, so resizing does not hold it open.
                sqlConn.Close();
            }

            // Imresize takes strData by ref and may replace it, so the caller gets whatever value
            // it leaves.
            DBUtilityHW.Util.Imresize(ref strData, kaoqinhao);
            return strData;

        }

        /// <summary>
        /// Same lookup by numeric empid, with an extra GD branch and a write-back of resized bytes.
        /// </summary>
        public static string Get_ByteData(string db_name, int  empid)
        {
            string strData = "";
            System.Data.SqlClient.SqlConnection sqlConn = TDM.getConnection();
            try
            {
                System.Data.SqlClient.SqlCommand sqlCmd = sqlConn.CreateCommand();

                System.Data.SqlClient.SqlDataReader objReader;
                if (TDM.DataFunction == ((int)DataFunctionEnum.BS).ToString() ||
                TDM.DataFunction == ((int)DataFunctionEnum.BSYun).ToString() ||
                TDM.DataFunction == ((int)DataFunctionEnum.XYYun).ToString())
                {
                    // empid is formatted into the text; for example, empid 42 with db_name
                    // "X.dbo." gives "... from X.dbo.rsempphoto where empid=42 ...".
                    sqlCmd.CommandText = "select  ByteData from " + db_name + "rsempphoto where empid=" + empid + " and (ByteData is not null)  ";
                    objReader = sqlCmd.ExecuteReader();
                    if (objReader.Read())
                    {

                        byte[] b = (byte[])(objReader["ByteData"] );
                        strData = Convert.ToBase64String(b);
                    }
                }
                // This is a separate if rather than an else-if of the BS block, and the CS check
                // is chained to it. In BS modes both the GD and CS tests are evaluated and both
                // are false.
                if (TDM.DataFunction == ((int)DataFunctionEnum.GD).ToString() ) //广东省定制
                {
                    sqlCmd.CommandText = "select  EmpPhotoNow from " + db_name + "EmpInfo where empid=" + empid + " and ISNULL(EmpPhotoNow,'')<>''  ";
                    objReader = sqlCmd.ExecuteReader();
                    if (objReader.Read())
                    {
                        // Forward slashes in the stored path become backslashes, so "photos/a.jpg"
                        // becomes "photos\a.jpg", which is read relative to TDM.WebRootPath.
                        string FileName = objReader["EmpPhotoNow"].ToString().Replace("/", "\\"); 
                        strData = DBUtilityHW.Util.GetBase64FromImage(TDM.WebRootPath + "\\" + FileName);
                    }
                }
                else
                    if (TDM.DataFunction == ((int)DataFunctionEnum.CS).ToString())
                    {
                        // CS reads the photo column and re-encodes it as JPEG, the same way as the
                        // kaoqinhao overload.
                        sqlCmd.CommandText = "select photo  from empphoto where empid=" + empid + " and (photo is not null)  ";
                        objReader = sqlCmd.ExecuteReader();
                        if (objReader.Read())
                        {
                            byte[] b = (byte[])(objReader["photo"] );

                            System.IO.MemoryStream ms = new System.IO.MemoryStream(b );
                            //将字节数组插入流中
                            ms.Write(b, 0, b.Length);
                            //根据这个流创建一个Bitmap对象
                            System.Drawing.Bitmap img = new System.Drawing.Bitmap(ms);

                            using (System.IO.MemoryStream msnew = new System.IO.MemoryStream())
                            {
                                img.Save(msnew, System.Drawing.Imaging.ImageFormat.Jpeg);//保存在内存中.避免生成图片文件
                                img.Dispose();
                                msnew.Flush();

                                byte[] bytes = msnew.ToArray();

                                strData = Convert.ToBase64String(bytes);
                                msnew.Dispose();
                                ms.Dispose();
                            }
                        }
                    }
            }
            finally
            {
                sqlConn.Close();
            }


            // Resizing and write-back run after the connection is closed. Any exception is
            // discarded, so strData is returned as it stands when this part fails.
            try
            {
                byte[] buffer = null;

                // buffer starts as null, and the update runs only if Imresize fills it with at
                // least one byte.
                DBUtilityHW.Util.Imresize(ref strData,ref buffer, empid.ToString());
                if (buffer != null && buffer.Length > 0)
                {

                    //更新考勤图片
                    StringBuilder strSql = new StringBuilder();
                    // The update goes through DbHelperSQL rather than TDM.getConnection. It
                    // targets RsEmpPhoto with no db_name prefix, in every mode.
                    strSql.Append("update RsEmpPhoto set ");
                    strSql.Append("ByteData=@ByteData ");
                    strSql.Append(" where EmpID=@EmpID ");

                    // ByteData is typed as Image and EmpID as a 4-byte Int, matching the values
                    // assigned just below.
                    SqlParameter[] parameters = {
                                               new SqlParameter("@ByteData", SqlDbType.Image),
                                               new SqlParameter("@EmpID", SqlDbType.Int,4)
                                                };
                    parameters[0].Value = buffer;
                    parameters[1].Value = empid;

                    // An UPDATE changes nothing when RsEmpPhoto has no row for this empid, and no
                    // row is inserted.
                    int rows = DbHelperSQL.ExecuteSql(strSql.ToString(), parameters);
                }
            }
            catch (Exception) {
            }

            return strData;

        }
        /// <summary>
        /// Visitor variant: takes the first fkinfo row for kaoqinhao, with no status filter, and
        /// returns FKPhoto.photo1 as Base64 in every mode, without re-encoding or resizing.
        /// </summary>
        public static string Get_ByteDataFK(string db_name, string kaoqinhao)
        {

            System.Data.SqlClient.SqlConnection sqlConn = TDM.getConnection();
            try
            {
                System.Data.SqlClient.SqlCommand sqlCmd = sqlConn.CreateCommand();
                sqlCmd.CommandText = "select  photo1  from " + db_name + "FKPhoto where empid = (select top 1 empid from fkinfo where kaoqinhao=@kaoqinhao ) and (photo1 is not null) ";
                // Adding the parameter after setting CommandText works because parameters are
                // bound only when ExecuteReader runs.
                sqlCmd.Parameters.AddWithValue("@kaoqinhao", (object)kaoqinhao ?? DBNull.Value);
                System.Data.SqlClient.SqlDataReader objReader = sqlCmd.ExecuteReader();
                if (objReader.Read())
                {
                    byte[] b = (byte[])(objReader["photo1"]);
                    string strData = Convert.ToBase64String(b);
                    return strData;
                }
                return "";
            }
            finally
            {
                // Both return paths pass through finally, so the connection is closed whether or
                // not a photo was found.
                sqlConn.Close();
            }




        }
        #endregion
    }
}
